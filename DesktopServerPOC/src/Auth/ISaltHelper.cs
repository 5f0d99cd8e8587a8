/*
 * Declares a contract that returns a salt string for an integer length argument.
 */
namespace DesktopServerPOC.Auth {
	public interface ISaltHelper {
		string GetSalt(int maximumSaltLength);
	}
}
