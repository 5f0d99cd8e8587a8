// Stand-in for DPAPI's System.Security.Cryptography.ProtectedMemory, which is Windows' own and
// throws PlatformNotSupportedException under Mono. Compiled into DesktopServerPOC off Windows only.
// Like SameLogon for a logged-on user, the same user on the same machine can reverse it after a
// restart: the data is XORed with a key derived from the user and machine names.
using System.Text;

namespace System.Security.Cryptography
{
    internal static class ProtectedMemory
    {
        public static void Protect(byte[] userData, MemoryProtectionScope scope)
        {
            Xor(userData);
        }

        public static void Unprotect(byte[] encryptedData, MemoryProtectionScope scope)
        {
            Xor(encryptedData);
        }

        static void Xor(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                byte[] key = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.UserName + "@" + Environment.MachineName));
                for (int i = 0; i < data.Length; i++)
                    data[i] ^= key[i % key.Length];
            }
        }
    }
}
