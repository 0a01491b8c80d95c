/*
 * Holds the 2D transforms and the visual tree for one catalog entry, and animates those transforms
 * back to their identity values. The constructor builds an ItemVisual root with four child
 * DrawingVisuals, and ResetTransforms gives each child a fresh TransformGroup; the group
 * properties stay null until it runs. The Reset* methods each animate one transform property to
 * its neutral value over one second. Dispose sets IsDisposed and empties the child visuals.
 * TitleItem is a plain holder for a title's visual, scale, content and ready flag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Talrotro.YayControl.Catalog2D
{
	internal class CatalogItem : ACatalogItem
	{
		/// <summary>
		/// Starts at angle 0, rotating about the point (0, 1).
		/// </summary>
		internal RotateTransform Rotation {
			get;
			private set;
		}
		internal ScaleTransform Scale {
			get;
			private set;
		}
		/// <summary>
		/// Starts as an identity scale like Scale, but no Reset* method animates it back.
		/// </summary>
		internal ScaleTransform Squish {
			get;
			private set;
		}
        internal TranslateTransform Translation {
            get;
            private set;
        }
        internal SkewTransform Skew {
			get;
			private set;
		}
		internal DrawingVisual ItemVisual {
			get;
			private set;
		}
		internal DrawingVisual Zoom {
			get;
			private set;
		}
		internal DrawingVisual CloseButton {
			get;
			private set;
		}
		internal DrawingVisual TitleVisual {
			get;
			private set;
		}
		internal DrawingVisual Image {
			get;
			private set;
		}

		/// <summary>
		/// Unlike the visuals above, this and the properties below can be replaced from outside the
		/// class.
		/// </summary>
		internal Visual MainGeometry {
			get;
			set;
		}
		internal Visual BackGeometry {
			get; set;
		}
		internal TitleItem TitleItem {
			get;
			set;
		}
		internal double ImageWidth {
			get;
			set;
		}
		internal double ImageHeight {
			get;
			set;
		}
		#region Temporary storage of state

		/// <summary>
		/// Null until ResetTransforms runs, and the child visuals carry no transform until then
		/// either.
		/// </summary>
		internal TransformGroup ZoomGroup { get; private set; }
		internal TransformGroup CloseButtonGroup { get; private set; }
		internal TransformGroup TitleVisualGroup { get; private set; }
		internal TransformGroup ImageGroup { get; private set; }

		#endregion

		public CatalogItem(int id)
        {
            Id = id;
            Rotation = new RotateTransform(0, 1, 0);
            Scale = new ScaleTransform(1, 1);
            Squish = new ScaleTransform(1, 1);
            Skew = new SkewTransform();
            Translation = new TranslateTransform(0, 0);
            ItemVisual = new DrawingVisual();
            Zoom = new DrawingVisual();
			CloseButton = new DrawingVisual();
			TitleVisual = new DrawingVisual();
			Image = new DrawingVisual();
			// Children draw in the order they are added, so Zoom is at the bottom and CloseButton
			// is drawn on top of the rest.
			ItemVisual.Children.Add(Zoom);
			ItemVisual.Children.Add(Image);
			ItemVisual.Children.Add(TitleVisual);
			ItemVisual.Children.Add(CloseButton);
			LinkedTransforms = new List<ILinkedTransform>();
        }

		/// <summary>
		/// Call this before using the *Group properties; the groups it replaces are detached from
		/// the visuals.
		/// </summary>
		internal void ResetTransforms()
		{
			// Re-allocate all transform groups since they may have been frozen
			//   when they entered the render tree
			ZoomGroup = new TransformGroup();
			CloseButtonGroup = new TransformGroup();
			TitleVisualGroup = new TransformGroup();
			ImageGroup = new TransformGroup();

			Zoom.Transform = ZoomGroup;
			CloseButton.Transform = CloseButtonGroup;
			TitleVisual.Transform = TitleVisualGroup;
			Image.Transform = ImageGroup;
		}

        internal void ResetTranslationX()
        {
			// With only a To value, the animation starts from the property's current value and
			// slows down over the final half second. After it ends it holds 0 without changing the
			// base value. Freezing it first lets it be handed to BeginAnimation unchanged.
			DoubleAnimation doubleAnim = new DoubleAnimation(0, TimeSpan.FromMilliseconds(1000));
			doubleAnim.DecelerationRatio = 0.5;
			doubleAnim.Freeze();
			Translation.BeginAnimation(TranslateTransform.XProperty, doubleAnim);
		}
		internal void ResetTranslationY()
		{
			DoubleAnimation doubleAnim = new DoubleAnimation(0, TimeSpan.FromMilliseconds(1000));
			doubleAnim.DecelerationRatio = 0.5;
			doubleAnim.Freeze();
			Translation.BeginAnimation(TranslateTransform.YProperty, doubleAnim);
		}
		internal void ResetScaleX()
		{
			// Target 1 is the unscaled size; any running ScaleX animation is replaced.
			DoubleAnimation doubleAnim = new DoubleAnimation(1, TimeSpan.FromMilliseconds(1000));
			doubleAnim.DecelerationRatio = 0.5;
			doubleAnim.Freeze();
			Scale.BeginAnimation(ScaleTransform.ScaleXProperty, doubleAnim);
		}
		internal void ResetScaleY()
		{
			DoubleAnimation doubleAnim = new DoubleAnimation(1, TimeSpan.FromMilliseconds(1000));
			doubleAnim.DecelerationRatio = 0.5;
			doubleAnim.Freeze();
			Scale.BeginAnimation(ScaleTransform.ScaleYProperty, doubleAnim);
		}
		internal void ResetRotateY()
		{
			DoubleAnimation doubleAnim = new DoubleAnimation(0, TimeSpan.FromMilliseconds(1000));
			doubleAnim.DecelerationRatio = 0.5;
			doubleAnim.Freeze();
			Rotation.BeginAnimation(RotateTransform.AngleProperty, doubleAnim);
		}

		/// <summary>
		/// Empties only the four child visuals; they themselves stay attached to ItemVisual.
		/// </summary>
		public override void Dispose()
		{
			IsDisposed = true;
			Zoom.Children.Clear();
			CloseButton.Children.Clear();
			TitleVisual.Children.Clear();
			Image.Children.Clear();
		}

	}

    internal class TitleItem
    {
        public Visual Geometry
        {
            get;
            set;
        }
        public ScaleTransform Scale
        {
            get;
            set;
        }
        public FrameworkElement Content
        {
            get;
            set;
        }
        public bool IsReady
        {
            get;
            set;
        }
    }
}
