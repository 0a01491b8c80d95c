/*
 * Declares the contract for a 2D catalog item controller, which receives items one at a time,
 * tracks a selected index and a scroll index, and takes mouse, wheel and keyboard input.
 */
using System.Windows;
using System.Windows.Input;

namespace Talrotro.YayControl.Catalog2D
{
    internal interface ICatalogItemController
    {
        void InitializeItem(CatalogItem item);
        void SetSelectedIndex(int index);
        /// <summary>
        /// Width and height go in, and horizontal and vertical scale factors come back through the
        /// out parameters.
        /// </summary>
        void UpdateViewportSize(double width, double height, out double scaleX, out double scaleY);

        void HandleMouseMove(CatalogItem overItem, Point pt);
        void HandleMouseClick(CatalogItem overItem, Point pt);
        bool HandleMouseDoubleClick(CatalogItem overItem, Point pt);
        void HandleMouseStartDrag(Vector delta);
        void HandleMouseUpdateDrag(Vector delta);
        void HandleMouseStopDrag();
        void HandleMouseWheel(int delta);
        int HandleKeyDown(Key k);
        void Kick();

        void SetScrollIndex(int scrollIndex);
        int GetScrollIndex();
        int GetLastScrollableIndex();
        bool ShowTitles { set; get; }
    }

}
