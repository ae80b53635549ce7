/*
 * Displays a LicenseInfo as a status text plus a countdown progress control. Whenever
 * CurrentLicenseInfo changes, and on each tick of a shared observable while the control is loaded,
 * UpdateLicenseInfo formats the info and pushes visibility, text, value, busted state and tooltip
 * into the two child controls. Loaded subscribes to the tick and Unloaded disposes the
 * subscription.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Obvilin.RemoteStatus.Client.Common;

namespace Obvilin.RemoteStatus.Client.UI
{
	public partial class LicenseInfoControl
	{
		#region Wrap

		public static readonly DependencyProperty WrapProperty
			= DependencyProperty.Register(
				"Wrap",
				typeof(Boolean),
				typeof(LicenseInfoControl),
				new UIPropertyMetadata(false, WrapPropertyChangedCallback));

		private static void WrapPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as LicenseInfoControl).WrapChanged();
		}

		private void WrapChanged()
		{
			if (Wrap)
			{
				textBlockStatus.TextWrapping = TextWrapping.Wrap;
				textBlockStatus.TextTrimming = TextTrimming.None;
			}
			else
			{
				textBlockStatus.TextWrapping = TextWrapping.NoWrap;
				textBlockStatus.TextTrimming = TextTrimming.CharacterEllipsis;
			}
		}

		public Boolean Wrap
		{
			get { return (Boolean)GetValue(WrapProperty); }
			set { SetValue(WrapProperty, value); }
		}

		#endregion

		#region CurrentLicenseInfo

		public static readonly DependencyProperty CurrentLicenseInfoProperty
			= DependencyProperty.Register(
				"CurrentLicenseInfo",
				typeof(LicenseInfo),
				typeof(LicenseInfoControl),
				new UIPropertyMetadata(null, LicenseInfoPropertyChangedCallback));

		private static void LicenseInfoPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as LicenseInfoControl).UpdateLicenseInfo();
		}

		/// <summary>
		/// Hidden rather than Collapsed keeps each child's layout space when it is not shown. A
		/// null countdown value or string leaves the earlier Value, IsBusted or text in place,
		/// while the tooltip is overwritten every time, even with null.
		/// </summary>
		private void UpdateLicenseInfo()
		{
			#region Format info.

			var info = CurrentLicenseInfo.Format();

			#endregion

			textBlockStatus.Visibility = info.ShowTextStatus ? Visibility.Visible : Visibility.Hidden;
			if (info.TextStatusTimeBasedString != null)
			{
				textBlockStatus.SetTimeBasedString(info.TextStatusTimeBasedString);
			}
			else
			{
				textBlockStatus.Text = info.TextStatus;
			}
			licenseCountdownProgress.Visibility = info.ShowCountdownProgress ? Visibility.Visible : Visibility.Hidden;
			if (info.CountdownProgressValue != null)
			{
				licenseCountdownProgress.Value = info.CountdownProgressValue.Value;
				licenseCountdownProgress.IsBusted = info.CountdownProgressValue.IsBusted;
			}
			licenseCountdownProgress.ToolTip = info.CountdownProgressTooltip;
			if (info.CountdownProgressString != null)
			{
				licenseCountdownProgress.SetTimeBasedString(info.CountdownProgressString);
			}
		}

		internal LicenseInfo CurrentLicenseInfo
		{
			get { return (LicenseInfo)GetValue(CurrentLicenseInfoProperty); }
			set { SetValue(CurrentLicenseInfoProperty, value); }
		}

		#endregion

		/// <summary>
		/// Holds the tick subscription between Loaded and Unloaded; it is null while not
		/// subscribed.
		/// </summary>
		private IDisposable _updateEveryNowAndThenDisposable;

		private void LicenseInfoControl_OnLoaded(object sender, RoutedEventArgs e)
		{
			// An earlier subscription is disposed first so that a repeated Loaded does not stack
			// two handlers; when there is no UI dispatcher, no subscription is made.
			_updateEveryNowAndThenDisposable?.Dispose();
			if (GlobalUI.UIDispatcher != null)
			{
				_updateEveryNowAndThenDisposable = GlobalUI.FourTimesPerMinuteObservable
					.ObserveOnUIDispatcher()
					.Subscribe(_ =>
				{
					// Re-formatting on each tick refreshes the displayed values even when
					// CurrentLicenseInfo itself has not changed.
					UpdateLicenseInfo();
				});
			}
		}

		private void LicenseInfoControl_OnUnloaded(object sender, RoutedEventArgs e)
		{
			_updateEveryNowAndThenDisposable?.Dispose();
			// Clearing the field lets a later Loaded subscribe again without disposing the same
			// subscription twice.
			_updateEveryNowAndThenDisposable = null;
		}

		public LicenseInfoControl()
		{
			this.InitializeComponent();
		}
	}
}
