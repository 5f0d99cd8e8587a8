/*
 * Declares asynchronous saving and loading of a Client's credentials and of a token string.
 */
using System.Threading.Tasks;

namespace DesktopServerPOC.OAuth2 {
	public interface ICredentialPersistence {
		Task SaveCredientials(Client client);
		Task<Client> GetCredentials();
		Task<string> GetToken();
		Task SaveToken(string token);
	}
}
