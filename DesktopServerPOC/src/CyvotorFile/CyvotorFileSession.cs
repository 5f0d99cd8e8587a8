/*
 * Reads and writes the OAuth client credentials and the access token, which are kept encrypted in
 * the cyvotor file. A CyvotorFileSession takes an already opened CyvotorFileUtil and the shared
 * encryption wrapper. Each stored value is a serialised EncryptionDetails: it is deserialised and
 * decrypted on read, and encrypted and serialised on write. The interface returns tasks, so
 * callers await reads and writes alike, even though reads complete synchronously through
 * Task.FromResult.
 */
using System.Threading.Tasks;
using DesktopServerPOC.Auth;
using DesktopServerPOC.OAuth2;
using DesktopServerPOC.Util;

namespace DesktopServerPOC.CyvotorFile
{
    public interface ICyvotorFileSession
    {
        string CyvotorFile { get; }

        Task<Client> GetCredentials();
        
        Task<string> GetToken();        
        Task SaveToken(string token);
        void ClearToken();
        

        Task SaveCredientials(Client client);

        void Close();
    }

    /// <summary>
    /// Contents are read once in the constructor. Getters serve that snapshot, so values saved
    /// later through this session are not reflected by GetCredentials or GetToken; a cleared
    /// token is.
    /// </summary>
    class CyvotorFileSession : ICyvotorFileSession
    {
        UserEncryptionWrapper2 _encryption;
        CyvotorFileUtil _cyvotorFileUtil;
        CyvotorContents _cyvotorContents;        
        string _cyvotorFile;

        public CyvotorFileSession(UserEncryptionWrapper2 encryption, CyvotorFileUtil cyvotorFileUtil, string cyvotorFile)
        {
            _encryption = encryption;
            _cyvotorFileUtil = cyvotorFileUtil;
            _cyvotorContents = _cyvotorFileUtil.GetValues();            
            _cyvotorFile = cyvotorFile;
        }
        
        public string CyvotorFile
        {
            get { return _cyvotorFile; }
        }

        /// <summary>
        /// Only the client id is checked for presence; when it is set, the secret is decrypted as
        /// well. Both must therefore have been stored together, as SaveCredientials does. A null
        /// result means no client has been saved.
        /// </summary>
        public Task<Client> GetCredentials()
        {
            if (string.IsNullOrEmpty(_cyvotorContents.EncryptedClientId))
            {
                return Task.FromResult<Client>(null);
            }

            Client client = new Client(
                _encryption.Decrypt(EncryptionDetails.Deserialize(_cyvotorContents.EncryptedClientId)),
                _encryption.Decrypt(EncryptionDetails.Deserialize(_cyvotorContents.EncryptedClientSecret)));

            return Task.FromResult(client);
        }

        public Task<string> GetToken()
        {
            if (string.IsNullOrEmpty(_cyvotorContents.EncryptedToken))
            {
                // A null or empty stored token yields a null result, which SessionManager reads as
                // "no saved token".
                return Task.FromResult<string>(null);
            }

            return Task.FromResult(_encryption.Decrypt(EncryptionDetails.Deserialize(_cyvotorContents.EncryptedToken)));
        }

        public async Task SaveToken(string token)
        {
            // Encryption and the file write run on a thread pool task started by
            // Task.Factory.StartNew, leaving the caller's thread free until it awaits.
            await Task.Factory.StartNew(() => { _cyvotorFileUtil.SaveToken(_encryption.Encrypt(token).Serialize()); });
        }

        public void ClearToken()
        {
            _cyvotorFileUtil.ClearToken();
            // The snapshot is cleared as well as the file, so a later GetToken on this session
            // returns null.
            _cyvotorContents.EncryptedToken = null;
        }

        public async Task SaveCredientials(Client client)
        {
            await Task.Factory.StartNew(() =>
            {
                _cyvotorFileUtil.SaveCredientials(_encryption.Encrypt(client.Id).Serialize(), _encryption.Encrypt(client.Secret).Serialize());
            });
        }

        public void Close()
        {
            // Releases the util that CyvotorFileService.StartSession handed to this session.
            _cyvotorFileUtil.Close();
        }
    }
}
