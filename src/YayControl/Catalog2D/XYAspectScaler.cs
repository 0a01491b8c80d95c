using System;
using System.Windows;
using System.Windows.Media;


namespace Talrotro.YayControl.Catalog2D
{  
  /// <summary>
  /// Keeps both scales of _aspectScale equal, so the content keeps its aspect ratio while it
  /// follows _inScale.
  /// </summary>
  internal class XYAspectScaler : ILinkedTransform
  {
    /// <summary>
    /// This is the transform to scale to the in size.  This is what we are
    /// tracking.
    /// </summary>
    private ScaleTransform _inScale;
    /// <summary>
    /// This transform follows _inScale, using the smaller of its ScaleX and
    /// ScaleY for both of its own scales.
    /// </summary>
    private ScaleTransform _aspectScale;
    
    private double _boost;
    private double _bump;

    /// <summary>
    /// When _inScale changes, both scales of _aspectScale are set to the
    /// lesser scale of _inScale, plus _bump, plus _boost times the amount
    /// by which the lesser scale exceeds one.
    /// 
    /// _boost controls the amount of extra magnification at any scale.
    /// 
    /// _bump is a constant increment, so there is always a little more
    /// magnification whatever the view size is.
    /// </summary>
    /// <param name="inScale"></param>
    /// <param name="aspectScale"></param>
    /// <param name="scaleBoost"></param>
    /// <param name="scaleBump"></param>
		public XYAspectScaler(ScaleTransform inScale, ScaleTransform aspectScale,
            double scaleBoost, double scaleBump)
		{
  		_inScale = inScale;
			_aspectScale = aspectScale;
            _boost = scaleBoost;
            _bump = scaleBump;
			_inScale.Changed += new EventHandler(inScale_Changed);
			// This start value is what the formula gives when the lesser scale is exactly one, so
			// the first change does not jump.
			_aspectScale.ScaleX = 1.0 + _bump;
			_aspectScale.ScaleY = 1.0 + _bump;
		}

    /// <summary>
    /// using this makes an xyscaler do its event at least once, so the caller
    /// gets a sense the xyscaler object is working.
    /// </summary>
    public void Kick()
    {
      // The handler reads neither argument, so null is passed for both.
      inScale_Changed(null, null);
    }

    /// <summary>
    /// Event callback when _inScale changes size.  This tracks the size of
    /// the _aspectScale to latch onto the smaller of ScaleX and ScaleY,
    /// and just to scale by this times a constant.  The constant _boost
    /// adjust by how much, and _bump is to make sure there is always
    /// a little more magnification.
    /// </summary>
    private void inScale_Changed(object sender, EventArgs e)
    {
      double min =  Math.Min(_inScale.ScaleX, _inScale.ScaleY);
      // For example, min 2 with bump 0.1 and boost 0.5 gives 2 + 0.1 + 0.5 = 2.6. Min 0.8 with the
      // same values gives 0.8, because boost then takes away as much as bump adds.
      _aspectScale.ScaleX = min + _bump + _boost * (min - 1.0);
			_aspectScale.ScaleY = min + _bump + _boost * (min - 1.0); 
    }
  }
}
