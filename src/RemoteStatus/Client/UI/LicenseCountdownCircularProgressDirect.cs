/*
 * Draws a fixed 12-by-12 countdown indicator: a pie over a half-transparent disc, plus an optional
 * red cross when CrossedOut is set. The pie sweeps clockwise from the top in proportion to Value.
 * Value is coerced into 0 to 0.999. Its change callback runs UpdateValueColor, which takes the pie
 * colour from a red-orange-green gradient, publishes a matching text brush and rebuilds the pie
 * geometry. The AffectsRender flag then redraws through OnRender. Interpolated brushes sit in a
 * static cache that every instance shares, and AddAnimationToStoryboard lets a caller drive Value
 * from full to empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Obvilin.ClientCommon;
using System.Windows.Media.Animation;

namespace Obvilin.RemoteStatus.Client.UI
{
	public class LicenseCountdownCircularProgressDirect : FrameworkElement
	{
		private static readonly Size _fixedSize = new Size(12, 12);

		/// <summary>
		/// Identifies the <see cref="CrossedOut"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty CrossedOutProperty = DependencyProperty.Register(
			nameof(CrossedOut),
			typeof(bool),
			typeof(LicenseCountdownCircularProgressDirect),
			new FrameworkPropertyMetadata(
				false,
				FrameworkPropertyMetadataOptions.AffectsRender));

		/// <summary>
		/// Gets or sets whether the progress is drawn crossed out.
		/// </summary>
		public bool CrossedOut
		{
			get { return (bool)GetValue(CrossedOutProperty); }
			set { SetValue(CrossedOutProperty, value); }
		}

		private const double _ellipseSize = 10d;
		private const double _ellipseMargin = 1d; 


		private const double _fullDimension = 12d;
		private const double _minMargin = 1d;
		/// <summary>
		/// This evaluates to 11, so the cross lines run corner to corner between (1, 11) and (11,
		/// 1), one unit in from each edge.
		/// </summary>
		private const double _maxMargin = _fullDimension - 1d * _minMargin;

		private Geometry _geometryPieShape;
		/// <summary>
		/// Centre (6, 6) and radius 5 put the disc exactly under the 10-unit pie, which is built at
		/// the origin and shifted by 1 on each axis.
		/// </summary>
		private static Point _fondEllipseCenter = new Point(_fullDimension / 2d, _fullDimension / 2d);
		private static double _fondEllipseRadius = _fullDimension / 2d - 1d;

		/// <summary>
		/// availableSize is ignored, so layout always reserves the 12-by-12 box that all the
		/// drawing coordinates assume.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize)
		{
			return _fixedSize;
		}

		/// <summary>
		/// Identifies the <see cref="Value"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
			nameof(Value),
			typeof(double),
			typeof(LicenseCountdownCircularProgressDirect),
			new FrameworkPropertyMetadata(
				0.0,
				FrameworkPropertyMetadataOptions.AffectsRender,
				ValuePropertyChangedCallback,
				new CoerceValueCallback(CoerceValue)));

		/// <summary>
		/// The upper clamp is 0.999 rather than 1 because at a full turn the arc's start and end
		/// points coincide and the arc draws nothing, which would show an empty pie instead of a
		/// full one.
		/// </summary>
		private static object CoerceValue(DependencyObject d, object basevalue) => 
			Math.Max(Math.Min((double)basevalue, VisualNear1Value), 0);


		/// <summary>
		/// This receives the already-coerced Value, and it only fires on an actual change.
		/// </summary>
		private static void ValuePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is LicenseCountdownCircularProgressDirect @this)
			{
				@this.UpdateValueColor();
			}
		}

		private void UpdateValueColor()
		{
			double value = Value;
			_currentFondAndRealBrush = GetInterpolatedFondAndRealBrush(value);
			RecommendedMatchingTextBrush = _currentFondAndRealBrush.TextBrush;

			_geometryPieShape = GetGeometryOfProgressPie(value);
		}

		private Geometry GetGeometryOfProgressPie(double value)
		{
			double pieStrokeThickness = 0d;
			Size size = new Size(_ellipseSize, _ellipseSize);
			double translateX = 1;
			double translateY = 1;


			double adjustedWidth = size.Width - pieStrokeThickness;
			double adjustedHeight = size.Height - pieStrokeThickness;


			double round = 90d;
			// Angles are in degrees with 90 at the top, and each unit of value sweeps 360 degrees
			// clockwise. For value 0.25, angle2 is 0, so the arc runs from (5, 0) at the top to
			// (10, 5) on the right.
			double angle2 = round - (value * 360);
			double width = Math.Max(0, (adjustedWidth / 2));
			double height = Math.Max(0, (adjustedHeight / 2));
			double matchingCos = width * Math.Cos(round * (Math.PI / 180));
			double matchingSin = height * Math.Sin(round * (Math.PI / 180));
			double spotPointCos = width * Math.Cos(angle2 * (Math.PI / 180));
			double spotPointSin = height * Math.Sin(angle2 * (Math.PI / 180));
			StreamGeometry geometry = new StreamGeometry();
			using (StreamGeometryContext streamGeometryContext = geometry.Open())
			{
				streamGeometryContext.BeginFigure(
					new Point((size.Width / 2) + matchingCos,
					(size.Height / 2) - matchingSin), true, true);
				// The large-arc flag is needed once the sweep passes half a turn. For value 0.75
				// the sweep is 90 - (-180) = 270, so the arc goes the long way round. At value 0
				// both points coincide and nothing is filled.
				streamGeometryContext.ArcTo(
					new Point((size.Width / 2) + spotPointCos,
					(size.Height / 2) - spotPointSin),
					new Size(width, height),
					0.0,
					round - angle2 > 180,
					SweepDirection.Clockwise, true, false);
				// Joining the arc's end to the centre, with the figure closed by BeginFigure,
				// turns the arc into a filled wedge.
				streamGeometryContext.LineTo(
					new Point(size.Width / 2, size.Height / 2), true, false);
			}

			// Shifts the 10-unit pie by 1 so it sits centred in the 12-unit box, over the disc.
			geometry.Transform = new TranslateTransform(translateX, translateY);
			return geometry;
		}


		/// <summary>
		/// Keyed first by gradient brush reference, then by rounded ratio. The cache is static, so
		/// every instance reuses the same frozen brushes.
		/// </summary>
		private static readonly Dictionary<LinearGradientBrush, Dictionary<double, FondAndRealBrush>> _cachedInterpolatedColors =
			new Dictionary<LinearGradientBrush, Dictionary<double, FondAndRealBrush>>();


		private FondAndRealBrush GetInterpolatedFondAndRealBrush(double ratio)
		{
			if (ratio < 0)
			{
				ratio = 0;
			}
			else if (ratio > 1)
			{
				ratio = 1;
			}

			// Uses steps of 0.005: 0.4037 becomes 81 / 200 = 0.405, giving at most 201 ratios per
			// gradient.
			ratio = Math.Round(ratio * 200) / 200; // reduce count of combinations
			LinearGradientBrush brush = GetValueAwareColors();
			if (brush == null)
			{
				return new FondAndRealBrush(null, _fallbackFillWithoutValueAwareColorsBrush, _fallbackFillWithoutValueAwareColorsBrush);
			}

			if (!_cachedInterpolatedColors.TryGetValue(brush, out Dictionary<double, FondAndRealBrush> outerDict))
			{
				outerDict = new Dictionary<double, FondAndRealBrush>();
				_cachedInterpolatedColors[brush] = outerDict;
			}

			return outerDict.GetOrAdd(ratio, (r) =>
			{
				// These are the nearest stops at or below and at or above the ratio. When the
				// ratio lands exactly on a stop, both are that stop and factor stays 0, avoiding a
				// division by zero.
				var lower = brush.GradientStops.Where(n => n.Offset <= r).OrderBy(n => n.Offset).Last();
				var upper = brush.GradientStops.Where(n => n.Offset >= r).OrderBy(n => n.Offset).First();
				float factor = 0;
				if (lower.Offset != upper.Offset)
				{
					factor = (float)((r - lower.Offset) / (upper.Offset - lower.Offset));
				}

				Color color;
				if (brush.ColorInterpolationMode == ColorInterpolationMode.ScRgbLinearInterpolation)
				{
					var ca = (upper.Color.ScA - lower.Color.ScA) * factor + lower.Color.ScA;
					var cr = (upper.Color.ScR - lower.Color.ScR) * factor + lower.Color.ScR;
					var cg = (upper.Color.ScG - lower.Color.ScG) * factor + lower.Color.ScG;
					var cb = (upper.Color.ScB - lower.Color.ScB) * factor + lower.Color.ScB;
					color = Color.FromScRgb(ca, cr, cg, cb);
				}
				else // colorInterpolationMode == ColorInterpolationMode.SRgbLinearInterpolation
				{
					// The default gradient keeps sRGB mode, so this branch runs. For ratio 0.4 the
					// stops are 0.35 and 0.5, and factor is 0.05 / 0.15 ≈ 0.333. Red becomes (39 -
					// 190) × 0.333 + 190 ≈ 139.7, truncated to 139.
					var ca = (byte)((upper.Color.A - lower.Color.A) * factor + lower.Color.A);
					var cr = (byte)((upper.Color.R - lower.Color.R) * factor + lower.Color.R);
					var cg = (byte)((upper.Color.G - lower.Color.G) * factor + lower.Color.G);
					var cb = (byte)((upper.Color.B - lower.Color.B) * factor + lower.Color.B);
					color = Color.FromArgb(ca, cr, cg, cb);
				}

				var realBrush = new SolidColorBrush(color);
				// The disc uses the same colour at half its alpha. The text brush is opaque, with
				// each channel scaled to 95 percent, so it is slightly darker than the pie.
				var fondBrush = new SolidColorBrush(Color.FromArgb((byte)(color.A * 0.5), color.R, color.G, color.B));
				var textBrush = new SolidColorBrush(Color.FromRgb((byte)(color.R * 0.95), (byte)(color.G * 0.95), (byte)(color.B * 0.95)));
				
				// Freezing lets these brushes live in the static cache and be shared across
				// instances.
				realBrush.Freeze();
				fondBrush.Freeze();
				textBrush.Freeze();
				return new FondAndRealBrush(fondBrush, realBrush, textBrush);
			});
		}

		private FondAndRealBrush _currentFondAndRealBrush = null;

		private class FondAndRealBrush
		{
			private readonly Brush _fondBrush;
			private readonly Brush _realBrush;
			private readonly SolidColorBrush _textBrush;

			public FondAndRealBrush(Brush fondBrush, Brush realBrush, SolidColorBrush textBrush)
			{
				_fondBrush = fondBrush;
				_realBrush = realBrush;
				_textBrush = textBrush;
			}

			public SolidColorBrush TextBrush => _textBrush;
			public Brush FondBrush => _fondBrush;
			public Brush RealBrush => _realBrush;
		}

		/// <summary>
		/// Gets or sets the value of progress.
		/// </summary>
		public double Value
		{
			get { return (double)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}


		public static readonly DependencyProperty RecommendedMatchingTextBrushProperty = DependencyProperty.Register(
			nameof(RecommendedMatchingTextBrush),
			typeof(Brush),
			typeof(LicenseCountdownCircularProgressDirect),
			new PropertyMetadata(null));

		public Brush RecommendedMatchingTextBrush
		{
			get { return (Brush)GetValue(RecommendedMatchingTextBrushProperty); }
			set { SetValue(RecommendedMatchingTextBrushProperty, value); }
		}

		private const double VisualNear1Value = 0.999;

		private static readonly LinearGradientBrush _hardcodedValueAwareColors = MakeDefaultValueAwareColors();
		
		private static LinearGradientBrush MakeDefaultValueAwareColors()
		{
			GradientStopCollection gsc = new GradientStopCollection();
			// The stops run from red at 0, through orange at 0.35, to green from 0.5 up. A full
			// countdown reads green and turns red as Value nears 0. The stops are added out of
			// order, which the lookup tolerates because it sorts by offset.
			gsc.Add(new GradientStop(Color.FromRgb(39, 126, 39), 1));
			gsc.Add(new GradientStop(Color.FromRgb(39, 126, 39), 0.5));
			gsc.Add(new GradientStop(Color.FromRgb(190, 86, 11), 0.35));
			gsc.Add(new GradientStop(Color.FromRgb(205, 4, 4), 0));
			LinearGradientBrush res = new LinearGradientBrush(gsc);
			res.Freeze();
			return res;
		}

		private static LinearGradientBrush GetValueAwareColors() => _hardcodedValueAwareColors;

		private static readonly SolidColorBrush _fallbackFillWithoutValueAwareColorsBrush = MakeFallbackFill();

		private static SolidColorBrush MakeFallbackFill()
		{
			var ret = new SolidColorBrush(Color.FromArgb(255, 52, 170, 52));
			ret.Freeze();
			return ret;
		}

		public void AddAnimationToStoryboard(TimeSpan duration, Storyboard storyboard, IEasingFunction easingFunction)
		{
			// Runs Value from 1 down to 0 over duration, and coercion holds the start at 0.999.
			// The caller owns the storyboard and starts it.
			DoubleAnimation animation = new DoubleAnimation(1.0, 0.0, duration)
			{
				EasingFunction = easingFunction,
			};
			Storyboard.SetTarget(animation, this);
			Storyboard.SetTargetProperty(animation, new PropertyPath(nameof(Value)));
			storyboard.Children.Add(animation);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			FondAndRealBrush bru = _currentFondAndRealBrush;
			// This stays null until UpdateValueColor first runs, and the change callback never
			// runs for the default Value. So the first render computes the brushes and geometry
			// here.
			if (bru == null)
			{
				UpdateValueColor();
				bru = _currentFondAndRealBrush;
			}

			Brush fondBrush = bru.FondBrush;
			// The fond brush is null only in the no-gradient fallback, where only the pie is
			// drawn.
			if (fondBrush != null)
			{
				drawingContext.DrawEllipse(fondBrush, null, _fondEllipseCenter, _fondEllipseRadius, _fondEllipseRadius);
			}

			Brush realBrush = bru.RealBrush;
			drawingContext.DrawGeometry(realBrush, null, _geometryPieShape);

			if (CrossedOut)
			{
				var pen = _crossOutLinePen;
				drawingContext.DrawLine(pen, new Point(_minMargin, _maxMargin), new Point(_maxMargin, _minMargin));
				drawingContext.DrawLine(pen, new Point(_maxMargin, _maxMargin), new Point(_minMargin, _minMargin));
			}
		}

		/// <summary>
		/// Uses the same red as the gradient's 0 stop, one unit thick. The pen is frozen so a
		/// single instance serves every element.
		/// </summary>
		private static Pen _crossOutLinePen =
			new Pen(new SolidColorBrush(Color.FromRgb(205, 4, 4)).GetAsFrozen() as SolidColorBrush, _minMargin).GetAsFrozen() as Pen;
	}
}
