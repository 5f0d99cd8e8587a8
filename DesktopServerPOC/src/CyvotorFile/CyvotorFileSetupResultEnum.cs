/*
 * Two setup outcomes with explicit values 1 and 2, so the default zero matches neither.
 */
namespace DesktopServerPOC.CyvotorFile {
	public enum CyvotorFileSetupResultEnum {
		AlreadySetup = 1,
		SetupSuccessful = 2
	}
}
