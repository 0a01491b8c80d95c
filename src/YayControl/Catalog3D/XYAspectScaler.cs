/*
 * Drives an aspect scale from an input scale. X and Y both follow the smaller of the input's X and
 * Y, and Z follows the input's Z. Each axis is raised by a fixed bump plus a boost times how far
 * the input is from 1. Kick reapplies this on demand.
 */
using System;
using System.Windows.Media.Media3D;

namespace Talrotro.YayControl.Catalog3D
{
    class XYAspectScaler : ILinkedTransform
    {
        private ScaleTransform3D _inScale;
        private ScaleTransform3D _aspectScale;
        private double _boost;
        private double _bump;

        public XYAspectScaler(ScaleTransform3D inScale, ScaleTransform3D aspectScale, double scaleBoost, double scaleBump)
        {
            _inScale = inScale;
            _aspectScale = aspectScale;
            _boost = scaleBoost;
            _bump = scaleBump;

            _inScale.Changed += new EventHandler(inScale_Changed);

            // Until the first change, every axis starts at 1 + bump, which is what the formula
            // gives for an input scale of 1.
            _aspectScale.ScaleX = 1 + _bump;
            _aspectScale.ScaleY = 1 + _bump;
            _aspectScale.ScaleZ = 1 + _bump;
        }

        #region ILinkedTransform Members

        public void Kick()
        {
            inScale_Changed(null, null);
        }

        #endregion

        private void inScale_Changed(object sender, EventArgs e)
        {
            double min = Math.Min(_inScale.ScaleX, _inScale.ScaleY);

            // Example: min 1.2, bump 0.1 and boost 0.5 give 1.2 + 0.1 + 0.5 * 0.2 = 1.4.
            _aspectScale.ScaleX = min + _bump + _boost * (min - 1);
            _aspectScale.ScaleY = min + _bump + _boost * (min - 1);
            _aspectScale.ScaleZ = _inScale.ScaleZ + _bump + _boost * (_inScale.ScaleZ - 1);
        }
    }
}
