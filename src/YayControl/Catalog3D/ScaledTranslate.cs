/*
 * The 3D form of the linked scale-and-translate. Each Changed event of the input scale, or a Kick,
 * recomputes the output scale and the translation offsets so the center point ends where the input
 * scale alone would put it. X and Y output scales share one value taken from the smaller input
 * axis, while Z follows the input's Z on its own. Unlike the 2D form, the Y offset is not negated.
 */
using System;
using System.Windows.Media.Media3D;

namespace Talrotro.YayControl.Catalog3D
{
    // transform outscale based on inscale and adjust translation to segue to inscale
    public class ScaledTranslate : ILinkedTransform
    {
        private ScaleTransform3D _inScale;
        private ScaleTransform3D _outScale;
        private TranslateTransform3D _translate;
        private Point3D _center;
        private double _inScaleBoost;

        public ScaledTranslate(ScaleTransform3D inScale, double scaleBoost, Point3D center, ScaleTransform3D outScale, TranslateTransform3D translate)
        {
            _inScale = inScale;
            _inScaleBoost = scaleBoost;
            _outScale = outScale;
            _translate = translate;
            _center = center;

            _inScale.Changed += new EventHandler(scale_Changed);

        }

        #region ILinkedTransform Members

        public void Kick()
        {
            scale_Changed(null, null);
        }

        #endregion

        private void scale_Changed(object sender, EventArgs e)
        {
            if (_outScale != null)
            {
                double min = Math.Min(_inScale.ScaleX, _inScale.ScaleY);

                // Output = boost * (min - 1) + 1, so boost 0 holds the output at 1 and boost 1
                // copies min; boost 0.5 with min 1.4 gives 1.2.
                _outScale.ScaleX = _inScaleBoost * (min - 1) + 1;
                _outScale.ScaleY = _inScaleBoost * (min - 1) + 1;
                _outScale.ScaleZ = _inScaleBoost * (_inScale.ScaleZ - 1) + 1;

                // Each offset is the gap between where the input and output scales put the center:
                // center X 10, input 1.4 and output 1.2 give 14 - 12 = 2.
                double diffX = _inScale.ScaleX * _center.X - _outScale.ScaleX * _center.X;
                double diffY = _inScale.ScaleY * _center.Y - _outScale.ScaleY * _center.Y;
                double diffZ = _inScale.ScaleZ * _center.Z - _outScale.ScaleZ * _center.Z;

                _translate.OffsetX = diffX;
                _translate.OffsetY = diffY;
                _translate.OffsetZ = diffZ;
            }
            else
            {
                // With no output scale, each offset is the shift of the center under the input
                // scale alone, for example 1.2 * 10 - 10 = 2.
                double tX = _inScale.ScaleX * _center.X - _center.X;
                double tY = _inScale.ScaleY * _center.Y - _center.Y;
                double tZ = _inScale.ScaleZ * _center.Z - _center.Z;
                _translate.OffsetX = tX;
                _translate.OffsetY = tY;
                _translate.OffsetZ = tZ;
            }
        }
    }
}
