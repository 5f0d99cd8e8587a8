/*
 * Turns encryption outputs and stored key details into single Base64Url strings and back.
 * EncryptionDetails joins an IV and cipher text, PublicAuthValues2 joins a confirmation salt, a
 * confirmation hash and an encrypted key, and PublicAuthValues writes a salt, a key salt and a
 * hash but has no reader. Each part is Base64Url-encoded, the parts are joined with ':', and the
 * joined text is encoded again. Readers undo the outer layer, split on ':' and check the part
 * count. Since ':' is outside the Base64Url alphabet, a split never cuts inside a part.
 */
using Microsoft.IdentityModel.Tokens;
using System;
using System.IO;

using System.Security.Cryptography;

namespace DesktopServerPOC.Auth
{
    public class EncryptionDetails
    {
        public EncryptionDetails()
        {
        }

        public EncryptionDetails(byte[] iv, byte[] cipherText)
        {
            IV = iv;
            CipherText = cipherText;
        }

        public byte[] IV { get; set; }
        public byte[] CipherText { get; set; }

        /// <summary>
        /// Reverses Serialize: after the outer decode, "AQID:BAUG" gives IV {1,2,3} and CipherText
        /// {4,5,6}. Any part count other than two throws.
        /// </summary>
        public static EncryptionDetails Deserialize(string serialized)
        {
            var decoded = Base64UrlEncoder.Decode(serialized);

            var components = decoded.Split(':');
            if (components.Length != 2)
                throw new Exception("Not a valid serialized value");

            var userEncryption = new EncryptionDetails();
            userEncryption.IV = Base64UrlEncoder.DecodeBytes(components[0]);
            userEncryption.CipherText = Base64UrlEncoder.DecodeBytes(components[1]);

            return userEncryption;
        }

        /// <summary>
        /// Throws unless both arrays are set. IV {1,2,3} and CipherText {4,5,6} become "AQID:BAUG",
        /// and that text's UTF-8 bytes are encoded again to give the returned string.
        /// </summary>
        public string Serialize()
        {
            if (IV == null || CipherText == null)
                throw new Exception("IV and CipherText values have not been correctly loaded");

            string ivStr = Base64UrlEncoder.Encode(IV);
            string cipherTextStr = Base64UrlEncoder.Encode(CipherText);

            string serializedString = $"{ivStr}:{cipherTextStr}";

            return Base64UrlEncoder.Encode(serializedString);
        }
    }

    public class PublicAuthValues2
    {
        public string ConfirmationSalt { get; set; }
        public byte[] ConfirmationHash { get; set; }
        public byte[] EncryptedKey { get; set; }

        /// <summary>
        /// Writes the parts in salt:hash:key order, which DeserialUserKeyDetails reads back by
        /// position. Throws when the salt or the hash is null.
        /// </summary>
        public string SerializeUserKeyDetails()
        {
            if (ConfirmationSalt == null || ConfirmationHash == null)
                throw new Exception("Missing values required for serialization (has you called GenerateConfirmationHash() ?)");

            var confirmationSaltEncoded = Encode(ConfirmationSalt);
            var encodedKeySalt = Encode(EncryptedKey);
            var confirmationHashEncoded = Encode(ConfirmationHash);

            string serialized = $"{confirmationSaltEncoded}:{confirmationHashEncoded}:{encodedKeySalt}";

            return Encode(serialized);
        }

        /// <summary>
        /// Expects exactly three parts in salt:hash:key order. The salt comes back as text, and the
        /// hash and key come back as bytes.
        /// </summary>
        public static PublicAuthValues2 DeserialUserKeyDetails(string serialized)
        {
            string decoded = Decode(serialized);
            var components = decoded.Split(':');

            if (components.Length != 3)
                throw new Exception("Invalid UserKey details serialization");

            return new PublicAuthValues2
            {
                ConfirmationSalt = Decode(components[0]),
                ConfirmationHash = DecodeBytes(components[1]),
                EncryptedKey = DecodeBytes(components[2])
            };
        }

        /// <summary>
        /// Encodes the text's UTF-8 bytes, and Decode(string) reverses this, which is how
        /// ConfirmationSalt round-trips as a string rather than as bytes.
        /// </summary>
        private static string Encode(string value)
        {
            return Base64UrlEncoder.Encode(value);
        }

        private static string Encode(byte[] value)
        {
            return Base64UrlEncoder.Encode(value);
        }

        private static string Decode(string value)
        {
            return Base64UrlEncoder.Decode(value);
        }

        private static byte[] DecodeBytes(string value)
        {
            return Base64UrlEncoder.DecodeBytes(value);
        }
    }

    public class PublicAuthValues
    {
        public string ConfirmationSalt { get; set; }
        public byte[] ConfirmationHash { get; set; }
        public string KeySalt { get; set; }
        public EncryptionDetails EncryptedKey { get; set; }

        /// <summary>
        /// Writes the parts in salt:keySalt:hash order, which differs from PublicAuthValues2, and
        /// EncryptedKey is not part of the output.
        /// </summary>
        public string SerializeUserKeyDetails()
        {
            if (ConfirmationSalt == null || KeySalt == null || ConfirmationHash == null)
                throw new Exception("Missing values required for serialization (has you called GenerateConfirmationHash() ?)");

            var confirmationSaltEncoded = Encode(ConfirmationSalt);
            var encodedKeySalt = Encode(KeySalt);
            var confirmationHashEncoded = Encode(ConfirmationHash);

            string serialized = $"{confirmationSaltEncoded}:{encodedKeySalt}:{confirmationHashEncoded}";

            return Encode(serialized);
        }

        private static string Encode(string value)
        {
            return Base64UrlEncoder.Encode(value);
        }

        private static string Encode(byte[] value)
        {
            return Base64UrlEncoder.Encode(value);
        }

        private static string Decode(string value)
        {
            return Base64UrlEncoder.Decode(value);
        }

        private static byte[] DecodeBytes(string value)
        {
            return Base64UrlEncoder.DecodeBytes(value);
        }
    }
}
