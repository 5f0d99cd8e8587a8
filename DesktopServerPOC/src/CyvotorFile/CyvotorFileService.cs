/*
 * Gives the rest of the program access to one cyvotor file path and an encryption wrapper.
 * CyvotorFileService opens a short-lived CyvotorFileUtil for each settings read or save and closes
 * it straight away. StartSession instead passes a freshly opened util to a CyvotorFileSession,
 * which then owns closing it. CyvotorFileSetup holds one util open from construction until Close.
 * It uses that util to initialise the file, store a new computer GUID with new encryption values,
 * and record the file path in registry settings.
 */
using DesktopServerPOC.Auth;
using DesktopServerPOC.Cron;
using DesktopServerPOC.Util;

namespace DesktopServerPOC.CyvotorFile
{
    public interface ICyvotorFileService
    {
        ICyvotorFileSession StartSession();
        SyncCronSettings GetSyncCronSettings();
        void SaveSyncCronSettings(SyncCronSettings settings);                
    }

    
    class CyvotorFileService : ICyvotorFileService
    {
        string _cyvotorFile;        
        UserEncryptionWrapper2 _encryption;

        public CyvotorFileService(string cyvotorFile, UserEncryptionWrapper2 encryption)
        {
            _cyvotorFile = cyvotorFile;         
            _encryption = encryption;
        }

        /// <summary>
        /// The util is closed as soon as the values are read, so the settings object below is built
        /// from an in-memory copy.
        /// </summary>
        public SyncCronSettings GetSyncCronSettings()
        {
            var cyvotorFileUtil = new CyvotorFileUtil(_cyvotorFile);
            var cyvotorContents = cyvotorFileUtil.GetValues();

            cyvotorFileUtil.Close();

            SyncCronSettings settings = new SyncCronSettings();
            settings.RunAutomaticSync = cyvotorContents.AutomaticallySync;
            // SetInterval's result is ignored, so an unrecognised stored name is rejected and the
            // constructor's default "Day" stays in place.
            settings.SetInterval(cyvotorContents.SyncInterval);

            return settings;            
        }

        /// <summary>
        /// Like the read path, the util is opened only long enough to save.
        /// </summary>
        public void SaveSyncCronSettings(SyncCronSettings settings)
        {
            var cyvotorFileUtil = new CyvotorFileUtil(_cyvotorFile);
            cyvotorFileUtil.SaveAutoSync(settings.RunAutomaticSync, settings.SyncInterval);
            cyvotorFileUtil.Close();
        }
               
        /// <summary>
        /// The util opened here stays open. The returned session holds it, and the session's Close
        /// releases it.
        /// </summary>
        public ICyvotorFileSession StartSession()
        {
            var cyvotorFileUtil = new CyvotorFileUtil(_cyvotorFile);          
            return new CyvotorFileSession(_encryption, cyvotorFileUtil, _cyvotorFile);
        }
    }

    public class CyvotorFileSetup
    {
        CyvotorFileUtil _cyvotorFileUtil;
        RegistrySettings _registrySettings;

        
        /// <summary>
        /// The util opened here stays open across IsFileSetup and SetupFile calls until Close
        /// releases it.
        /// </summary>
        public CyvotorFileSetup(string cyvotorPath, RegistrySettings registrySettings)
        {
            _cyvotorFileUtil = new CyvotorFileUtil(cyvotorPath);
            _registrySettings = registrySettings;
        }

        public void Close()
        {
            _cyvotorFileUtil.Close();
        }
        
        public bool IsFileSetup { get { return _cyvotorFileUtil.IsSetup; } }
                
        /// <summary>
        /// With allowsOverride the file is set up again, and a new computer GUID and new encryption
        /// values replace the old ones.
        /// </summary>
        public CyvotorFileSetupResultEnum SetupFile(bool allowsOverride = false)
        {            
            // Only a file that is already set up, with allowsOverride false, returns early. A file
            // that isn't set up is always set up, whatever allowsOverride says.
            if(IsFileSetup & !allowsOverride)
            {
                return CyvotorFileSetupResultEnum.AlreadySetup;
            }
                                                 
            _cyvotorFileUtil.EnsureIsSetup();

            // The GUID is reset before it is read, so the value saved alongside the new encryption
            // values is the fresh one. The registry records the file path only after that save has
            // returned.
            _registrySettings.ResetComputerGuid();
            string computerGuid = _registrySettings.ComputerGuid;
            
            var authValues = UserEncryptionWrapper2.SetupNew();

            _cyvotorFileUtil.SaveEncryptionInfo(computerGuid, authValues);

            _registrySettings.CyvotorFile = _cyvotorFileUtil.CyvotorFile;

            return CyvotorFileSetupResultEnum.SetupSuccessful;
        }               
    }
}
