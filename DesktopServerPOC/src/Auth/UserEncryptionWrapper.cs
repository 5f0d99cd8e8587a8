/*
 * Two wrappers around UserEncryption that fix the order of its key calls. UserEncryptionWrapper
 * works from a password: Setup builds new public values from a password, while Load and LoadAuth
 * rebuild a UserEncryption, check the password and decrypt the key. Both return null when the
 * password check fails. UserEncryptionWrapper2 takes no password: SetupNew and LoadExisting check
 * the key with VerifyKey, and each Encrypt or Decrypt calls TmpDecryptKey before the operation and
 * TmpEncryptKey after it. Instances come only from the static factories, since both constructors
 * are private.
 */
using Microsoft.IdentityModel.Tokens;
using System;
using System.IO;
using System.Security.Cryptography;


namespace DesktopServerPOC.Auth
{
    public class UserEncryptionWrapper
    {
        UserEncryption _user;

        private UserEncryptionWrapper(UserEncryption user)
        {
            _user = user;
        }

        public static PublicAuthValues Setup(string password)
        {
            var auth = UserEncryption.Create();
            auth.GenerateConfirmationHash(password);
            // LoadUserKey must run before EncryptKey here, just as it runs before DecryptKey on
            // the load path.
            auth.LoadUserKey(password);
            auth.EncryptKey();

            return auth.PublicValues;
        }

        public static UserEncryptionWrapper Load(PublicAuthValues values, string password)
        {
            return VerifyPasswordAndDecrypt(UserEncryption.Init(values), password);
        }

        /// <summary>
        /// Takes the two strings that are stored separately, user details first and encrypted key
        /// second, and attaches the key to the deserialized object before the password check.
        /// </summary>
        public static UserEncryptionWrapper LoadAuth(string serializedUserAuth, string serializedEncryptionKey, string password)
        {
            var values = UserEncryption.DeserialUserKeyDetails(serializedUserAuth);
            values.EncryptedKey = EncryptionDetails.Deserialize(serializedEncryptionKey);

            return VerifyPasswordAndDecrypt(values, password);
        }

        private static UserEncryptionWrapper VerifyPasswordAndDecrypt(UserEncryption user, string password)
        {
            // A wrong password yields null rather than an exception, so callers of Load and
            // LoadAuth must check for null before calling Encrypt or Decrypt.
            if (!user.VerifyUserPassword(password))
                return null;

            user.LoadUserKey(password);
            user.DecryptKey();
            // ClearUserKey runs straight after DecryptKey, once the user key has done its only job
            // in this load.
            user.ClearUserKey();

            return new UserEncryptionWrapper(user);
        }

        public EncryptionDetails Encrypt(string value)
        {
            EnsureAuthLoaded();
            return _user.Encrypt(value);
        }

        public string Decrypt(EncryptionDetails encryptionDetails)
        {
            EnsureAuthLoaded();
            return _user.Decrypt(encryptionDetails);
        }

        private void EnsureAuthLoaded()
        {
            // Guards Encrypt and Decrypt; the private constructor is only reached with a user that
            // passed VerifyUserPassword.
            if (_user == null)
                throw new Exception("Auth has not been loaded");
        }
    }

    public class UserEncryptionWrapper2
    {
        private UserEncryption _userEncryption;

        public static PublicAuthValues2 SetupNew()
        {
            var auth = UserEncryption.Create();
            // use to encrypt credentials
            auth.TmpEncryptKey();
            auth.GenerateConfirmationHash();

            // A key that fails VerifyKey right after setup is an error here, whereas LoadExisting
            // returns null for the same failure.
            if (!auth.VerifyKey())
            {
                throw new Exception("Encryption failed");
            }

            return auth.PublicValues2;
        }

        public static UserEncryptionWrapper2 LoadExisting(PublicAuthValues2 values)
        {
            var user = UserEncryption.Init2(values);

            if (!user.VerifyKey())
            {
                return null;
            }

            return new UserEncryptionWrapper2(user);
        }

        private UserEncryptionWrapper2(UserEncryption userEncryption)
        {
            _userEncryption = userEncryption;
        }

        public EncryptionDetails Encrypt(string value)
        {
            // Every operation is bracketed by TmpDecryptKey and TmpEncryptKey, so between calls
            // the key stays in the same TmpEncryptKey state that SetupNew leaves it in.
            _userEncryption.TmpDecryptKey();
            var result = _userEncryption.Encrypt(value);
            _userEncryption.TmpEncryptKey();

            return result;
        }

        public string Decrypt(EncryptionDetails encryptionDetails)
        {
            _userEncryption.TmpDecryptKey();
            var result = _userEncryption.Decrypt(encryptionDetails);
            _userEncryption.TmpEncryptKey();

            return result;
        }
    }
}
