/*
 * Holds process-wide test switches: a manual capture flag flipped by ToggleManualCaptureMode, a
 * constant trial flag, and an observable trial day count starting at zero.
 */
using Obvilin.ClientCommon;

namespace Obvilin.RemoteStatus.Client {
	public static class FakeTest {

		internal static void ToggleManualCaptureMode() {
			_isManualCaptureMode = !_isManualCaptureMode;
		}

		internal static bool IsManualCaptureMode {
			get {
				return _isManualCaptureMode;
			}
		}

		private static bool _isManualCaptureMode = false;

		internal const bool FakeTrialTest = false;

		public static MutableCurrentValue<int> TrialDays = new MutableCurrentValue<int>(0);

	}
}
