namespace Microsoft.Office.Interop.Access
{
    [System.Runtime.InteropServices.GuidAttribute("68CCE6C0-6129-101B-AF4E-00AA003F0F07")]
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.CoClass(typeof(ApplicationClass))]
    public interface Application : _Application
    {
    }

#if !STUBS
    /// <summary>
    /// Microsoft Access's COM class (Access.Application); off Windows stubs/AccessApplication.cs
    /// takes its place.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("73A4C9C1-D68D-11D0-98BF-00A0C90DC8D9")]
    [System.Runtime.InteropServices.ComImport()]
    public class ApplicationClass
    {
    }
#endif
}
