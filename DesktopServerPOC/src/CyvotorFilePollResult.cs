/*
 * An internal two-state poll result; zero, its default value, names neither state.
 */
using System.Reactive.Linq;
using System.Windows.Forms;

namespace DesktopServerPOC {
	enum CyvotorFilePollResult {
		Waiting = 1,
		Complete = 2
	}
}
