/*
 * Lets the user choose which exportable settings of a linked computer to save, and writes them to
 * a file. SetComputer subscribes to refreshed info on the UI dispatcher, and each update rebuilds
 * the checkbox tree, recording each box's export key in _handlerKeys. Checkbox changes, the bulk
 * buttons and both ends of an export all go through ValidateCheckboxesAndButton, which derives
 * every enabled state from the checkboxes and _isExporting. An export is a chain of three
 * continuations: result checking on the dispatcher, the file write on the default scheduler, then
 * reset and close on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Obvilin.RemoteStatus.Client.Common;
using Obvilin.RemoteStatus.Common.Communication;

namespace Obvilin.RemoteStatus.Client.UI
{
    /// <summary>
    /// NOTE, on the handling of the export as binary: The export function is serialized, but the reply is async, so we have to setup a second serialized step to write the file.
    /// </summary>
    public partial class ExportSettingsWindow
    {
        /// <summary>
        /// While set, ValidateCheckboxesAndButton locks every input and shows the progress bar; it
        /// is cleared by the first continuation on failure or by the last one.
        /// </summary>
        bool _isExporting;
        /// <summary>
        /// ButtonExport_OnClick dereferences this, so SetComputer must run before any export.
        /// </summary>
        LinkedObvilinComputer _linkedObvilinComputer;
        /// <summary>
        /// Maps each generated setting checkbox to its key "groupKey#settingKey", e.g. group "net"
        /// and setting "port" give "net#port"; the license checkbox is not in it.
        /// </summary>
        Dictionary<CheckBox,string> _handlerKeys = new Dictionary<CheckBox, string>();
        /// <summary>
        /// Captured when the window is built, so the window must be created on the UI thread;
        /// continuations scheduled here may touch controls.
        /// </summary>
        readonly TaskScheduler _dispatcherTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();

        public ExportSettingsWindow()
        {
            InitializeComponent();
        }

        internal void SetComputer(LinkedObvilinComputer linkedObvilinComputer)
        {
            _linkedObvilinComputer = linkedObvilinComputer;

            string computerName = _linkedObvilinComputer.CurrentValues.Value.ServerComputer.ComputerName;
            labelDescr.Content = "Export settings from " + computerName + " to an XML file for use bringing up other Obvilin clients.";
            Title = "Export settings from " + computerName;

            var subscription = linkedObvilinComputer.CurrentRefreshedInfoSectioned.ObserveOnUIDispatcher().Subscribe(info =>
            {
                InitializeFromExportSettings(info.LastStatus.BasicSection.ExportableSettings);
            });
            // Disposing on Closed stops rebuilds once the window is gone.
            Closed += (sender, e) => subscription.Dispose();
        }

        /// <summary>
        /// Rebuilds from scratch, so setting choices made before a refresh are lost; the lambdas
        /// share currPanel, which groupLabel sets and keyCheckbox fills.
        /// </summary>
        void InitializeFromExportSettings(RemoteStatusRelayExportableSettings exportableSettings)
        {
            // Build the new tree of checkboxes
            inclusionPanel.Children.Clear();
            _handlerKeys.Clear();
            StackPanel currPanel = null;

            // Adds a bold header and a fresh panel that receives the setting checkboxes that
            // follow.
            Action<string> groupLabel = str =>
            {
                var groupHeader = new Label
                {
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Content = str,
                    Padding = new Thickness(0d, 0d, 0d, 6d)
                };
                inclusionPanel.Children.Add(groupHeader);

                StackPanel checkPanel = new StackPanel()
                {
                    Margin = new Thickness(0, 0, 0, 8)
                };
                inclusionPanel.Children.Add(checkPanel);
                currPanel = checkPanel;
            };

            // Relies on groupLabel having run first, since currPanel starts null.
            Action<string,string,string> keyCheckbox = (name, groupKey, settingKey) =>
            {
                var newCheck = new CheckBox
                {
                    Content = new TextBlock { Text = name, TextWrapping = TextWrapping.WrapWithOverflow },
                    Margin = new Thickness(8d, 0d, 0d, 4d)
                };
                newCheck.Checked += CheckboxOnChecked;
                newCheck.Unchecked += CheckboxOnUnchecked;
                _handlerKeys[newCheck] = groupKey + "#" + settingKey;
                currPanel.Children.Add(newCheck);
            };

            foreach (var group in exportableSettings.Groups)
            {
                groupLabel(group.Label);
                foreach (var setting in group.Settings)
                {
                    keyCheckbox(setting.Label, group.Key, setting.Key);
                }
            }

            // With no groups, only the license checkbox counts toward a selection.
            ValidateCheckboxesAndButton();
        }

        void ValidateCheckboxesAndButton()
        {
            // Example: two settings with one checked and the license unchecked give hasSelection
            // true and allChecked false, enabling Export, Check all and Check none.
            bool hasSelection = _handlerKeys.Keys.Any(c => c.IsChecked == true) || checkIncludeInitialLicense.IsChecked == true;
            // With no setting checkboxes, All is true on the empty set, so allChecked rests on the
            // license alone.
            bool allChecked = _handlerKeys.Keys.All(c => c.IsChecked == true) && checkIncludeInitialLicense.IsChecked == true;

            buttonExport.IsEnabled = hasSelection && !_isExporting;
            foreach (var checkBox in _handlerKeys.Keys)
            {
                checkBox.IsEnabled = !_isExporting;
            }
            checkIncludeInitialLicense.IsEnabled = !_isExporting;

            progress.Visibility = _isExporting ? Visibility.Visible : Visibility.Collapsed;

            // Check all is off once everything is checked; Check none is off when nothing is.
            buttonCheckAll.IsEnabled = !allChecked;
            buttonCheckNone.IsEnabled = hasSelection;
        }

        void CheckboxOnUnchecked(object sender, RoutedEventArgs routedEventArgs)
        {
            ValidateCheckboxesAndButton();
        }

        void CheckboxOnChecked(object sender, RoutedEventArgs routedEventArgs)
        {
            ValidateCheckboxesAndButton();
        }

        void ButtonCheckAll_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var c in _handlerKeys.Keys)
                c.IsChecked = true;
            checkIncludeInitialLicense.IsChecked = true;
            // Brings the buttons up to date after the bulk change.
            ValidateCheckboxesAndButton();
        }

        void ButtonCheckNone_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var c in _handlerKeys.Keys)
                c.IsChecked = false;
            checkIncludeInitialLicense.IsChecked = false;
            ValidateCheckboxesAndButton();
        }

        void ButtonExport_OnClick(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog()
            {
                FileName = "DefaultSettings.obvilinSettings",
                Filter = "Obvilin settings file|*.obvilinSettings"
            };
            // Cancelling the dialog leaves the window unchanged.
            if (saveFileDialog.ShowDialog(this) != true)
                return;
            string targetName = saveFileDialog.FileName;

            // Set before the keys are read so the inputs are locked for the whole export.
            _isExporting = true;
            ValidateCheckboxesAndButton();

            bool includeLicense = checkIncludeInitialLicense.IsChecked == true;
            var exportKeys = _handlerKeys.Where(kvp => kvp.Key.IsChecked == true).Select(kvp => kvp.Value).ToArray();

            // The first step runs on the dispatcher so it may show a message box and reset the
            // controls.
            _linkedObvilinComputer.ExportSettings(exportKeys, includeLicense).ContinueWith(t =>
                {
                    if (t.IsCanceled || t.IsFaulted)
                    {
                        // Handle with an always-true predicate marks the inner exceptions as
                        // observed.
                        t.Exception?.Handle(x => { return true; });
                        if (!t.IsCanceled)
                        {
                            MessageBox.Show("There was an error assembling the settings. " + Environment.NewLine + Environment.NewLine + t.Exception);
                        }
                        _isExporting = false;
                        ValidateCheckboxesAndButton();

                        // A null result makes the write step skip the file; the last step still
                        // runs and closes the window.
                        return null;
                    }
                    return t.Result;
                }, _dispatcherTaskScheduler).ContinueWith(t =>
                {
                    // Here is the second bit (the write), to keep things serialized.
                    byte[] fileContent = t.Result != null ? t.Result.File : null;
                    if (fileContent != null) // check because it can be null when falulted or cancelled
                    {
                        // No scheduler is given here, so this runs on the default scheduler off
                        // the UI thread; a write failure faults this task and is reported by the
                        // next step.
                        System.IO.File.WriteAllBytes(targetName, fileContent);
                    }
                }).ContinueWith(t =>
                {
                    // Back on the dispatcher to report write errors and reset the state.
                    if (t.IsCanceled || t.IsFaulted)
                    {
                        t.Exception.Handle(x => { return true; });
                        if (!t.IsCanceled)
                        {
                            MessageBox.Show("There was an error writing the settings to the file. Try another destination. " +
                                Environment.NewLine + Environment.NewLine + t.Exception);
                        }
                    }
                    _isExporting = false;
                    ValidateCheckboxesAndButton();
                    // The window closes whether or not the export succeeded.
                    Close();
                }, _dispatcherTaskScheduler);
        }
    }
}
