/*
 * Keeps an output scale and a translation in step with an input scale. Whenever the input scale
 * raises Changed, or Kick is called, the output scale becomes the input's smaller axis scaled by a
 * boost around 1. The translation is set to the difference between where the input and output
 * scales put the center point. With no output scale, the translation is just the shift the input
 * scale gives the center.
 */
using System;
using System.Windows.Media;
using System.Windows;

namespace Talrotro.YayControl.Catalog2D
{
    // transform outscale based on inscale and adjust translation to segue to inscale
    public class ScaledTranslate : ILinkedTransform
    {
        private ScaleTransform _inScale;
        private ScaleTransform _outScale;
        private TranslateTransform _translate;
        private Point _center;
        private double _inScaleBoost;

        public ScaledTranslate(ScaleTransform inScale, double scaleBoost, Point center, ScaleTransform outScale, TranslateTransform translate)
        {
            _inScale = inScale;
            _inScaleBoost = scaleBoost;
            _outScale = outScale;
            _translate = translate;
            _center = center;

            // Subscribing here makes each Changed event of the input scale rerun the computation.
            _inScale.Changed += new EventHandler(scale_Changed);

        }

        #region ILinkedTransform Members

        public void Kick()
        {
            // Kick runs the same computation with no event, applying the current input scale on
            // demand.
            scale_Changed(null, null);
        }

        #endregion

        private void scale_Changed(object sender, EventArgs e)
        {
            // this is how much bigger the item is getting
            if (_outScale != null)
            {
                // Using min keeps the output uniform: with boost 0.5 and an input of 1.4 by 1.2,
                // min is 1.2 and the output is 0.5 * 0.2 + 1 = 1.1.
                double min = Math.Min(_inScale.ScaleX, _inScale.ScaleY);

                _outScale.ScaleX = _inScaleBoost * (min - 1) + 1;
                _outScale.ScaleY = _inScaleBoost * (min - 1) + 1;

                // assume that we start with both outscales = 1;
                double diffX = _inScale.ScaleX * _center.X - _outScale.ScaleX * _center.X;
                double diffY = _inScale.ScaleY * _center.Y - _outScale.ScaleY * _center.Y;
                // Example: center X 10 with input 1.4 and output 1.1 gives a translate X of 14 -
                // 11 = 3; the Y result is stored negated.
                _translate.X = diffX;
                _translate.Y = -diffY;
            }
            else
            {
                // Scale 1.2 with center X 10 gives an offset of 12 - 10 = 2.
                double tX = _inScale.ScaleX * _center.X - _center.X;
                double tY = _inScale.ScaleY * _center.Y - _center.Y;
                _translate.X = tX;
                _translate.Y = -tY;
            }
        }
    }
}
