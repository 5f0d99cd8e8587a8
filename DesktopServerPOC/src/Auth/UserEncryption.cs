/*
 * Creates, stores and checks a random Rijndael data key for a user. A salted SHA-256 of a password
 * gives UserKey, which encrypts the data key's Base64Url text into EncryptedKey. A second salted
 * SHA-256 becomes ConfirmationHash, which lets a password or a key be checked without decrypting
 * anything. A new setup runs Create, GenerateConfirmationHash, LoadUserKey and EncryptKey. A later
 * load runs Init, VerifyUserPassword, LoadUserKey and DecryptKey, and only then Encrypt or
 * Decrypt. Init2 and PublicValues2 carry Key itself rather than its encrypted form.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace DesktopServerPOC.Auth {
	public class UserEncryption {
		private const int SALT_LENGTH = 64;

		public string ConfirmationSalt { get; set; }

		public byte[] ConfirmationHash { get; set; }

		public string KeySalt { get; set; }

		/// <summary>
		/// A 32-byte SHA-256 of the password and KeySalt, set by LoadUserKey and used only as the
		/// cipher key in EncryptKey and DecryptKey.
		/// </summary>
		public byte[] UserKey { get; private set; }

		/// <summary>
		/// The data key that Encrypt and Decrypt use; Create, Init2 or DecryptKey sets it.
		/// </summary>
		public byte[] Key { get; private set; }

		public EncryptionDetails EncryptedKey { get; set; }

		public PublicAuthValues PublicValues {
			get {
				var values = new PublicAuthValues();
				values.ConfirmationSalt = ConfirmationSalt;
				values.KeySalt = KeySalt;
				values.ConfirmationHash = ConfirmationHash;
				values.EncryptedKey = EncryptedKey;
				return values;
			}
		}

		/// <summary>
		/// Puts Key itself in EncryptedKey and leaves out KeySalt, so Init2 gets back a usable Key
		/// with no password step.
		/// </summary>
		public PublicAuthValues2 PublicValues2 {
			get {
				var values = new PublicAuthValues2();
				values.ConfirmationSalt = ConfirmationSalt;
				values.ConfirmationHash = ConfirmationHash;
				values.EncryptedKey = Key;
				return values;
			}
		}

		public static UserEncryption Create() {
			return Create(new SaltHelper());
		}

		/// <summary>
		/// Rijndael.Create makes a random 256-bit key by default. ConfirmationHash and EncryptedKey
		/// stay null until GenerateConfirmationHash and EncryptKey are called.
		/// </summary>
		public static UserEncryption Create(ISaltHelper saltHelper) {
			var rijn = Rijndael.Create();
			var userKey = new UserEncryption();
			userKey.ConfirmationSalt = saltHelper.GetSalt(SALT_LENGTH);
			userKey.KeySalt = saltHelper.GetSalt(SALT_LENGTH);
			userKey.Key = rijn.Key;
			return userKey;
		}

		public static UserEncryption Init(PublicAuthValues values) {
			var userKey = new UserEncryption();
			userKey.ConfirmationSalt = values.ConfirmationSalt;
			userKey.ConfirmationHash = values.ConfirmationHash;
			userKey.KeySalt = values.KeySalt;
			userKey.EncryptedKey = values.EncryptedKey;
			return userKey;
		}

		public static UserEncryption Init2(PublicAuthValues2 values) {
			var userKey = new UserEncryption();
			userKey.ConfirmationSalt = values.ConfirmationSalt;
			userKey.ConfirmationHash = values.ConfirmationHash;
			userKey.Key = values.EncryptedKey;
			return userKey;
		}

		/// <summary>
		/// The outer Base64Url text must split into exactly three colon-separated fields; the two
		/// salts decode to text and the hash decodes to bytes. EncryptedKey stays null, so
		/// DecryptKey throws until it is set.
		/// </summary>
		public static UserEncryption DeserialUserKeyDetails(string serialized) {
			var splitted = Decode(serialized).Split(':');
			if (splitted.Length != 3) throw new Exception("Invalid UserKey details serialization");
			var userKey = new UserEncryption();
			userKey.ConfirmationSalt = Decode(splitted[0]);
			userKey.KeySalt = Decode(splitted[1]);
			userKey.ConfirmationHash = DecodeBytes(splitted[2]);
			return userKey;
		}

		public void ClearUserKey() {
			UserKey = null;
		}

		public void ClearKey() {
			Key = null;
		}

		/// <summary>
		/// ProtectedMemory needs a length that is a multiple of 16, and the default 32-byte key
		/// fits. Call TmpDecryptKey before Encrypt or Decrypt, because they use the bytes as they
		/// are.
		/// </summary>
		public void TmpEncryptKey() {
			ProtectedMemory.Protect(Key, MemoryProtectionScope.SameLogon);
		}

		public void TmpDecryptKey() {
			ProtectedMemory.Unprotect(Key, MemoryProtectionScope.SameLogon);
		}

		/// <summary>
		/// Hashing the Base64Url text of Key lets VerifyKey later confirm that a key from Init2 or
		/// DecryptKey is this same key.
		/// </summary>
		public void GenerateConfirmationHash() {
			this.ConfirmationHash = ComputeHash(Encode(Key), this.ConfirmationSalt);
		}

		public void GenerateConfirmationHash(string password) {
			this.ConfirmationHash = ComputeHash(password, this.ConfirmationSalt);
		}

		public bool VerifyKey() {
			return VerifyUserPassword(Encode(Key));
		}

		public bool VerifyUserPassword(string password) {
			if (ConfirmationHash == null) throw new Exception("No ConfirmationHash been set");
			var computed = ComputeHash(password, ConfirmationSalt);
			var equal = true;
			// When the lengths differ, equal is already false and && then skips computed[i]. A
			// stored hash longer than 32 bytes therefore returns false and never indexes past
			// computed. The loop checks every byte instead of stopping at the first mismatch.
			if (computed.Length != ConfirmationHash.Length) equal = false;
			for (var i = 0; i < ConfirmationHash.Length; i++) {
				equal = equal && ConfirmationHash[i] == computed[i];
			}
			return equal;
		}

		public void LoadUserKey(string password) {
			UserKey = ComputeHash(password, this.KeySalt);
		}

		/// <summary>
		/// Encrypts the key's Base64Url text under UserKey with a fresh IV from a new Rijndael. The
		/// IV is kept next to the cipher text because DecryptKey needs it.
		/// </summary>
		public void EncryptKey() {
			EnsureUserKey();
			if (Key == null) throw new Exception("Key cannot be null");
			using (var rijn = Rijndael.Create()) {
				this.EncryptedKey = new EncryptionDetails();
				this.EncryptedKey.CipherText = EncryptStringToBytes(Encode(Key), UserKey, rijn.IV);
				this.EncryptedKey.IV = rijn.IV;
			}
		}

		public void DecryptKey() {
			if (EncryptedKey == null) throw new Exception("EncryptedKey must be loaded before decrypting the key");
			EnsureUserKey();
			// Reverses EncryptKey: it decrypts to Base64Url text and then decodes that text back
			// to the key bytes.
			this.Key = DecodeBytes(DecryptStringFromBytes(EncryptedKey.CipherText, UserKey, EncryptedKey.IV));
		}

		public EncryptionDetails Encrypt(string plaintext) {
			EnsureKey();
			using (var rijn = Rijndael.Create()) {
				var ed = new EncryptionDetails();
				ed.CipherText = EncryptStringToBytes(plaintext, Key, rijn.IV);
				ed.IV = rijn.IV;
				return ed;
			}
		}

		public string Decrypt(EncryptionDetails encrypted) {
			EnsureKey();
			return DecryptStringFromBytes(encrypted.CipherText, Key, encrypted.IV);
		}

		/// <summary>
		/// A null or empty plaintext throws ArgumentNullException, so Encrypt("") fails.
		/// </summary>
		private static byte[] EncryptStringToBytes(string plainText, byte[] Key, byte[] IV) {
			// Check arguments. 
			if (plainText == null || plainText.Length <= 0)
				throw new ArgumentNullException("plainText");
			if (Key == null || Key.Length == 0)
				throw new ArgumentNullException("Key");
			if (IV == null || IV.Length == 0)
				throw new ArgumentNullException("IV");
			byte[] encrypted;
			// Create an Rijndael object 
			// with the specified key and IV. 
			using (Rijndael rijAlg = Rijndael.Create()) {
				rijAlg.Key = Key;
				rijAlg.IV = IV;

				// Create an encryptor to perform the stream transform.
				var encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

				// Create the streams used for encryption. 
				using (var msEncrypt = new MemoryStream()) {
					using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write)) {
						using (var swEncrypt = new StreamWriter(csEncrypt)) {
							//Write all data to the stream.
							swEncrypt.Write(plainText);
						}
						// This read comes only after the StreamWriter's using block ends.
						// Disposing the writer closes the CryptoStream, which writes the final
						// padded block, so reading earlier would lose it.
						encrypted = msEncrypt.ToArray();
					}
				}
			}


			// Return the encrypted bytes from the memory stream. 
			return encrypted;

		}

		private static string DecryptStringFromBytes(byte[] cipherText, byte[] Key, byte[] IV) {
			// Check arguments. 
			if (cipherText == null || cipherText.Length == 0)
				throw new ArgumentNullException("cipherText");
			if (Key == null || Key.Length == 0)
				throw new ArgumentNullException("Key");
			if (IV == null || IV.Length == 0)
				throw new ArgumentNullException("IV");

			// Declare the string used to hold 
			// the decrypted text. 
			string plaintext = null;

			// Create an Rijndael object 
			// with the specified key and IV. 
			using (var rijAlg = Rijndael.Create()) {
				rijAlg.Key = Key;
				rijAlg.IV = IV;

				// Create a decrytor to perform the stream transform.
				var decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

				// Create the streams used for decryption. 
				using (var msDecrypt = new MemoryStream(cipherText)) {
					using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read)) {
						using (var srDecrypt = new StreamReader(csDecrypt)) {

							// Read the decrypted bytes from the decrypting stream
							// and place them in a string.
							plaintext = srDecrypt.ReadToEnd();
						}
					}
				}
			}
			return plaintext;
		}

		private void EnsureUserKey() {
			if (UserKey == null) throw new Exception("UserKey cannot be null (have you called LoadUserKey() ?)");
		}

		private void EnsureKey() {
			if (Key == null) throw new Exception("Key cannot be null (have you called decrypted it?)");
		}

		private static string Encode(string value) {
			return Base64UrlEncoder.Encode(value);
		}

		private static string Encode(byte[] value) {
			return Base64UrlEncoder.Encode(value);
		}

		private static string Decode(string value) {
			return Base64UrlEncoder.Decode(value);
		}

		private static byte[] DecodeBytes(string value) {
			return Base64UrlEncoder.DecodeBytes(value);
		}

		/// <summary>
		/// The salt is appended to the password and the whole string is ASCII-encoded, so any
		/// non-ASCII character hashes as '?'. The result is always 32 bytes.
		/// </summary>
		private static byte[] ComputeHash(string password, string salt) {
			var sha = SHA256.Create();
			return sha.ComputeHash(Encoding.ASCII.GetBytes(password + salt));
		}

	}
}
