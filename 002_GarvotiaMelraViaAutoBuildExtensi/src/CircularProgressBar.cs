/*
 * Draws a circular progress indicator as a ring of pulsing "star" shapes plus a set of template
 * segments that light up in proportion to Value. The template supplies two panels: the children of
 * PART_ProgressHolder become the segments, and PART_OuterBorder is refilled with generated stars
 * whenever the template is applied or IsIndeterminate flips. Each star gets its own repeating
 * storyboard, started at a phase offset so the ring appears to rotate, and all storyboards are
 * kept in one list so they can be paused while the control is hidden and resumed when it shows
 * again. Property watchers are attached on Loaded and detached on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Linq;
using Microsoft.VisualStudio.Threading;
using System.ComponentModel;

namespace Garvotia.MelraVia.AutoBuildExtension
{
	/// <summary>
	/// A circular progress bar control.  Supports a spinning indeterminate mode, and a mapping of "Value" to segments being lit up.
	/// </summary>
	[TemplatePart(Name = "PART_ProgressHolder", Type = typeof(Panel))]
	[TemplatePart(Name = "PART_OuterBorder", Type = typeof(Panel))]
	public class CircularProgressBar : System.Windows.Controls.ProgressBar
	{
		private List<UIElement> m_steps;
		private readonly DoubleAnimation m_lightUpAnimation;
		private readonly List<Tuple<Storyboard, FrameworkElement>> m_starAnimations = new List<Tuple<Storyboard, FrameworkElement>>();
		/// <summary>
		/// True while the IsIndeterminate and IsVisible watchers are attached; Loaded and Unloaded
		/// can each fire more than once, so this keeps the handlers from being added twice or
		/// removed when absent.
		/// </summary>
		private bool m_hooked;

		/// <summary> Static constructor to set the default style key. </summary>
		static CircularProgressBar()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(CircularProgressBar), new FrameworkPropertyMetadata(typeof(CircularProgressBar)));
		}

		public CircularProgressBar()
		{
			// Shared fade-in from transparent to opaque over half a second; it is frozen so the
			// one instance can be started on every segment.
			m_lightUpAnimation = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromSeconds(0.5)));
			m_lightUpAnimation.Freeze();

			Loaded += OnLoaded;
			Unloaded += OnUnloaded;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			if (m_hooked)
				return;
			m_hooked = true;

			// DependencyPropertyDescriptor.AddValueChanged keeps a reference to this control,
			// which is why the matching removal in OnUnloaded matters for letting it be collected.
			var p1 = DependencyPropertyDescriptor.FromProperty(IsIndeterminateProperty, typeof(ProgressBar));
			p1.AddValueChanged(this, OnIsIndeterminateChanged);

			var p2 = DependencyPropertyDescriptor.FromProperty(IsVisibleProperty, typeof(UIElement));
			p2.AddValueChanged(this, OnVisibilityChanged);
		}

		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			if (!m_hooked)
				return;
			m_hooked = false;

			var p1 = DependencyPropertyDescriptor.FromProperty(IsIndeterminateProperty, typeof(ProgressBar));
			p1.RemoveValueChanged(this, OnIsIndeterminateChanged);

			var p2 = DependencyPropertyDescriptor.FromProperty(IsVisibleProperty, typeof(UIElement));
			p2.RemoveValueChanged(this, OnVisibilityChanged);
		}

		/// <summary>
		/// Star count depends on the mode: 14 when indeterminate, 24 otherwise. BeginSpinning also
		/// reads it to compute phase groups, so it must not change between InitializeStars and the
		/// spinning setup.
		/// </summary>
		private int NumStars
		{
			get
			{
				if (IsIndeterminate)
					return 14;
				return 24;
			}
		}

		/// <summary>
		/// Rebuilds the star ring so the new mode's star count and style take effect; before a
		/// template exists there is nothing to rebuild.
		/// </summary>
		private void OnIsIndeterminateChanged(object sender, EventArgs e)
		{
			if (Template == null)
				return;

			var outer = Template.FindName("PART_OuterBorder", this) as Panel;
			if (outer != null)
			{
				InitializeStars(outer);
			}
		}
		private void OnVisibilityChanged(object sender, EventArgs e)
		{
			if(IsVisible)
			{
				ResumeSpinning();
			}
			else
			{
				PauseSpinning();
			}
		}

		/// <summary>
		/// Segments are refreshed only in determinate mode.
		/// </summary>
		protected override void OnValueChanged(double oldValue, double newValue)
		{
			if(!IsIndeterminate)
			{
				UpdateProgress();
				base.OnValueChanged(oldValue, newValue);
			}
		}

		private void UpdateProgress()
		{
			if(m_steps != null)
			{
				// Fraction of the range covered, e.g. Value 50 with Minimum 0 and Maximum 100
				// gives 0.5.
				var percent = (Value - Minimum) / (Maximum - Minimum);

				// With 24 segments, 0.5 lights 12; 0.03 gives floor(0.72) = 0, which the next
				// check raises to 1 so any progress above the minimum shows at least one segment.
				var lights = (int)Math.Floor(m_steps.Count * percent);
				if (percent > 0 && lights == 0)
					lights = 1;

				// Segments light in their template order, so the order of children in
				// PART_ProgressHolder defines the direction of fill.
				for (int i = 0; i < m_steps.Count; ++i)
				{
					if(i < lights)
					{
						TurnOn(m_steps[i]);
					}
					else
					{
						TurnOff(m_steps[i]);
					}
				}
			}
		}

		private void TurnOff(UIElement element)
		{
			element.Visibility = Visibility.Collapsed;
		}
		/// <summary>
		/// The fade-in plays only when a segment changes from hidden to shown, so segments already
		/// lit do not flash again on each Value update.
		/// </summary>
		private void TurnOn(UIElement element)
		{
			if (element.Visibility != Visibility.Visible)
			{
				element.Visibility = Visibility.Visible;
				element.BeginAnimation(OpacityProperty, m_lightUpAnimation);
			}
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// Collect all the progress bar segments into a list
			var bar = Template.FindName("PART_ProgressHolder", this) as Panel;
			if (bar != null)
			{
				// Snapshot of the holder's children at template time; segments added to the panel
				// later are not tracked.
				m_steps = bar.Children.OfType<UIElement>().ToList();
			}

			// Setup the star icon layout
			var outer = Template.FindName("PART_OuterBorder", this) as Panel;
			if(outer != null)
			{
				InitializeStars(outer);
			}

			// Applies the current Value right away, because OnValueChanged may have run before the
			// segments were known.
			if (!IsIndeterminate)
				UpdateProgress();
		}

		#region Star icon initialization

		/// <summary>
		/// Rebuilds the whole ring: it clears the panel and the storyboard list, then adds NumStars
		/// canvases, each rotated i * 360 / NumStars degrees (15 degrees apart for 24 stars) and
		/// holding one path. Clearing the list first means Pause/ResumeSpinning only reach the
		/// current stars.
		/// </summary>
		private void InitializeStars(Panel parent)
		{
			var outerStyle = TryFindResource("StarContainerStyle") as Style;
			var style = TryFindResource("StarStyle") as Style;
			if (IsIndeterminate)
				style = TryFindResource("AltStarStyle") as Style;

			parent.Children.Clear();
			m_starAnimations.Clear();

			for (int i = 0; i < NumStars; ++i)
			{
				var item = new Canvas
				{
					Style = outerStyle,
					RenderTransformOrigin = new Point(0.5, 0.5),
					RenderTransform = new RotateTransform(i * (360d / NumStars))
				};

				var xform = new TransformGroup();
				// The scale transform must stay at index 1 of this group, because BeginSpinning
				// targets RenderTransform.Children[1].ScaleX and ScaleY by path.
				xform.Children.Add(new RotateTransform(-45));
				xform.Children.Add(new ScaleTransform(1, 1));

				var path = new System.Windows.Shapes.Path
				{
					Style = style,
					RenderTransform = xform
				};
				item.Children.Add(path);

				parent.Children.Add(item);

				BeginSpinning(path, i);
			}
		}

		#endregion

		#region Storyboard helpers

		/// <summary>
		/// Starts a forever-repeating one-second pulse of opacity and scale on one star and records
		/// it in m_starAnimations. The storyboard is begun as controllable (second argument true),
		/// which Pause, Seek and Resume on that star require.
		/// </summary>
		private void BeginSpinning(FrameworkElement star, int i)
		{
			var duration = TimeSpan.FromSeconds(1.0);

			// Create a storyboard for this element
			Storyboard sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

			// Create the X and Y animations
			var anOpacity = CreateAnimation(0.1, 1, duration);
			var anScaleX = CreateAnimation(0.6, 1.2, duration);
			var anScaleY = CreateAnimation(0.6, 1.2, duration);

			// Set target animation properties
			Storyboard.SetTarget(anOpacity, star);
			Storyboard.SetTargetProperty(anOpacity, new PropertyPath(UIElement.OpacityProperty));
			Storyboard.SetTarget(anScaleX, star);
			Storyboard.SetTarget(anScaleY, star);
			Storyboard.SetTargetProperty(anScaleX, new PropertyPath("RenderTransform.Children[1].ScaleX"));
			Storyboard.SetTargetProperty(anScaleY, new PropertyPath("RenderTransform.Children[1].ScaleY"));

			// Add the animations to the storyboard
			sb.Children.Add(anOpacity);
			sb.Children.Add(anScaleX);
			sb.Children.Add(anScaleY);

			sb.Freeze();

			// Begin the storyboard
			sb.Begin(star, true);

			sb.Pause(star);

			// Storyboard doesn't allow us to seek individual storyboards, so we have to spread out the offsets manually is all.
			var groups = this.NumStars / 2;
			var percent = ((i % groups) * (1.0 / groups));
			var span = TimeSpan.FromSeconds(duration.TotalSeconds * percent);

			sb.Seek(star, span, TimeSeekOrigin.BeginTime);
			sb.Resume(star);

			m_starAnimations.Add(Tuple.Create(sb, star));
		}

		/// <summary>
		/// Utility method to create an animation that scales from a minimum size to a maximum size then
		/// back to the minimum.
		/// </summary>
		/// <param name="min"></param>
		/// <param name="max"></param>
		/// <param name="duration"></param>
		/// <returns></returns>
		private DoubleAnimationUsingKeyFrames CreateAnimation(double min, double max, Duration duration)
		{
			var easing = new QuadraticEase();
			easing.EasingMode = EasingMode.EaseIn;

			var animation = new DoubleAnimationUsingKeyFrames()
			{
				// Define how long the animation should last
				Duration = duration,
				// Set the key frames to allow the scale go min -> max -> min
				KeyFrames =
				{
					new LinearDoubleKeyFrame(min, KeyTime.FromPercent(0)),
					new DiscreteDoubleKeyFrame(max, KeyTime.FromPercent(0.2)),
					new LinearDoubleKeyFrame(min, KeyTime.FromPercent(1))
				}
			};

			return animation;
		}
		#endregion

		/// <summary>
		/// Pauses every recorded star storyboard; called when the control becomes invisible and can
		/// be called from outside.
		/// </summary>
		public void PauseSpinning()
		{
			foreach(var pair in m_starAnimations)
			{
				pair.Item1.Pause(pair.Item2);
			}
		}
		public void ResumeSpinning()
		{
			foreach (var pair in m_starAnimations)
			{
				pair.Item1.Resume(pair.Item2);
			}
		}
	}

}
