/*
 * Holds the 3D transforms and model groups for one catalog item. The constructor builds a root
 * group with the image, close-button, zoom and title groups as children in that order. It also
 * creates an identity rotation about the Y axis, a unit scale, a zero translation and an empty
 * linked-transform list. Each Reset method animates one component of the translation, scale or Y
 * rotation back to its neutral value over one second with deceleration, starting from whatever
 * value it currently shows.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;

namespace Talrotro.YayControl.Catalog3D
{
    public class CatalogItem : ACatalogItem
    {
        /// <summary>
        /// The rotation turns about the vertical (0, 1, 0) axis, starting at angle 0.
        /// </summary>
        internal AxisAngleRotation3D Rotation { get; private set; }
        internal ScaleTransform3D Scale { get; private set; }
        internal TranslateTransform3D Translation { get; private set; }
        internal Model3DGroup Model { get; private set; }
        internal Model3DGroup Zoom { get; private set; }
        internal Model3DGroup CloseButtonGroup { get; private set; }
        internal Model3DGroup TitleGroup { get; private set; }
        internal Model3DGroup ImageGroup { get; private set; }

        /// <summary>
        /// These geometry and title properties are not set by the constructor and start null.
        /// </summary>
        internal Model3D MainGeometry { get; set; }
        internal Model3D RefGeometry { get; set; }
        internal Model3D BackGeometry { get; set; }
        internal TitleItem TitleItem { get; set; }

        /// <summary>
        /// Image dimensions start at 0 until assigned.
        /// </summary>
        internal double ImageWidth { get; set; }
        internal double ImageHeight { get; set; }

        public CatalogItem(int id)
        {
            this.Id = id;
            this.Rotation = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
            this.Scale = new ScaleTransform3D(1, 1, 1);
            this.Translation = new TranslateTransform3D(0, 0, 0);
            this.Model = new Model3DGroup();
            this.Zoom = new Model3DGroup();
            this.CloseButtonGroup = new Model3DGroup();
            this.TitleGroup = new Model3DGroup();
            this.ImageGroup = new Model3DGroup();

            // Model receives only the four groups; the transforms created above are not attached
            // to it in this constructor.
            Model.Children.Add(ImageGroup);
            Model.Children.Add(CloseButtonGroup);
            Model.Children.Add(Zoom);
            Model.Children.Add(TitleGroup);

            // An empty list lets KickLinkedTransforms run before any transform is linked.
            this.LinkedTransforms = new List<ILinkedTransform>();
        }

        internal void ResetTranslationX()
        {
            // With only a target value, the animation starts from the current animated value; a
            // deceleration ratio of 0.5 slows the second half of the second to a stop.
            DoubleAnimation da = new DoubleAnimation(0, TimeSpan.FromMilliseconds(1000));
            da.DecelerationRatio = 0.5;
            da.Freeze();
            this.Translation.BeginAnimation(TranslateTransform3D.OffsetXProperty, da);
        }
        internal void ResetTranslationY()
        {
            DoubleAnimation da = new DoubleAnimation(0, TimeSpan.FromMilliseconds(1000));
            da.DecelerationRatio = 0.5;
            da.Freeze();
            this.Translation.BeginAnimation(TranslateTransform3D.OffsetYProperty, da);
        }
        internal void ResetTranslationZ()
        {
            DoubleAnimation da = new DoubleAnimation(0, TimeSpan.FromMilliseconds(1000));
            da.DecelerationRatio = 0.5;
            da.Freeze();
            this.Translation.BeginAnimation(TranslateTransform3D.OffsetZProperty, da);
        }
        internal void ResetScaleX()
        {
            // Scale resets go to 1, the identity scale.
            DoubleAnimation da = new DoubleAnimation(1, TimeSpan.FromMilliseconds(1000));
            da.DecelerationRatio = 0.5;
            da.Freeze();
            this.Scale.BeginAnimation(ScaleTransform3D.ScaleXProperty, da);
        }
        internal void ResetScaleY()
        {
            DoubleAnimation da = new DoubleAnimation(1, TimeSpan.FromMilliseconds(1000));
            da.DecelerationRatio = 0.5;
            da.Freeze();
            this.Scale.BeginAnimation(ScaleTransform3D.ScaleYProperty, da);
        }
        internal void ResetScaleZ()
        {
            DoubleAnimation da = new DoubleAnimation(1, TimeSpan.FromMilliseconds(1000));
            da.DecelerationRatio = 0.5;
            da.Freeze();
            this.Scale.BeginAnimation(ScaleTransform3D.ScaleZProperty, da);
        }
        internal void ResetRotateY()
        {
            // The rotation reset returns the angle to 0 degrees.
            DoubleAnimation da = new DoubleAnimation(0, TimeSpan.FromMilliseconds(1000));
            da.DecelerationRatio = 0.5;
            da.Freeze();
            this.Rotation.BeginAnimation(AxisAngleRotation3D.AngleProperty, da);
        }
    }
}
