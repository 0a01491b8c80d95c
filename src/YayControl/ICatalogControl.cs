/*
 * Defines the public contract of a catalog control, which holds items keyed by integer id together
 * with their images, exposes the selection and scroll position, and switches between tile and
 * carousel layouts. Internal interfaces sit beside it. One is a delegate that item controllers
 * call to select items, raise the change event, and request or release titles. Another is an
 * internal controller that extends the public contract with raw mouse, keyboard and resize input,
 * plus index-based access to items.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Threading;

namespace Talrotro.YayControl
{
    public interface ICatalogControl
    {
        ACatalogItem SelectedItem { get; set; }
        bool ShowTitles { get; set; }
        Dispatcher Dispatcher { get;  }

        int LastScrollableIndex { get; }
        int ScrollIndex { get; set; }

        event EventHandler SelectedItemChanged;
        event EventHandler SelectedItemExecuted;

        void SetLoadingImage(System.Windows.Media.ImageSource imgBack, System.Windows.Media.ImageSource imgIcon);
        void SetNotAvailImage(System.Windows.Media.ImageSource img);
        void AppendItem(ACatalogItem item, System.Windows.Media.ImageSource img);
        void RemoveAllItems();
        void RemoveItem(int id);
        void ReplaceItem(int id, ACatalogItem newItem, System.Windows.Media.ImageSource img);
        ACatalogItem FindItem(int id);
        ACatalogItem MakeItem(int id);
        void SelectItemNoEvent(ACatalogItem item);
        void SelectFirstItemNoEvent();
        bool HasItem(int id);

        void SetTileMode();
        void SetCarouselMode();

        /// <summary>
        /// The permutation is given as a list of item ids, not as indexes.
        /// </summary>
        void PermuteItems(List<int> id_perm);

        void SetItemImage(int id, ImageSource img);
    }

    internal interface ICatalogItemControllerDelegate
    {
        void SelectItem(ACatalogItem item);
        void FireSelectedItemChangedIfNecessary();

        /// <summary>
        /// Title creation reports completion through the onReady callback instead of a return
        /// value; ReleaseTitle is its counterpart for the same item.
        /// </summary>
        void MakeTitle(ACatalogItem item, Action onReady);
        void ReleaseTitle(ACatalogItem item);
    }

    internal interface ILinkedTransform
    {
        void Kick();
    }

    public delegate void PropertyChangedHandler(string property);

    internal enum ViewMode
    {
        CAROUSEL,
        TILED
    };

    internal interface IInternalController : ICatalogControl
    {
        event PropertyChangedHandler PropertyChanged;
        ViewMode ViewMode { get; }

        void OnKeyDown(System.Windows.Input.Key key);
        void OnMouseWheel(int delta);
        /// <summary>
        /// The click count arrives together with the point and the view element.
        /// </summary>
        void OnMouseLeftButtonDown(int count, System.Windows.Point pt, System.Windows.UIElement view);
        void OnMouseLeftButtonUp();
        void OnMouseLeave();
        void OnMouseMove(bool leftPressed, System.Windows.Point pt, System.Windows.UIElement view);
        void OnViewSizeChanged(double newWidth, double newHeight);

        void SetSelectedIndex(int index);
        ACatalogItem GetItemAt(int index);
        int GetCount();
        int IndexOf(ACatalogItem item);
    }
}
