/*
 * Stores encrypted secrets as files in one fixed folder. The static helpers handle the password
 * key file, which is read back through UserEncryptionWrapper.LoadAuth. They also encrypt any text
 * with a given wrapper and save it as one serialized EncryptionDetails per file. The instance
 * methods use the wrapper and file name from the constructor. Credentials go to that file as
 * "id:secret", and the token goes to a sibling ".token" file. Each async method just runs the
 * blocking file work on Task.Run.
 */
using DesktopServerPOC.Auth;
using DesktopServerPOC.OAuth2;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DesktopServerPOC.Auth
{
    /// <summary>
    /// Every file lives under a fixed root folder. The key file holds exactly two lines: user key
    /// details, then the encrypted key.
    /// </summary>
    internal class TmpPersist : ICredentialPersistence
    {
        private const string ROOT_PATH = @"C:\SharedData\";
        /// <summary>
        /// Only the static key-file methods use this path; the instance methods use the file name
        /// given to the constructor.
        /// </summary>
        private const string PATH = ROOT_PATH + @"CyvotorTmpAuthData.txt";
        private UserEncryptionWrapper _encryptor;
        private string _file;

        public TmpPersist(UserEncryptionWrapper encryptor, string file)
        {
            _encryptor = encryptor;
            _file = file;
        }

        public static bool FileExists(string filename)
        {
            // The name is appended with no separator, so "creds" gives C:\SharedData\creds.
            return File.Exists(ROOT_PATH + filename);
        }

        public static bool FileExists()
        {
            return File.Exists(PATH);
        }

        public static void WriteKeyToFile(PublicAuthValues authValues)
        {
            var serialized = authValues.SerializeUserKeyDetails();
            var encryptionDetailsSerialized = authValues.EncryptedKey.Serialize();
            
            File.WriteAllLines(PATH, new string[] { serialized, encryptionDetailsSerialized });
        }

        public static UserEncryptionWrapper ReadKeyFile(string password)
        {
            string[] lines = File.ReadAllLines(PATH);

            // Any other count, including an empty file, throws before anything is parsed.
            if (lines.Length != 2)
                throw new Exception("Bad auth file");

            // A wrong password returns null here rather than throwing.
            return UserEncryptionWrapper.LoadAuth(lines[0], lines[1], password);
        }

        public static void EncryptAndSave(UserEncryptionWrapper userEncryption, string filename, string content)
        {
            var encryptionDetails = userEncryption.Encrypt(content).Serialize();

            // This overwrites any earlier content in the file.
            File.WriteAllText(ROOT_PATH + filename, encryptionDetails);
        }

        public static string ReadAndDecrypt(UserEncryptionWrapper userEncryption, string filename)
        {
            var text = File.ReadAllText(ROOT_PATH + filename);
            var encryptionDetails = EncryptionDetails.Deserialize(text);

            return userEncryption.Decrypt(encryptionDetails);
        }

        public async Task SaveCredientials(Client client)
        {
            // A colon in the id would break the split in GetCredentials, which then returns null.
            await Task.Run(() => EncryptAndSave(_encryptor, _file, client.Id + ":" + client.Secret));
        }

        public async Task<Client> GetCredentials()
        {
            return await Task.Run(() => {
                // A missing file gives null rather than an exception.
                if (!FileExists(_file))
                    return null;

                string credentialsString = ReadAndDecrypt(_encryptor, _file);

                // A secret containing a colon also gives more than two parts, so null is returned.
                var vals = credentialsString.Split(':');
                if (vals.Length != 2)
                    return null;

                return new Client(vals[0], vals[1]);
            });
        }

        public async Task SaveToken(string token)
        {
            // For a file named "creds", the token lands in C:\SharedData\creds.token.
            await Task.Run(() => EncryptAndSave(_encryptor, _file + ".token", token));
        }

        public async Task<string> GetToken()
        {
            // As with credentials, a missing token file yields null.
            return await Task.Run(() => FileExists(_file + ".token") ? ReadAndDecrypt(_encryptor, _file + ".token") : null);
        }
    }
}
