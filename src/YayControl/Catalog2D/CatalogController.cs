using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Media.Imaging;

namespace Talrotro.YayControl.Catalog2D
{
    /// <summary>
    /// The main class of the Catalog2D visualization.  Clients use the methods and events
    /// defined in this class to build and use the model.
    /// </summary>
    ///
    class CatalogController :
        IInternalController,
        ICatalogControl,
        ICatalogItemControllerDelegate
    {
        #region selection stuff

        private CatalogItem _selectedItem;

        public ACatalogItem SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                // A value that is not a CatalogItem is stored as null.
                _selectedItem = value as CatalogItem;

                if (value != null)
                {
                    // Removing and re-adding the visual moves it to the end of the children list.
                    // The last child is drawn on top, so the selected tile is never hidden by its
                    // neighbours.
                    PART_Tiles.Children.Remove(_selectedItem.ItemVisual);
                    PART_Tiles.Children.Add(_selectedItem.ItemVisual);
                }
            }
        }

        public int SelectedIndex { get; set; }

        public ViewMode ViewMode
        {
            get
            {
                // Any controller that is not a carousel is reported as TILED.
                if (_itemController is CarouselItemController)
                {
                    return ViewMode.CAROUSEL;
                }
                else
                {
                    return ViewMode.TILED;
                }
            }
        }

        public event EventHandler SelectedItemChanged;

        public event EventHandler SelectedItemExecuted;

        public event PropertyChangedHandler PropertyChanged;

        #endregion

        private double _viewWidth;
        private double _viewHeight;

        private readonly DrawingVisual PART_Tiles;
        private readonly TranslateTransform PART_Trans;
        private readonly ScaleTransform PART_Scale;

        private readonly DataTemplate _titleTemplate;

        private ICatalogItemController _itemController;

        private readonly UIElement _canvas;

        private readonly ICatalogItemControllerDelegate _ctrlDelegate;

        private ScaleTransform _viewScaler;

        private Brush _transparentBrush;
        private Visual _highlightVisual;
        private Visual _blueBackVisual;
        private CloseButton _closeButton;
        private Visual _closeButtonVisual;

        private ImageSource _loadingImg;
        private ImageSource _loadingImgIcon;
        private Visual _loadingMainGeom;
        private ImageSource _notAvailImg;
        private Brush _notAvailMainBrush;

        private bool _isScrollInvalidated;

        private static Geometry s_mesh;
        private static Geometry s_titMesh;
        private static Geometry s_closeButtonMesh;
        private static Geometry s_highlightMesh;
        private static Geometry s_solidBackMesh;

        public Dispatcher Dispatcher { get; private set; }

        #region tree manipulation and querying

        // The dictionary gives O(1) look up for the ACatalogItem associated with an id.
        // The benefit diminishes as the number of elements decreases; when Catalog2D is
        // used in AppViewer, for instance, there are typically only a handful of items in
        // the list.
        private readonly Dictionary<int, CatalogItem> _itemMap =
            new Dictionary<int, CatalogItem>();

        // The list gives fast indexing for querying an item by index.  I believe 'IndexOf' is
        // of constant time for ListCollectionView as well, so we could get rid of this list
        // and just keep the dictionary.  This would eliminate the issue of keeping the list
        // and dictionary in sync.
        //
        private readonly List<CatalogItem> _items = new List<CatalogItem>();

        public CatalogController(
                        ICatalogItemControllerDelegate ctrlDelegate,
                        Dispatcher dispatcher,
                        Grid viewBack,
                        UIElement canvas,
                        CatalogFrameworkElement view,
                        DataTemplate titleTemplate,
                        Style closeButtonStyle,
                        bool showTitles)
        {
            SelectedIndex = -1;

            // start out in carousel mode as this is the default
            _itemController = new CarouselItemController(_items, this, dispatcher, showTitles);

            // Order matters here: the highlight visual fills with _transparentBrush, so that brush
            // must exist before CreateHighlightVisual runs.
            CreateTransparentBrush();
            CreateHighlightVisual();
            CreateBlueBackVisual();
            CreateCloseButtonVisual(closeButtonStyle);

            _ctrlDelegate = ctrlDelegate;
            Dispatcher = dispatcher;

            _viewWidth = view.YayWidth;
            _viewHeight = view.YayHeight;

            _canvas = canvas;

            PART_Tiles = new DrawingVisual();
            PART_Scale = new ScaleTransform();
            // The initial scale uses 1.75 and both axes take the width, so the unit mesh starts
            // out square. OnViewSizeChanged later replaces this with width / 3.2.
            PART_Scale.ScaleX = _viewWidth / 1.75;
            PART_Scale.ScaleY = _viewWidth / 1.75;

            PART_Trans = new TranslateTransform();
            PART_Trans.X = _viewWidth / 2;
            PART_Trans.Y = _viewHeight / 2;

            var csqGroup = new TransformGroup();
            csqGroup.Children.Add(PART_Scale);
            csqGroup.Children.Add(PART_Trans);

            // Transforms in a TransformGroup apply in child order. With _viewScaler inserted at
            // index 0 below, a point is scaled by _viewScaler, then by PART_Scale, then moved to
            // the view centre. For example, a width of 350 gives PART_Scale 200, so the unit mesh
            // spans 200 px around (175, height / 2).
            PART_Tiles.Transform = csqGroup;

            _viewScaler = new ScaleTransform();
            csqGroup.Children.Insert(0, _viewScaler);

            view.Children.Add(PART_Tiles);

            _titleTemplate = titleTemplate;
        }

        public void SetCarouselMode()
        {
            if (_itemController is IDisposable)
            {
                ((IDisposable)_itemController).Dispose();
            }
            // ShowTitles is read from the old controller while this argument is evaluated, after
            // its Dispose, so the title setting carries over to the new mode.
            _itemController =
                new CarouselItemController(_items, this, Dispatcher, ShowTitles);
            // This re-runs the scale animation for the new controller and hands it the current
            // selection.
            InitController();
            InvalidateScroll();
        }

        public void SetTileMode()
        {
            if (_itemController is IDisposable)
            {
                ((IDisposable)_itemController).Dispose();
            }
            _itemController =
                new TilesItemController(_items, this, _highlightVisual, _blueBackVisual,
                                        _closeButtonVisual, Dispatcher, ShowTitles);
            InitController();
            InvalidateScroll();
        }

        public bool ShowTitles
        {
            get { return _itemController.ShowTitles; }
            set { _itemController.ShowTitles = value; }
        }

        public ACatalogItem MakeItem(int id)
        {
            return new CatalogItem(id);
        }

        public ACatalogItem FindItem(int id)
        {
            CatalogItem result;
            if (!_itemMap.TryGetValue(id, out result))
            {
                return null;
            }
            return result;
        }

        public void RemoveItem(int id)
        {
            // This is a linear search by id. An id that is not present leaves everything
            // unchanged.
            int index = _items.FindIndex(iitem => iitem.Id == id);

            if (index < 0)
            {
                return;
            }

            CatalogItem item = _items[index];
            // The selected item, or one before it, is about to shift, so the controller's
            // selection is cleared before the list changes.
            if (index <= SelectedIndex)
            {
                _itemController.SetSelectedIndex(-1);
            }
            _items.RemoveAt(index);
            _itemMap.Remove(id);

            PART_Tiles.Children.Remove(item.ItemVisual);

            if (item.TitleItem != null)
            {
                ReleaseTitle(item);
            }

            item.Dispose();

            int newSelectedIndex = SelectedIndex;

            // The replacement selection is the item that slides into the same slot, or the new
            // last item when the removed one was last. For example, removing index 4 of 5 selects
            // index 3. Removing the only item gives -1, and then nothing is selected.
            if (index == SelectedIndex)
            {
                if (index >= _items.Count)
                {
                    newSelectedIndex = index - 1;
                }
                else
                {
                    newSelectedIndex = index;
                }

                SelectedItem = null;

                if (_items.Count != 0)
                {
                    SelectItem(_items[newSelectedIndex]);
                    if (SelectedItemChanged != null)
                    {
                        SelectedItemChanged(this, EventArgs.Empty);
                    }
                }
            }
            else if (index < SelectedIndex)
            {
                newSelectedIndex = SelectedIndex - 1;
            }

            SetSelectedIndex(newSelectedIndex);
        }

        public void RemoveAllItems()
        {
            // The selection is cleared before the visuals and items go, so nothing refers to a
            // removed item while they are disposed.
            SelectedIndex = -1;

            var children = PART_Tiles.Children;

            children.Clear();

            foreach (CatalogItem item in _items)
            {
                if (item.TitleItem != null)
                {
                    ReleaseTitle(item);
                }
                item.Dispose();
            }

            _items.Clear();
            _itemMap.Clear();

            _itemController.SetSelectedIndex(-1);
            // The delegate is told that nothing is selected.
            _ctrlDelegate.SelectItem(null);
            InvalidateScroll();
        }

        /// <summary>
        /// Each id, in turn, is swapped into the next slot from the front. Items not listed stay
        /// after the listed ones, in an order that the swaps may have changed. For example, ids
        /// [7,3] over [3,5,7] gives [7,5,3] and then [7,3,5]. Every id must be present and ids must
        /// not be longer than the list; otherwise FindIndex yields -1 or subscript runs past the
        /// end, and the indexer throws.
        /// </summary>
        public void SetOrdering(int[] ids)
        {
            int subscript = 0;
            _itemController.SetSelectedIndex(-1);
            foreach (int id in ids)
            {
                int positionOfId = _items.FindIndex(item => item.Id == id);
                CatalogItem tmpItem = _items[subscript];
                _items[subscript] = _items[positionOfId];
                _items[positionOfId] = tmpItem;
                subscript++;
            }

            // The controller's selection was cleared at the top, so it is always reapplied. The
            // full SetSelectedIndex is used only when the index moved, which also lifts the
            // selected visual on top.
            if (SelectedItem != null)
            {
                int newSelectedIndex = _items.IndexOf(SelectedItem as CatalogItem);
                if (newSelectedIndex != SelectedIndex)
                {
                    SetSelectedIndex(newSelectedIndex);
                }
                else
                {
                    _itemController.SetSelectedIndex(newSelectedIndex);
                }
            }

            return;
        }

        public int LastScrollableIndex
        {
            get
            {
                return _itemController.GetLastScrollableIndex();
            }
        }

        public int ScrollIndex
        {
            get { return _itemController.GetScrollIndex(); }
            set { _itemController.SetScrollIndex(value); }
        }

        public void SetSelectedIndex(int index)
        {
            SelectedIndex = index;
            _itemController.SetSelectedIndex(index);
            // An out-of-range index such as -1 is still passed to the controller. Only a valid
            // index raises the selected visual to the top of the drawing order.
            if (SelectedIndex >= 0 && SelectedIndex < _items.Count)
            {
                CatalogItem selectedItem = _items[SelectedIndex];
                PART_Tiles.Children.Remove(selectedItem.ItemVisual);
                PART_Tiles.Children.Add(selectedItem.ItemVisual);
            }
            return;
        }

        /// <summary>
        /// Returns the item at index 'index'
        /// </summary>
        /// 
        public ACatalogItem GetItemAt(int index)
        {
            if (index < 0 || index >= _items.Count)
            {
                return null;
            }

            return _items[index];
        }

        public int GetCount()
        {
            return _items.Count();
        }

        public int IndexOf(ACatalogItem aitem)
        {
            return _items.IndexOf(aitem as CatalogItem);
        }

        /// <summary>
        /// The given key has been pressed
        /// </summary>
        /// 
        public void OnKeyDown(Key key)
        {
            int newSelectedIndex = _itemController.HandleKeyDown(key);
            if (newSelectedIndex != SelectedIndex)
            {
                // GetItemAt returns null for an index outside the list, so this can clear the
                // selection.
                SelectItem(GetItemAt(newSelectedIndex));
            }
        }

        /// <summary>
        /// One of the 3 mouse buttons has been pressed.  Right now, we are only interested in
        /// the left mouse button event.
        /// </summary>
        /// <param name="count">
        /// The number of times the button has been pressed, usually double would be
        /// of greatest interest
        /// </param>
        public void OnMouseLeftButtonDown(int count, Point pos, UIElement view)
        {
            // The drag anchor is cleared first. Only a single click sets it again, so a double
            // click never starts a drag.
            _lastButtonDownPoint = null;
            bool dummy;
            CatalogItem hitItem = HitTest(pos, view, out dummy);

            if (count == 1)
            {
                // single mouse click
                _lastButtonDownPoint = pos;
                _itemController.HandleMouseClick(hitItem, pos);
            }
            else if (count == 2 && null != hitItem)
            {
                // double mouse click

                bool isSameSelection =
                    _itemController.HandleMouseDoubleClick(hitItem, pos);

                if (isSameSelection)
                {
                    // Set the selected as going to fire the event
                    SelectedItem = hitItem;
                    if (SelectedItemExecuted != null)
                    {
                        SelectedItemExecuted(this, EventArgs.Empty);
                    }
                }
            }
        }


        public void OnMouseLeftButtonUp()
        {
            // stop dragging if we are
            if (_dragging)
            {
                _itemController.HandleMouseStopDrag();
            }

            // Clearing the anchor means later moves, even with the button held, do not drag until
            // a new single click.
            _dragging = false;

            _lastButtonDownPoint = null;

            return;
        }

        /// <summary>
        /// Whenever the mouse pointer leaves the client area, we call this to cancel
        /// the drag operations (assumed in progress when 'this button down') if needed.
        /// </summary>
        ///
        public void OnMouseLeave()
        {
            // stop dragging if we are
            if (_dragging)
            {
                _itemController.HandleMouseStopDrag();
            }

            _dragging = false;
            _lastButtonDownPoint = null;
        }

        private Nullable<Point> _lastButtonDownPoint;

        private bool _dragging;

        /// <summary>
        /// Handles the mouse-move msg
        /// </summary>
        /// <param name="leftPressed">
        /// whether the left mouse button is pressed
        /// </param>
        /// <param name="pos">
        /// the mouse position
        /// </param>
        public void OnMouseMove(bool leftPressed, Point pos, UIElement view)
        {
            bool isOnCloseButton;
            CatalogItem hitItem = HitTest(pos, view, out isOnCloseButton);

            // Hovering over the close button stops here, so the controller sees no move and no
            // drag step while the pointer is over it.
            if (isOnCloseButton)
            {
                _closeButton.IsMouseOverMe = true;
                return;
            }
            else
            {
                _closeButton.IsMouseOverMe = false;
            }

            _itemController.HandleMouseMove(hitItem, pos);

            // The anchor is replaced after every step, so the controller receives incremental
            // deltas. For example, a press at (10,10) followed by moves to (15,12) and (18,12)
            // gives a start delta of (5,2) and then an update delta of (3,0).
            if (_lastButtonDownPoint != null && leftPressed)
            {
                if (!_dragging)
                {
                    _dragging = true;
                    _itemController.HandleMouseStartDrag(pos - _lastButtonDownPoint.Value);
                }
                else
                {
                    _itemController.HandleMouseUpdateDrag(pos - _lastButtonDownPoint.Value);
                }

                _lastButtonDownPoint = pos;
            }
        }

        /// <summary>
        /// Handles the mouse wheel
        /// </summary>
        /// <param name="delta">amount</param>
        ///
        public void OnMouseWheel(int delta)
        {
            _itemController.HandleMouseWheel(delta);
            InvalidateScroll();
        }

        private CatalogItem HitTest(Point mouseposition, UIElement view, out bool isOnCloseButton)
        {
            var hitParams = new PointHitTestParameters(mouseposition);
            CatalogItem hitItem = null;
            bool isClose = false;

            // WPF reports hits from the topmost visual down. Stop ends the walk at the first
            // match, and Continue passes over visuals that are not ours.
            HitTestResultCallback cb = rawresult =>
                {
                    var hitVisual = rawresult.VisualHit as DrawingVisual;
                    if (null != hitVisual)
                    {
                        // The close button is checked first because it is drawn over the item it
                        // belongs to.
                        if (hitVisual == _closeButtonVisual)
                        {
                            isClose = true;
                            return HitTestResultBehavior.Stop;
                        }
                        else if (hitVisual == _blueBackVisual)
                        {
                            // The blue back is shared and is only shown behind the selected item,
                            // so a hit on it maps to SelectedItem.
                            hitItem = SelectedItem as CatalogItem;
                            return HitTestResultBehavior.Stop;
                        }
                        else
                        {
                            hitItem = _items.Find(
                                item =>
                                {
                                    // DrawingVisual inside DrawingVisual case
                                    if (item.MainGeometry is DrawingVisual)
                                    {
                                        var dv = item.MainGeometry as DrawingVisual;
                                        if (dv.Children.Contains(hitVisual))
                                        {
                                            return true;
                                        }
                                    }
                                    // The back geometry is filled with a transparent brush instead
                                    // of none, so it still takes hits and the margin around the
                                    // image counts as the item.
                                    return item.MainGeometry == hitVisual ||
                                           item.BackGeometry == hitVisual;
                                });

                            if (null != hitItem)
                            {
                                return HitTestResultBehavior.Stop;
                            }
                        }
                    }
                    return HitTestResultBehavior.Continue;
                };

            VisualTreeHelper.HitTest(view, null, cb, hitParams);

            isOnCloseButton = isClose;
            return hitItem;
        }

        /// <summary>
        /// This function asks the controller to reflect the new view size width x height.
        /// In fact, the 'width' and 'height' doesn't need to reflect the actual size, but
        /// comes in handy.  If the hosting app calls this function whenever the rendering
        /// goes through the 'Measure' stage, things work out pretty nicely.
        /// The reason we couldn't use the whole cavans estate is it seems that the
        /// '_canvas' resize requests don't get through while the widget is loading at the
        /// right time.
        /// I have seen cases where the '_canvas' sometimes didn't get resized, even at the time
        /// when the app is exiting, so the app would invoke 'UpdateLayout' to get around this
        /// issue and bring the 'snap shot' to the right proportion.  But I decided a better fit
        /// would be to capture the dimension at the time the object being measured.
        /// </summary>
        /// <param name="width">view's width</param>
        /// <param name="height">view's height</param>
        public void OnViewSizeChanged(double width, double height)
        {
            // This set the object's member variables to the current value.
            // 
            _viewWidth = width;
            _viewHeight = height;

            // We use this clipping intentionally in case the catalog looks
            // too big for our actual size.  This can happen as we approach the point
            // where we except the view port to shrink less and less.
            _canvas.Clip = new RectangleGeometry(new Rect(0, 0, _viewWidth, _viewHeight));

            // The factor '3.2' is an arbitrary value. This is empirical, made for the default
            // carousel look. The idea is that we want to diminish the spacing, between the items,
            // vertically as the view port height increases.
            PART_Scale.ScaleX = _viewWidth / 3.2;
            // Both axes use the width on purpose, so the tiles keep their shape while height
            // changes only spacing.
            PART_Scale.ScaleY = _viewWidth / 3.2;

            // Puts the tile drawing item at he center of the view port.
            PART_Trans.X = _viewWidth / 2.0;
            PART_Trans.Y = _viewHeight / 2.0;

            // Asks the item controller to compute the needed scaling factor and returning
            // the values so that we can animate the transition.
            double xScale, yScale;
            _itemController.UpdateViewportSize(_viewWidth, _viewHeight,
                                                out xScale, out yScale);

            // Kill the outstanding animation that might be applied to the drawing.
            _viewScaler.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _viewScaler.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            _viewScaler.ScaleX = xScale;
            _viewScaler.ScaleY = yScale;

            InvalidateScroll();
        }

        /// <summary>
        /// This method is called when we switch between carousel and tile mode.
        /// </summary>
        private void InitController()
        {
            // re-calculate the scale
            AnimateTileScale(_viewWidth, _viewHeight);
            _itemController.SetSelectedIndex(SelectedIndex);
        }

        private void AnimateTileScale(double width, double height)
        {
            // Before the first size report, width or height can be zero. The animation is skipped
            // then, and OnViewSizeChanged sets the scale later.
            if (0 != width && 0 != height)
            {
                double xScale, yScale;
                _itemController.UpdateViewportSize(width, height,
                                                    out xScale, out yScale);

                var animationTimespan = TimeSpan.FromMilliseconds(1000);
                var animationX = new DoubleAnimation(xScale, animationTimespan);
                var animationY = new DoubleAnimation(yScale, animationTimespan);

                _viewScaler.BeginAnimation(ScaleTransform.ScaleXProperty, animationX);
                _viewScaler.BeginAnimation(ScaleTransform.ScaleYProperty, animationY);
            }
        }

        private void CreateTransparentBrush()
        {
            // Alpha is 0, so the brush draws nothing but keeps filled areas hit-testable. The
            // colour channels have no visible effect.
            _transparentBrush = new SolidColorBrush(Color.FromArgb(0, 255, 0, 0));
            RenderOptions.SetBitmapScalingMode(_transparentBrush, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetCachingHint(_transparentBrush, CachingHint.Cache);
            // Frozen brushes can be shared among many visuals but can no longer be changed.
            _transparentBrush.Freeze();
        }

        /// <summary>
        /// Creates a highlight visual that we want to turn visible when a catalog
        /// tile is under the mouse cursor.
        /// </summary>
        ///
        private void CreateHighlightVisual()
        {
            var brush = new SolidColorBrush(Colors.White);
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetCachingHint(brush, CachingHint.Cache);
            brush.Freeze();

            // The fill is transparent, so only the pen outline shows. The pen width comes from
            // HighlightWidth.Top.
            var pen = new Pen(brush, ACatalogItem.HighlightWidth.Top);

            var drawingVisual = new DrawingVisual();
            DrawingContext dc = drawingVisual.RenderOpen();
            dc.DrawGeometry(_transparentBrush, pen, GetSolidBackMesh());
            dc.Close();

            _highlightVisual = drawingVisual;
        }

        private void CreateBlueBackVisual()
        {
            var brush = new SolidColorBrush(Color.FromArgb(0xff, 12, 37, 66));
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetCachingHint(brush, CachingHint.Cache);
            brush.Freeze();

            var drawingVisual = new DrawingVisual();
            DrawingContext dc = drawingVisual.RenderOpen();
            dc.DrawGeometry(brush, null, GetSolidBackMesh());
            dc.Close();

            _blueBackVisual = drawingVisual;
        }

        private void CreateCloseButtonVisual(Style closeButtonStyle)
        {
            _closeButton = new CloseButton();
            _closeButton.Style = closeButtonStyle;
            // This VisualBrush is left unfrozen so it keeps following _closeButton, for example
            // the IsMouseOverMe changes made in OnMouseMove.
            var vb = new VisualBrush(_closeButton);
            RenderOptions.SetBitmapScalingMode(vb, BitmapScalingMode.HighQuality);
            RenderOptions.SetCachingHint(vb, CachingHint.Cache);

            var drawingVisual = new DrawingVisual();
            DrawingContext dc = drawingVisual.RenderOpen();
            Geometry mesh = GetCloseButtonMesh();
            dc.DrawGeometry(vb, null, mesh);
            dc.Close();

            _closeButtonVisual = drawingVisual;
        }

        public bool HasItem(int id)
        {
            return null != _items.Find(item => item.Id == id);
        }

        public void ReplaceItem(int id, ACatalogItem aitem, ImageSource initialImage)
        {
            CatalogItem item = aitem as CatalogItem;
            // The indexer throws KeyNotFoundException for an unknown id. The new item is stored
            // under the old id, whatever its own Id is.
            CatalogItem prevItem = _itemMap[id];
            int index = _items.IndexOf(prevItem);

            _items[index] = item;
            _itemMap[id] = item;

            PART_Tiles.Children.Remove(prevItem.ItemVisual);

            if (prevItem.TitleItem != null)
            {
                ReleaseTitle(prevItem);
            }

            prevItem.Dispose();

            PopulateItemVisual(item, initialImage);

            // The replacement is added at the end of the children, so it is drawn above its
            // neighbours.
            PART_Tiles.Children.Add(item.ItemVisual);

            if (_itemController != null)
            {
                _itemController.InitializeItem(item);
                _itemController.Kick();
            }

            if (SelectedIndex == index)
            {
                SelectedIndex = -1;
                SelectItem(item);
                SetSelectedIndex(index);
            }

            InvalidateScroll();
        }

        public void PermuteItems(List<int> id_perm)
        {
            _itemController.SetSelectedIndex(-1);
            var order = new List<CatalogItem>(_items);
            // List.Sort is not stable, so the current order is snapshotted, and items missing from
            // id_perm are compared by their old position. Listed items come first in id_perm
            // order. For example, items [1,2,3,4] with id_perm [3,1] become [3,1,2,4]. Each
            // comparison runs IndexOf, so the cost grows quickly with list size.
            _items.Sort((item1, item2) =>
            {
                // Relates ID order to things already displayed:
                int index_priority1 = id_perm.IndexOf(item1.Id);
                int index_priority2 = id_perm.IndexOf(item2.Id);
                if (index_priority1 == -1 && index_priority2 == -1)
                {
                    // Preserve the current relative order.
                    return (order.IndexOf(item1) - order.IndexOf(item2));
                }
                // This item's ID was not found in the permutation action:
                if (index_priority1 == -1)
                {
                    return 1; // Make index_priority1 last in sort order.
                }
                if (index_priority2 == -1)
                {
                    return -1; // Make index_priority2 last in sort order.
                }
                // They were both found:
                return index_priority1 - index_priority2; // Size relationship preserved in id_perm list.
            });

            // record newly selected index upon permutation
            SetSelectedIndex(_items.IndexOf(SelectedItem as CatalogItem));

            InvalidateScroll();
        }

        public void AppendItem(ACatalogItem aitem, ImageSource initialImage)
        {
            CatalogItem item = aitem as CatalogItem;
            _items.Add(item);
            // Add throws if the id is already present. The item has already been put in _items by
            // then.
            _itemMap.Add(item.Id, item);

            PopulateItemVisual(item, initialImage);

            // We have to insert items in a reversed order because in the DrawingVisual
            // the last item in the children list is the one on top of the stack.
            PART_Tiles.Children.Insert(0, item.ItemVisual);

            if (_itemController != null)
            {
                _itemController.InitializeItem(item);
            }

            InvalidateScroll();
        }

        public void SetItemImage(int id, ImageSource image)
        {
            ACatalogItem aitem = FindItem(id);
            if (aitem == null)
            {
                return;
            }

            CatalogItem item = aitem as CatalogItem;

            // A null MainGeometry means the item has never been populated, so there is no old
            // visual to remove. The new visual goes on top of the drawing order.
            if (item.MainGeometry != null)
            {
                PART_Tiles.Children.Remove(item.ItemVisual);
            }

            PopulateItemVisual(item, image);
            PART_Tiles.Children.Add(item.ItemVisual);

            if (_itemController != null)
            {
                _itemController.InitializeItem(item);
            }

            InvalidateScroll();
        }

        /// <summary>
        /// The 2 image sources here are required to implement the spinning animation.
        /// </summary>
        ///
        public void SetLoadingImage(ImageSource imgBack, ImageSource imgIcon)
        {
            _loadingImg = imgBack;
            _loadingImgIcon = imgIcon;

            Visual imgBackViz = CreateMainGeometry(imgBack);

            var brushIcon = CreateMainBrush(imgIcon);

            var drawingVisual = new DrawingVisual();
            DrawingContext dc = drawingVisual.RenderOpen();
            Geometry mesh = GetMesh();
            dc.DrawGeometry(brushIcon, null, mesh);
            dc.Close();

            // The spinning icon is drawn at 20% of the mesh size over the static back image. The
            // rotation animation turns it once every 2 seconds, indefinitely.
            var scaleTransform = new ScaleTransform(0.2 /*20%*/, 0.2 /*20%*/);

            var translate = new TranslateTransform(0, 0);

            var rotateTransform = new RotateTransform(0, 0, 1);
            var anim = new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(2000));
            anim.RepeatBehavior = RepeatBehavior.Forever;
            anim.Freeze();
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, anim);

            var tfmGroup = new TransformGroup();
            tfmGroup.Children.Add(scaleTransform);
            tfmGroup.Children.Add(translate);
            tfmGroup.Children.Add(rotateTransform);

            drawingVisual.Transform = tfmGroup;

            var both = new DrawingVisual();

            both.Children.Add(imgBackViz);
            both.Children.Add(drawingVisual);

            _loadingMainGeom = both;
        }

        public void SetNotAvailImage(ImageSource img)
        {
            _notAvailImg = img;

            _notAvailMainBrush = CreateMainBrush(img);
        }

        /// <summary>
        /// Returns a scaling that fits the image into the item geometry while keeping
        /// its aspect ratio.
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        private static Transform ScaleToFitInGeometry(ImageSource img)
        {
            // Images that are far from square fit the long side to the mesh. Images with a side
            // ratio below 1.2 shrink by a further 1/1.3. For example, 400x200 gives (1, 0.5),
            // 200x400 gives (0.5, 1), and 220x200 gives about (0.77, 0.70). A square image takes
            // the second branch and gives about (0.77, 0.77).
            double ratio = img.Width / img.Height;
            if (img.Width > img.Height)
            {
                if (ratio < 1.2)
                {
                    return new ScaleTransform(1 / 1.3, 1 / (ratio * 1.3));
                }
                else
                {
                    return new ScaleTransform(1, 1 / ratio);
                }
            }
            else
            {
                if (1 / ratio < 1.2)
                {
                    return new ScaleTransform(ratio / 1.3, 1 / 1.3);
                }
                else
                {
                    return new ScaleTransform(ratio, 1);
                }
            }
        }

        /// <summary>
        /// Replicates the static loading image for the first time.
        /// </summary>
        private Visual CreateLoadingGeometry()
        {
            // A fresh visual is built for each loading item, because a Visual can have only one
            // parent.
            Visual imgBackViz = CreateMainGeometry(_loadingImg);

            Brush brushIcon = CreateMainBrush(_loadingImgIcon);

            var drawingVisual = new DrawingVisual();
            DrawingContext dc = drawingVisual.RenderOpen();
            dc.DrawGeometry(brushIcon, null, GetMesh());
            dc.Close();

            // the transform group which consists of (rotate, scale)
            var scaleTransform = new ScaleTransform(0.2 /*20%*/, 0.2 /*20%*/);

            var rotateTransform = new RotateTransform(0, 0, 0);
            var anim = new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(2000));
            anim.RepeatBehavior = RepeatBehavior.Forever;
            anim.Freeze();
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, anim);

            // Rotation is applied before the 20% scale.
            var tfmGroup = new TransformGroup();

            tfmGroup.Children.Add(rotateTransform);
            tfmGroup.Children.Add(scaleTransform);

            drawingVisual.Transform = tfmGroup;


            return new DrawingVisual()
            {
                Children =
                                {
                                    imgBackViz,
                                    drawingVisual
                                }
            };
        }

        private static Visual CreateMainGeometry(Brush brush, ImageSource img)
        {
            var drawingVisual = new DrawingVisual();
            DrawingContext dc = drawingVisual.RenderOpen();
            dc.DrawGeometry(brush, null, GetMesh());
            dc.Close();

            drawingVisual.Transform = ScaleToFitInGeometry(img);


            return drawingVisual;
        }

        private static Brush CreateMainBrush(ImageSource img)
        {
            var brush = new ImageBrush(img);
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);
            RenderOptions.SetCachingHint(brush, CachingHint.Cache);
            brush.Freeze();
            return brush;
        }

        private static Visual CreateMainGeometry(ImageSource img)
        {
            Brush brush = CreateMainBrush(img);
            return CreateMainGeometry(brush, img);
        }

        /// <summary>
        /// Builds the main and back geometry of the item and wires up the transforms
        /// of the item, its close button, its title and its image.
        /// </summary>
        private void PopulateItemVisual(CatalogItem item, ImageSource img)
        {
            // The image is read at once, so it must not be null.
            item.ImageWidth = img.Width;
            item.ImageHeight = img.Height;
            item.ImageSource = img;

            // These are reference comparisons: only the very ImageSource objects passed to
            // SetLoadingImage and SetNotAvailImage select the special geometries.
            if (img == _loadingImg)
            {
                item.MainGeometry = CreateLoadingGeometry();
            }
            else if (img == _notAvailImg)
            {
                item.MainGeometry = CreateMainGeometry(_notAvailMainBrush, img);
            }
            else
            {
                item.MainGeometry = CreateMainGeometry(img);
            }

            var backVisual = new DrawingVisual();
            DrawingContext dc = backVisual.RenderOpen();
            dc.DrawGeometry(_transparentBrush, null, GetSolidBackMesh());
            dc.Close();

            item.BackGeometry = backVisual;

            item.ResetTransforms();
            // The linked transforms are rebuilt on every populate. Clearing drops links to
            // transforms from the previous image.
            item.LinkedTransforms.Clear();

            TransformGroup zoomGroup = item.ZoomGroup;
            TransformGroup closeButtonGroup = item.CloseButtonGroup;
            TransformGroup titleGroup = item.TitleVisualGroup;
            TransformGroup imageGroup = item.ImageGroup;

            // Order matters: rotation, skew, scale, squish, then translation. The overlays below
            // reuse only rotation and translation, with their own scale and offset between them.
            zoomGroup.Children.Add(item.Rotation);
            zoomGroup.Children.Add(item.Skew);
            zoomGroup.Children.Add(item.Scale);
            zoomGroup.Children.Add(item.Squish);
            zoomGroup.Children.Add(item.Translation);

            // close button
            var closeScale = new ScaleTransform();
            var closeTranslate = new TranslateTransform();
            var closeOffset = new Point(0.75, 0.55);
            // The close button's scale and offset follow item.Scale with a factor of 0.2. The
            // offset places it at the top-right of the tile.
            var closeLink = new ScaledTranslate(item.Scale, 0.2, closeOffset, closeScale, closeTranslate);
            item.LinkedTransforms.Add(closeLink);

            closeButtonGroup.Children.Add(item.Rotation);
            closeButtonGroup.Children.Add(closeScale);
            closeButtonGroup.Children.Add(item.Translation);
            closeButtonGroup.Children.Add(closeTranslate);

            // title
            var titleScale = new ScaleTransform();
            var titleTranslate = new TranslateTransform();
            var titleOffset = new Point(0, -0.95);
            var titleLink = new ScaledTranslate(item.Scale, 0.2, titleOffset, titleScale, titleTranslate);
            item.LinkedTransforms.Add(titleLink);

            titleGroup.Children.Add(item.Rotation);
            titleGroup.Children.Add(titleScale);
            titleGroup.Children.Add(item.Translation);
            titleGroup.Children.Add(titleTranslate);

            // image
            var imageScale = new ScaleTransform();
            // imageScale is written by imageScaler and read by imageLink. They are added to
            // LinkedTransforms in that order.
            var imageScaler = new XYAspectScaler(item.Scale, imageScale, 0.62, 0.3);
            var imageTranslate = new TranslateTransform();
            var imageOffset = new Point(0, -0.1);
            var imageLink = new ScaledTranslate(imageScale, 0, imageOffset, null, imageTranslate);
            item.LinkedTransforms.Add(imageScaler);
            item.LinkedTransforms.Add(imageLink);

            imageGroup.Children.Add(item.Rotation);
            imageGroup.Children.Add(imageScale);
            imageGroup.Children.Add(item.Translation);
            imageGroup.Children.Add(imageTranslate);
        }

        /// <summary>
        /// Schedules a single notification of the scroll related properties.
        /// </summary>
        private void InvalidateScroll()
        {
            // Calls made before the queued callback runs are merged into one pair of
            // notifications. For example, three appends in one dispatcher turn raise each property
            // once.
            if (!_isScrollInvalidated)
            {
                _isScrollInvalidated = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The flag is reset before the events are raised, so a handler that calls
                    // InvalidateScroll schedules a fresh notification.
                    _isScrollInvalidated = false;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged("LastScrollableIndex");
                        PropertyChanged("ScrollIndex");
                    }
                }));
            }
        }

        private static Geometry GetMesh()
        {
            if (s_mesh == null)
            {
                // This is the unit square centred on the origin. All item, image and transform
                // offsets are measured against it. It is frozen so one instance can be shared by
                // every item.
                s_mesh = new RectangleGeometry(new Rect(-0.5, -0.5, 1, 1));
                s_mesh.Freeze();
            }
            return s_mesh;
        }

        private static Geometry GetTitMesh()
        {
            if (s_titMesh == null)
            {
                // The title mesh starts at y = 0, so a title grows downward from its anchor.
                s_titMesh = new RectangleGeometry(new Rect(-0.5, 0, 1, 1));
                s_titMesh.Freeze();
            }
            return s_titMesh;
        }

        private static Geometry GetCloseButtonMesh()
        {
            if (s_closeButtonMesh == null)
            {
                // This covers x 0.55 to 0.75 and y -0.5 to -0.3, a 0.2 square at the tile's
                // top-right corner.
                s_closeButtonMesh = new RectangleGeometry(new Rect(0.55, -0.5, 0.2, 0.2));
                s_closeButtonMesh.Freeze();
            }
            return s_closeButtonMesh;
        }

        private static Geometry GetHighlightMesh()
        {
            if (s_highlightMesh == null)
            {
                Thickness margin = ACatalogItem.HighlightMargin;
                // Rect normalises its two corner points, so corner order does not matter. Each
                // side of the unit square is pushed out by HighlightMargin; for example, a margin
                // of 0.05 gives a span of -0.55 to 0.55.
                s_highlightMesh = new RectangleGeometry(
                    new Rect(new Point(-0.5 - margin.Left, 0.5 + margin.Bottom),
                             new Point(0.5 + margin.Right, -0.5 - margin.Top)));
                s_highlightMesh.Freeze();
            }
            return s_highlightMesh;
        }

        private static Geometry GetSolidBackMesh()
        {
            if (s_solidBackMesh == null)
            {
                Thickness margin = ACatalogItem.HighlightMargin;
                s_solidBackMesh = new RectangleGeometry(
                    new Rect(new Point(-0.5 - margin.Left, 0.5 + margin.Bottom),
                             new Point(0.5 + margin.Right, -0.5 - margin.Top)));
                s_solidBackMesh.Freeze();
            }
            return s_solidBackMesh;
        }

        public void SelectItem(ACatalogItem item)
        {
            SelectedItem = item;
            _ctrlDelegate.SelectItem(item);
        }

        public void FireSelectedItemChangedIfNecessary()
        {
            _ctrlDelegate.FireSelectedItemChangedIfNecessary();
        }

        public void SelectItemNoEvent(ACatalogItem item)
        {
            // Unlike SelectItem, this does not notify the delegate, so no selection change is
            // announced.
            SelectedItem = item;
            SetSelectedIndex(IndexOf(item));
        }

        public void SelectFirstItemNoEvent()
        {
            // On an empty list this clears the selection, because GetItemAt returns null.
            SelectItemNoEvent(GetItemAt(0));
        }

        private TitleItem CreateTitleItem()
        {
            var content = (FrameworkElement)_titleTemplate.LoadContent();
            var vb = new VisualBrush(content);
            RenderOptions.SetBitmapScalingMode(vb, BitmapScalingMode.HighQuality);
            RenderOptions.SetCachingHint(vb, CachingHint.Cache);

            var drawingVisual = new DrawingVisual();
            DrawingContext dc = drawingVisual.RenderOpen();
            dc.DrawGeometry(vb, null, GetTitMesh());
            dc.Close();

            var scale = new ScaleTransform();
            var tfmGroup = new TransformGroup();
            // The mesh's bottom edge is at 0.5, so a 0.52 offset places the title just below the
            // tile.
            var translate = new TranslateTransform(0, 0.52);
            tfmGroup.Children.Add(scale);
            tfmGroup.Children.Add(translate);
            drawingVisual.Transform = tfmGroup;

            var titleItem = new TitleItem()
            {
                Geometry = drawingVisual,
                Content = content,
                Scale = scale
            };
            return titleItem;
        }

        public void MakeTitle(ACatalogItem aitem, Action onReady)
        {
            TitleItem titleItem = CreateTitleItem();
            titleItem.Content.DataContext = aitem.Title;
            titleItem.Content.MaxWidth = ACatalogItem.TitleMaxWidth;
            // This limits the title to TitleMaxRows rows of text.
            titleItem.Content.MaxHeight = ACatalogItem.TitleRowFontHeight * ACatalogItem.TitleMaxRows;

            CatalogItem item = aitem as CatalogItem;
            item.TitleItem = titleItem;

            // Measuring is deferred to Background priority so the template content can be laid
            // out. Until then IsReady stays false.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // the title may have been released or replaced meanwhile
                if (item.TitleItem != titleItem)
                {
                    return;
                }

                titleItem.Content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // The scale is measured in rows of font height. For example, a two-row title whose
                // height is twice TitleRowFontHeight gets ScaleY = 2 * TitleScale.
                titleItem.Scale.ScaleX = ACatalogItem.TitleScale * titleItem.Content.DesiredSize.Width / ACatalogItem.TitleRowFontHeight;
                titleItem.Scale.ScaleY = ACatalogItem.TitleScale * titleItem.Content.DesiredSize.Height / ACatalogItem.TitleRowFontHeight;
                titleItem.IsReady = true;
                onReady();
            }));
        }

        public void ReleaseTitle(ACatalogItem aitem)
        {
            CatalogItem item = aitem as CatalogItem;
            // item.TitleItem must be non-null here; callers check it first. Setting it to null is
            // what makes a pending MakeTitle callback return without measuring.
            item.ItemVisual.Children.Remove(item.TitleItem.Geometry);
            item.TitleItem.IsReady = false;
            item.TitleItem = null;
        }

        #endregion
    }
}
