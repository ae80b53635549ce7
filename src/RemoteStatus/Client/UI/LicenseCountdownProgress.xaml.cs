/*
 * Shows a licence countdown as status text plus a fractional Value, with an IsBusted flag for the
 * expired state. A change to either Wrap or Text reapplies the wrapping and trimming mode of the
 * labelStatus element. Value is clamped into 0..0.999 and triggers a re-render. Animate drives a
 * test property through a looping storyboard, and that property's change callback rewrites Text,
 * Value and IsBusted as a simulated trial countdown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;

using Obvilin.RemoteStatus.Client.Common;

namespace Obvilin.RemoteStatus.Client.UI
{
	public partial class LicenseCountdownProgress
	{
		#region Wrap

		public static readonly DependencyProperty WrapProperty
			= DependencyProperty.Register(
				"Wrap",
				typeof(Boolean),
				typeof(LicenseCountdownProgress),
				new UIPropertyMetadata(false, WrapPropertyChangedCallback));

		private static void WrapPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as LicenseCountdownProgress).WrapChanged();
		}

		/// <summary>
		/// Wrapping and trimming are switched together: wrapped text is never cut, while
		/// single-line text is cut at a character boundary with an ellipsis.
		/// </summary>
		private void WrapChanged()
		{
			if (Wrap)
			{
				labelStatus.TextWrapping = TextWrapping.Wrap;
				labelStatus.TextTrimming = TextTrimming.None;
			}
			else
			{
				labelStatus.TextWrapping = TextWrapping.NoWrap;
				labelStatus.TextTrimming = TextTrimming.CharacterEllipsis;
			}
		}

		public Boolean Wrap
		{
			get { return (Boolean)GetValue(WrapProperty); }
			set { SetValue(WrapProperty, value); }
		}

		#endregion

		#region IsBusted

		public static readonly DependencyProperty IsBustedProperty
			= DependencyProperty.Register(
				"IsBusted",
				typeof(Boolean),
				typeof(LicenseCountdownProgress),
				new UIPropertyMetadata(false));

		public Boolean IsBusted
		{
			get { return (Boolean)GetValue(IsBustedProperty); }
			set { SetValue(IsBustedProperty, value); }
		}

		#endregion

		#region Text

		public static readonly DependencyProperty TextProperty
			= DependencyProperty.Register(
				"Text",
				typeof(String),
				typeof(LicenseCountdownProgress),
				new UIPropertyMetadata(null, TextPropertyChangedCallback));

		private static void TextPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as LicenseCountdownProgress).TextChanged();
		}

		/// <summary>
		/// Reapplies the wrap settings on every text change, so labelStatus keeps the current mode
		/// whichever of the two properties changed last.
		/// </summary>
		private void TextChanged()
		{
			this.WrapChanged();
		}

		public String Text
		{
			get { return (String)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		#endregion

		#region Value

		/// <summary>
		/// Clamps any assigned value into the range 0 to 0.999; for example, 1.0 becomes 0.999 and
		/// -0.2 becomes 0.
		/// </summary>
		private static object CoerceValue(DependencyObject depObj, object baseVal)
		{
			return Math.Max(Math.Min((double)baseVal, 0.999), 0); // don't allow 100%, because then the arc will not be drawn
		}

		/// <summary>
		/// AffectsRender makes each change of Value invalidate the control's rendering. The default
		/// must be the double literal 0.0 to match the registered type.
		/// </summary>
		private static FrameworkPropertyMetadata valueMetadata
			= new FrameworkPropertyMetadata(0.0d, FrameworkPropertyMetadataOptions.AffectsRender, null, CoerceValue);

		public static readonly DependencyProperty ValueProperty
			= DependencyProperty.Register(
				"Value",
				typeof(double),
				typeof(LicenseCountdownProgress),
				valueMetadata);

		public double Value
		{
			get { return (double)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		#endregion

		#region Animation

		/// <summary>
		/// AnimationDrivenTestValue eases from 32 to 0 over four seconds, AutoReverse plays it back
		/// up, and the cycle repeats forever; each call builds and starts a new storyboard.
		/// </summary>
		public void Animate()
		{
			const int valueMax = animationTestMaxValue;
			var storyBoard = new Storyboard();
			var duration = TimeSpan.FromSeconds(4.0);
			var cubicEase = new CubicEase() { EasingMode = EasingMode.EaseInOut };
			storyBoard.AutoReverse = true;
			storyBoard.RepeatBehavior = RepeatBehavior.Forever;

			{ // main value, AnimationDrivenTestValue
				this.AnimationDrivenTestValue = valueMax;
				var animationTestValue = new Int32Animation(
					fromValue: valueMax,
					toValue: 0,
					duration: new Duration(duration))
				{
					EasingFunction = cubicEase,
				};
				Storyboard.SetTarget(animationTestValue, this);
				Storyboard.SetTargetProperty(animationTestValue, new PropertyPath("AnimationDrivenTestValue"));
				storyBoard.Children.Add(animationTestValue);
			}

			storyBoard.Begin();
		}

		private static void AnimationDrivenTestValuePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is LicenseCountdownProgress licenseCountdownProgress)
			{
				licenseCountdownProgress.SetAnimationDrivenTestValues((int)e.NewValue);
			}
		}

		/// <summary>
		/// Subtracting 2 maps the test value to days left. At the top value 32 this gives 30 days
		/// and Value 30/30 = 1.0, which is coerced to 0.999. A value of 3 gives "1 day" and Value
		/// 1/30 ≈ 0.033. A value of 2 or below shows the expired text and sets IsBusted.
		/// </summary>
		private void SetAnimationDrivenTestValues(int testValue)
		{
			var testValueTimesDays = testValue - 2;
			if (testValueTimesDays > 0)
			{
				Text = String.Format("Trial expires in {0}", (testValueTimesDays == 1 ? "1 day" : String.Format("{0} days", testValueTimesDays)));
				Value = (double)testValueTimesDays / animationTestDays;
				IsBusted = false;
			}
			else
			{
				Text = "Trial has expired";
				Value = 0;
				IsBusted = true;
			}
		}

		private const int animationTestMaxValue = 32;
		private const int animationTestDays = 30;

		public static int AnimationDrivenTestMaxValue => animationTestMaxValue;

		public static readonly DependencyProperty AnimationDrivenTestValueProperty
			= DependencyProperty.Register(
				"AnimationDrivenTestValue",
				typeof(int),
				typeof(LicenseCountdownProgress),
				new UIPropertyMetadata(0, AnimationDrivenTestValuePropertyChangedCallback));

		public int AnimationDrivenTestValue
		{
			get => (int)GetValue(AnimationDrivenTestValueProperty);
			set => SetValue(AnimationDrivenTestValueProperty, value);
		}

		#endregion

		#region SetTimeBasedString

		/// <summary>
		/// A static string is copied into Text once; otherwise Text is bound to the ResolvedString
		/// property of the given object, so Text follows that object instead of holding a fixed
		/// value.
		/// </summary>
		public void SetTimeBasedString(TimeBasedString timeBasedString)
		{
			if (timeBasedString.IsStatic)
			{
				Text = timeBasedString.ResolvedString;
			}
			else
			{
				SetBinding(LicenseCountdownProgress.TextProperty, new Binding("ResolvedString") { Source = timeBasedString });
			}
		}

		#endregion

		public LicenseCountdownProgress()
		{
			this.InitializeComponent();
		}
	}
}
