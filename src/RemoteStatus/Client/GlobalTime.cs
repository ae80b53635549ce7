/*
 * Keeps the process-wide preferred time display as an observable current value starting at
 * ConsoleLocal; SetPreferred changes it, and readers get the same instance through the
 * ICurrentValue view.
 */
using Obvilin.ClientCommon;

namespace Obvilin.RemoteStatus.Client {
	public static class GlobalTime {
		
		private const PreferredTimeDisplay _default = PreferredTimeDisplay.ConsoleLocal;
		private static readonly MutableCurrentValue<PreferredTimeDisplay> _preferredTimeDisplayMutableCurrentValue =
			new MutableCurrentValue<PreferredTimeDisplay>(_default);

		internal static void SetPreferred(PreferredTimeDisplay preferredTimeDisplay) {
			_preferredTimeDisplayMutableCurrentValue.Value = preferredTimeDisplay;
		}

		public static ICurrentValue<PreferredTimeDisplay> CurrentPreferredTimeDisplay {
			get {
				return _preferredTimeDisplayMutableCurrentValue;
			}
		}

	}
}
