using DesktopServerPOC.Auth;
using DesktopServerPOC.CyvotorFile;
using DesktopServerPOC.Util;

namespace DesktopServerPOC
{
    /// <summary>
    /// Prepares and opens the .cyvotor file: a file opens only when its computer GUID is this
    /// computer's and its stored key values verify.
    /// </summary>
    public class AuthService
    {
        RegistrySettings _registrySettings;

        public AuthService(RegistrySettings registrySettings)
        {
            _registrySettings = registrySettings;
        }

        /// <summary>
        /// The registry's file holds the SyncDetails table.
        /// </summary>
        public bool IsCyvotorFileSetup
        {
            get
            {
                var cyvotorFileUtil = new CyvotorFileUtil(_registrySettings.CyvotorFile);
                var isSetup = cyvotorFileUtil.IsSetup;
                cyvotorFileUtil.Close();
                return isSetup;
            }
        }

        /// <summary>
        /// The setup holds the file open until its Close.
        /// </summary>
        public CyvotorFileSetup LoadFileSetup(string cyvotorFile)
        {
            return new CyvotorFileSetup(cyvotorFile, _registrySettings);
        }

        public AuthResult LoadFile(string cyvotorFile)
        {
            var cyvotorFileUtil = new CyvotorFileUtil(cyvotorFile);
            var values = cyvotorFileUtil.GetValues();
            cyvotorFileUtil.Close();

            if (string.IsNullOrEmpty(values.ComputerGuid))
                return AuthResult.MissingComputerGuid();
            if (values.ComputerGuid != _registrySettings.ComputerGuid)
                return AuthResult.ComputerGuidMismatch();

            var encryption = UserEncryptionWrapper2.LoadExisting(PublicAuthValues2.DeserialUserKeyDetails(values.AuthValues));
            if (encryption == null)
                return AuthResult.FailedBadPassword();

            return AuthResult.AuthSuccessful(new CyvotorFileService(cyvotorFile, encryption));
        }
    }
}
