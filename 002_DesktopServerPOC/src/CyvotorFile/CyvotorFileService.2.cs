using System.Reactive.Subjects;
using System.Threading.Tasks;
using DesktopServerPOC.Cron;
using DesktopServerPOC.OAuth2;

namespace DesktopServerPOC.CyvotorFile {
	public interface ICyvotorFileService {
		SyncCronSettings GetSyncCronSettings();
		void SaveSyncCronSettings(SyncCronSettings settings);
		ICyvotorFileSession StartSession();
	}

	public interface ICyvotorFileSession {
		string CyvotorFile { get; }
		Task<Client> GetCredentials();
		Task<string> GetToken();
		Task SaveToken(string token);
		Task SaveCredientials(Client client);
		void ClearToken();
		void Close();
	}
}
