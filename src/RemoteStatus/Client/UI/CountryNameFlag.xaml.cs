/*
 * Displays a country name with its flag for a country code, or shows placeholder text, or hides
 * itself, when the code is null. Construction and changes to CountryCode,
 * CountryCodeCoerceFromObject or PlaceholderText all lead to the private CountryCodeChanged. That
 * method sets the visibility of the three child elements and of the control, then looks up the
 * name and flag. The object-typed property passes on only string values; any other value becomes a
 * null code. FlagSize is read only during that lookup, so changing it alone does not refresh the
 * flag.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;
using Obvilin.ClientCommon;
using Obvilin.ClientCommon.Core;

namespace Obvilin.RemoteStatus.Client.UI
{	
	public partial class CountryNameFlag : UserControl
	{
		#region Dependency properties

		public static readonly DependencyProperty CountryCodeProperty =
			DependencyProperty.Register("CountryCode", typeof(string), typeof(CountryNameFlag), new UIPropertyMetadata(null, CountryCodeChanged));

		public static readonly DependencyProperty CountryCodeCoerceFromObjectProperty =
			DependencyProperty.Register("CountryCodeCoerceFromObject", typeof(object), typeof(CountryNameFlag), new UIPropertyMetadata(null, CountryCodeCoerceFromObjectPropertyChangedCallback));

		public static readonly DependencyProperty CountryNameProperty =
			DependencyProperty.Register("CountryName", typeof(string), typeof(CountryNameFlag), new UIPropertyMetadata(null));

		public static readonly DependencyProperty CountryFlagProperty =
			DependencyProperty.Register("CountryFlag", typeof(System.Windows.Media.ImageSource), typeof(CountryNameFlag), new UIPropertyMetadata(null));

		#endregion

		#region CLR properties

		public string CountryName
		{
			get
			{
				return (string)GetValue(CountryNameProperty);
			}
			set
			{
				SetValue(CountryNameProperty, value);
			}
		}

		public System.Windows.Media.ImageSource CountryFlag
		{
			get
			{
				return (System.Windows.Media.ImageSource)GetValue(CountryFlagProperty);
			}
			set
			{
				SetValue(CountryFlagProperty, value);
			}
		}

		public string CountryCode
		{
			get
			{
				return (string)GetValue(CountryCodeProperty);
			}
			set
			{
				SetValue(CountryCodeProperty, value);
			}
		}

		string _countryCode;

		string _placeholderText;
		public string PlaceholderText
		{
			get
			{
				return _placeholderText;
			}
			set
			{
				_placeholderText = value;
				// Runs again at once, so a placeholder set while the code is null becomes visible
				// without waiting for a code change.
				CountryCodeChanged();
			}
		}

		public FlagSize FlagSize {get;set;}

		#endregion

		#region Construction, init

		public CountryNameFlag()
		{
			InitializeComponent();			
			// Runs with the default null code, so a new control starts either collapsed or showing
			// its placeholder.
			CountryCodeChanged();
		}

		#endregion

		#region Event handling

		static void CountryCodeChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
		{
			var countryNameFlag = (CountryNameFlag)dependencyObject;
			countryNameFlag.CountryCodeChanged();
		}

		static void CountryCodeCoerceFromObjectPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
		{
			var countryNameFlag = dependencyObject as CountryNameFlag;
			if (countryNameFlag == null) return;

			var countryCode = dependencyPropertyChangedEventArgs.NewValue as string;
			// Because of the as-string cast, a number or other non-string value sets CountryCode
			// to null.
			if (countryCode != countryNameFlag.CountryCode)
			{
				countryNameFlag.CountryCode = countryCode;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Get the country name and flag corresponding to a country code
		/// </summary>		
		private void CountryCodeChanged()
		{			
			var countryCode = CountryCode;
			// These are the defaults for a known code; the null branch below replaces them.
			textPlaceholder.Visibility = System.Windows.Visibility.Collapsed;
			textName.Visibility = System.Windows.Visibility.Visible;
			imageFlag.Visibility = System.Windows.Visibility.Visible;
		
			if (countryCode == null)
			{
				if (!String.IsNullOrWhiteSpace(PlaceholderText))
				{
					textPlaceholder.Text = PlaceholderText;
					textPlaceholder.Visibility = System.Windows.Visibility.Visible;
					textName.Visibility = System.Windows.Visibility.Collapsed;
					imageFlag.Visibility = System.Windows.Visibility.Collapsed;
					Visibility = System.Windows.Visibility.Visible;
				}
				else
				{
					// With neither a code nor a placeholder, the whole control collapses and takes
					// no layout space.
					Visibility = System.Windows.Visibility.Collapsed;
				}

				return;
			}

			Visibility = System.Windows.Visibility.Visible;
			textPlaceholder.Visibility = System.Windows.Visibility.Collapsed;

			var c = SharedCountryInfo.GetCountryNameWithIsFallback(countryCode);
			// A fallback name means the code was not recognised, so the generic "_unknown" flag is
			// used instead of a flag for the code.
			if (c.IsFallbackName)
				CountryFlag = FlagImages.GetFlagImage("_unknown", FlagSize);
			else
				CountryFlag = FlagImages.GetFlagImage(countryCode, FlagSize);

			// The name is set even in the fallback case, so an unrecognised code still shows the
			// fallback string.
			CountryName = c.CountryNameOrFallbackString;
		}
		
		#endregion
	}
}
