/*
 * Declares a managed COM view of the Microsoft Access application interface that exposes just a
 * Visible property and a CompactRepair method. Each member is bound by dispatch ID: 2148 for both
 * the getter and setter of Visible, and 2400 for CompactRepair. CompactRepair passes its source
 * and destination file paths as BSTRs, and its LogFile flag defaults to false. InternalCall means
 * there are no managed bodies, so every call goes through COM.
 */
namespace Microsoft.Office.Interop.Access
{

    #region _Application

    /// <summary>
    /// TypeIdentifier with this GUID lets the runtime treat this embedded interface as the same
    /// type as any other interface that carries the GUID.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier()]
    [System.Runtime.InteropServices.GuidAttribute("68CCE6C0-6129-101B-AF4E-00AA003F0F07")]
    [System.Runtime.InteropServices.ComImport()]
    public interface _Application
    {
        // Properties 
        [System.Runtime.InteropServices.DispIdAttribute(2148)]
        bool Visible { [System.Runtime.InteropServices.DispIdAttribute(2148)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        get; [System.Runtime.InteropServices.DispIdAttribute(2148)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [param: System.Runtime.InteropServices.InAttribute()]
        set; }

        // Methods
        [System.Runtime.InteropServices.DispIdAttribute(2400)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        bool CompactRepair([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string SourceFile, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string DestinationFile, [System.Runtime.InteropServices.InAttribute()] bool LogFile = false);
    }

    #endregion
}
