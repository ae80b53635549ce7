/*
 * Fills the two logging checkboxes from the saved live settings. On each click it writes both
 * values back and applies them again through App.ApplyLogSettings.
 */
using System.Windows;

namespace Obvilin.RemoteStatus.Client.UI
{
    /// <summary>
    /// Logging settings. Each change is saved and applied at once, as at start-up.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();

            checkLogFull.IsChecked = SavedSettings.LiveSettings.LogFull;
            checkLogProtocolTrace.IsChecked = SavedSettings.LiveSettings.LogProtocolTrace;
        }

        private void CheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            // Both boxes are written on every click; IsChecked is nullable, and == true turns an
            // unset state into false.
            SavedSettings.LiveSettings.LogFull = checkLogFull.IsChecked == true;
            SavedSettings.LiveSettings.LogProtocolTrace = checkLogProtocolTrace.IsChecked == true;
            App.ApplyLogSettings(SavedSettings.LiveSettings);
        }

        private void ButtonClose_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
