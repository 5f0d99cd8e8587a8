/*
 * Produces a random salt string. GetSaltBytes fills an array of exactly maximumSaltLength bytes
 * from the cryptographic generator, using only non-zero bytes, and GetSalt Base64Url-encodes it,
 * so 16 bytes give 22 characters.
 */
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;

namespace DesktopServerPOC.Auth
{
    public class SaltHelper : ISaltHelper
    {
        public string GetSalt(int maximumSaltLength)
        {
            var saltBytes = GetSaltBytes(maximumSaltLength);
            return Base64UrlEncoder.Encode(saltBytes);
        }

        private static byte[] GetSaltBytes(int maximumSaltLength)
        {
            var salt = new byte[maximumSaltLength];

            using (RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetNonZeroBytes(salt);
            }

            return salt;
        }
    }
}
