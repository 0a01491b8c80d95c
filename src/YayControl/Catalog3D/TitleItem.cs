/*
 * Plain holder grouping a title's geometry, its scale, the element it shows and a readiness flag.
 */
using System.Windows;
using System.Windows.Media.Media3D;

namespace Talrotro.YayControl.Catalog3D
{
    class TitleItem
    {
        public Model3D Geometry { get; set; }
        public ScaleTransform3D Scale { get; set; }
        public FrameworkElement Content { get; set; }
        public bool IsReady { get; set; }
    }
}
