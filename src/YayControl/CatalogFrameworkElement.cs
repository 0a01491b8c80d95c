/*
 * Builds a fixed-size black backdrop from one drawn rectangle and hosts it, plus any other visuals
 * added to Children, as this element's visual children. WPF reads them through VisualChildrenCount
 * and GetVisualChild.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Talrotro.YayControl
{
  internal class CatalogFrameworkElement : FrameworkElement
  {
    public VisualCollection Children { get; private set; }
    public double YayWidth { get { return 630.0; } }
    public double YayHeight { get { return 336.0; } }
      
    public CatalogFrameworkElement()
    {
      Children = new VisualCollection(this);
      DrawingVisual bgVisual = new DrawingVisual();
      DrawingContext bgVisualContext = bgVisual.RenderOpen ();
      // Bleeds 5 units past every edge: with 630 by 336 the rectangle spans -5,-5 to 635,341.
      bgVisualContext.DrawRectangle(Brushes.Black, null, new Rect(
          -5.0,
          -5.0,
          YayWidth + 10.0,
          YayHeight + 10.0));
      bgVisualContext.Close();
      Children.Add(bgVisual);
      this.Visibility = Visibility.Visible;
    }

    protected override int VisualChildrenCount
    {
      get { return Children.Count;}
    }
    protected override Visual GetVisualChild(int index)
    {
      // Bounds come from VisualChildrenCount, so both stay consistent with Children.
      if (index < 0 || index >= VisualChildrenCount)
      {
        throw new ArgumentOutOfRangeException();
      }
      return Children[index];
    }

  }
}
