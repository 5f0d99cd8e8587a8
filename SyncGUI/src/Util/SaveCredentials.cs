/*
 * Reads are done synchronously and returned as already-completed tasks, so decryption happens on
 * the caller's thread. Writes encrypt, serialize and save on a task started through
 * Task.Factory.StartNew. Reads take their values from the CyvotorContents passed in, while writes
 * and ClearToken go through the CyvotorFileUtil. A null or empty stored field yields a null result
 * instead of an attempt to decrypt.
 */
using DesktopServerPOC.Auth;
using DesktopServerPOC.OAuth2;
using DesktopServerPOC.Util;
using System;
using System.Threading.Tasks;

namespace SyncGUI.Util
{
    /// <summary>
    /// Keeps the client id, client secret and token encrypted and serialized inside the CYVOTOR
    /// contents, and decrypts them on read.
    /// </summary>
    class SaveCredentials : ICredentialPersistence
    {

        UserEncryptionWrapper _encryption;
        CyvotorFileUtil _cyvotorFileUtil;
        CyvotorContents _cyvotorContents;

        public SaveCredentials(UserEncryptionWrapper encryption, CyvotorFileUtil cyvotorFileUtil, CyvotorContents cyvotorContents)
        {
            _encryption = encryption;
            _cyvotorFileUtil = cyvotorFileUtil;
            _cyvotorContents = cyvotorContents;
        }

        public Task<Client> GetCredentials()
        {
            // Only the client id is checked; when it is present the secret is deserialized and
            // decrypted as well, with no check of its own.
            if (string.IsNullOrEmpty(_cyvotorContents.EncryptedClientId))
                return System.Threading.Tasks.Task.FromResult((Client) null);

            return System.Threading.Tasks.Task.FromResult(
                new Client(
                    _encryption.Decrypt(EncryptionDetails.Deserialize(_cyvotorContents.EncryptedClientId)),
                    _encryption.Decrypt(EncryptionDetails.Deserialize(_cyvotorContents.EncryptedClientSecret))
                    )
            );
        }

        public Task<string> GetToken()
        {
            if (string.IsNullOrEmpty(_cyvotorContents.EncryptedToken))
                return System.Threading.Tasks.Task.FromResult((string)null);

            // Stored text is first deserialized into EncryptionDetails and then decrypted, the
            // reverse of the Encrypt-then-Serialize steps in the save methods.
            return System.Threading.Tasks.Task.FromResult(_encryption.Decrypt(EncryptionDetails.Deserialize(_cyvotorContents.EncryptedToken)));
        }

        public async Task SaveToken(string token)
        {
            // Awaiting the StartNew task means an exception from Encrypt or SaveToken surfaces to
            // the caller.
            await Task.Factory.StartNew(() => _cyvotorFileUtil.SaveToken(_encryption.Encrypt(token).Serialize()));
        }

        internal void ClearToken()
        {
            // Unlike the save methods, this runs synchronously on the caller's thread.
            _cyvotorFileUtil.ClearToken();
        }

        public async Task SaveCredientials(Client client)
        {
            await Task.Factory.StartNew(() => _cyvotorFileUtil.SaveCredientials(
                _encryption.Encrypt(client.Id).Serialize(),
                _encryption.Encrypt(client.Secret).Serialize()));
        }
    }
}
