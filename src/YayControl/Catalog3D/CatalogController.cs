/*
 * Keeps the catalog's ordered items and builds each item's 3D model under one root group. It
 * forwards keyboard, mouse, wheel and resize input to the active item controller, either carousel
 * or tiles, and swaps that controller on request. The selection lives in `SelectedIndex` and
 * `_selectedItem`, and `SetSelectedIndex` pushes it to the controller while selection events go
 * out through `_ctrlDelegate`. Some models are built once in the constructor and shared: the
 * transparent back material, the highlight frame, the solid back and the close button. Title
 * visuals are pooled and reused, and notifications for the scroll properties are merged into one
 * dispatcher callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Talrotro.YayControl.Catalog3D
{
    /// <summary>
    /// Acts as the public catalog control and also as the delegate handed to each item controller,
    /// which receives `this` and calls back into `SelectItem` and related methods.
    /// </summary>
    class CatalogController : IInternalController, ICatalogControl, ICatalogItemControllerDelegate
    {
        // Items
        //
        private readonly Dictionary<int, CatalogItem> _itemMap = new Dictionary<int, CatalogItem>();
        /// <summary>
        /// Holds the display order, and every index in this class refers to it. This same list
        /// instance is passed to each item controller's constructor, so reordering it in place is
        /// seen by the controller without a copy.
        /// </summary>
        private readonly List<CatalogItem> _items = new List<CatalogItem>();
        /// <summary>
        /// Pool of released title visuals. `ReleaseTitle` pushes onto the end and `MakeTitle` pops
        /// from the end.
        /// </summary>
        private readonly List<TitleItem> _titleCache = new List<TitleItem>();

        // Full Screen
        private double _viewWidth;
        /// <summary>
        /// Last known viewport size, kept so `InitController` can size a newly created controller.
        /// It is first read from `ActualWidth`/`ActualHeight`, which can be 0 before layout; in
        /// that case `AnimateTileScale` does nothing until a real size arrives.
        /// </summary>
        private double _viewHeight;

        // Model Geometry
        //
        // PART_Tiles - the root of all model geometry
        private readonly Model3DGroup PART_Tiles;

        // Title
        //
        private readonly DataTemplate _titleTemplate;

        // Controller
        //
        private ICatalogItemController _itemController;
        /// <summary>
        /// Receives forwarded `SelectItem` and `FireSelectedItemChangedIfNecessary` calls, so
        /// selection events come from the owner, not from this class.
        /// </summary>
        private readonly ICatalogItemControllerDelegate _ctrlDelegate;

        // Mouse Interactions
        //
        private bool _dragging = false;
        /// <summary>
        /// Anchor for drag deltas. A single click sets it and each drag move advances it, so every
        /// delta is measured from the previous position. Null means no press is being tracked;
        /// mouse up, leave and double-click clear it.
        /// </summary>
        private Point? _lastButtonDownPoint = null;

        // Tile Scale Transform
        //
        private ScaleTransform3D _viewScaler = null;

        // Some shared (singleton) item models
        //
        private Material _transparentMaterial = null;
        /// <summary>
        /// White frame drawn around a tile. It is built once and passed to `TilesItemController`
        /// when tile mode starts.
        /// </summary>
        private Model3D _highlightModel = null;
        /// <summary>
        /// Solid panel shared with the tiles controller. `HitTest` treats a hit on it as a hit on
        /// the selected item.
        /// </summary>
        private Model3D _blueBackModel = null;
        /// <summary>
        /// Live WPF control painted onto `_closeButtonModel` through a `VisualBrush`; `OnMouseMove`
        /// toggles its hover flag so the brush repaints.
        /// </summary>
        private CloseButton _closeButton;
        private Model3D _closeButtonModel = null;
        /// <summary>
        /// `PopulateItemModel` compares an item's image to this by reference, so only this exact
        /// instance gets the spinning loading model.
        /// </summary>
        private ImageSource _loadingImg;
        private ImageSource _loadingImgIcon;
        private Model3D _loadingMainGeom = null;
        /// <summary>
        /// One reflection geometry shared by every item that shows the loading image.
        /// </summary>
        private GeometryModel3D _loadingRefGeom = null;
        /// <summary>
        /// Compared by reference in `PopulateItemModel`; the two materials below are built once in
        /// `SetNotAvailImage` and shared by every not-available item.
        /// </summary>
        private ImageSource _notAvailImg = null;
        private Material _notAvailMainMaterial = null;
        private Material _notAvailRefMaterial = null;

        // Change Notification
        //
        public ACatalogItem SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                // A value that is not a `CatalogItem` is stored as null by the `as` cast.
                _selectedItem = value as CatalogItem;

                if (value != null)
                {
                    // Removing and re-adding moves the model to the end of `PART_Tiles.Children`,
                    // so the selected item is drawn last, after all the other tiles.
                    PART_Tiles.Children.Remove(_selectedItem.Model);
                    PART_Tiles.Children.Add(_selectedItem.Model);
                }
            }
        }

        /// <summary>
        /// -1 means no selection. Setting it directly does not tell the item controller;
        /// `SetSelectedIndex` updates both.
        /// </summary>
        public int SelectedIndex { get; set; }

        public ViewMode ViewMode
        {
            get
            {
                // The mode is derived from the controller's runtime type rather than stored
                // separately.
                return (_itemController is CarouselItemController)
                    ? ViewMode.CAROUSEL
                    : ViewMode.TILED;
            }
        }

        #region Interface impl
        /// <summary>
        /// Backing field of `SelectedItem`. It can differ from `SelectedIndex` for a moment,
        /// because `SelectItem` sets the item while the index is updated separately.
        /// </summary>
        private CatalogItem _selectedItem = null;
        public event EventHandler SelectedItemChanged;
        public event EventHandler SelectedItemExecuted;
        /// <summary>
        /// Raised only from the deferred callback in `InvalidateScroll`, with the names
        /// "LastScrollableIndex" and "ScrollIndex".
        /// </summary>
        public event PropertyChangedHandler PropertyChanged;
        public Dispatcher Dispatcher { get; private set; }

        /// <summary>
        /// The controller is created first and receives the `dispatcher` argument directly, because
        /// the `Dispatcher` property is not yet assigned. The shared models are built before
        /// `PART_Tiles` is set, which is possible because they never touch it. `InitController` is
        /// not called here, so there is no scale animation until the view is sized or the mode
        /// changes.
        /// </summary>
        public CatalogController(
            ICatalogItemControllerDelegate ctrlDelegate,
            Dispatcher dispatcher,
            Grid viewBack,
            Model3DGroup partTiles,
            DataTemplate titleTemplate,
            Style closeButtonStyle,
            bool showTitles)
        {
            SelectedIndex = -1;
            _itemController = new CarouselItemController(_items, this, dispatcher, showTitles);
            CreateTransparentMaterial();
            CreateHighlightModel();
            CreateBlueBackModel();
            CreateCloseButtonModel(closeButtonStyle);

            _ctrlDelegate = ctrlDelegate;
            Dispatcher = dispatcher;
            _viewWidth = viewBack.ActualWidth;
            _viewHeight = viewBack.ActualHeight;
            PART_Tiles = partTiles;
            // A default `ScaleTransform3D` is the identity (1, 1, 1) and stays in place until the
            // first resize or mode switch installs `_viewScaler`.
            PART_Tiles.Transform = new ScaleTransform3D();
            _titleTemplate = titleTemplate;
        }

        /// <summary>
        /// `ShowTitles` on the next line is read from the old controller, after its disposal but
        /// before the replacement, so the title setting carries into the new mode. `InitController`
        /// then reapplies the viewport scale and the current selection. `InvalidateScroll` follows
        /// because the scroll range is computed per controller.
        /// </summary>
        public void SetCarouselMode()
        {
            if (_itemController is IDisposable) ((IDisposable)_itemController).Dispose();
            _itemController = new CarouselItemController(_items, this, Dispatcher, ShowTitles);
            InitController();
            InvalidateScroll();
        }

        /// <summary>
        /// Same swap sequence as `SetCarouselMode`. The tiles controller also receives the shared
        /// highlight, back and close-button models built in the constructor.
        /// </summary>
        public void SetTileMode()
        {
            if (_itemController is IDisposable) ((IDisposable)_itemController).Dispose();
            _itemController = new TilesItemController(_items, this, 
                _highlightModel, _blueBackModel, _closeButtonModel,
                Dispatcher, ShowTitles);
            InitController();
            InvalidateScroll();
        }

        /// <summary>
        /// The flag is stored on the current controller, not here; the mode-switch methods copy it
        /// across.
        /// </summary>
        public bool ShowTitles
        {
            get { return _itemController.ShowTitles; }
            set { _itemController.ShowTitles = value; }
        }

        /// <summary>
        /// Creates an item that is not yet in the catalog; `AppendItem` or `ReplaceItem` must add
        /// it before it is shown.
        /// </summary>
        public ACatalogItem MakeItem(int id) { return new CatalogItem(id); }
        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        public ACatalogItem FindItem(int id)
        {
            CatalogItem item;
            if (!_itemMap.TryGetValue(id, out item)) return null;
            return item;
        }

        /// <summary>
        /// Traces for items [A,B,C]. With B selected (index 1), removing B keeps newSelectedIndex
        /// 1, which is now C, selects it and raises `SelectedItemChanged`. With C selected (index
        /// 2), removing C gives 2 &gt;= Count 2, so the selection moves to 1. With B selected,
        /// removing A gives 0 &lt; 1, so the index becomes 0 and still points at B. Removing the
        /// only item leaves Count 0, so newSelectedIndex ends as -1.
        /// </summary>
        public void RemoveItem(int id)
        {
            int index = _items.FindIndex(iitem => iitem.Id == id);
            if (index < 0) return;
            CatalogItem item = _items[index];
            // Clears the controller's selection before the list shifts whenever the removal is at
            // or before the selected index, because that index will move or vanish.
            if (index <= SelectedIndex) _itemController.SetSelectedIndex(-1);
            _items.RemoveAt(index);
            _itemMap.Remove(id);
            PART_Tiles.Children.Remove(item.Model);
            // The title goes back to the pool before `Dispose`, so the pooled visual outlives the
            // item.
            if (item.TitleItem != null) ReleaseTitle(item);
            item.Dispose();
            int newSelectedIndex = SelectedIndex;
            if (index == SelectedIndex)
            {
                newSelectedIndex = (index >= _items.Count) ? (index - 1) : index;
                // The stale reference is cleared before a neighbour is chosen; with nothing left
                // the selection stays null.
                SelectedItem = null;
                if (_items.Count != 0)
                {
                    // `SelectItem` also notifies `_ctrlDelegate`, and `SelectedItemChanged` is
                    // raised here as well.
                    SelectItem(_items[newSelectedIndex]);
                    EventHandler h = SelectedItemChanged;
                    if (h != null) h(this, EventArgs.Empty);
                }
            }
            else if (index < SelectedIndex)
            {
                newSelectedIndex = SelectedIndex - 1;
            }
            // Always runs, so both this class and the controller end up with the recomputed index,
            // including -1 when empty.
            SetSelectedIndex(newSelectedIndex);
        }

        /// <summary>
        /// Clearing `PART_Tiles.Children` in one step removes every item model at once. Titles are
        /// still returned to the pool one by one, so they can be reused after the catalog is
        /// refilled.
        /// </summary>
        public void RemoveAllItems()
        {
            SelectedIndex = -1;
            PART_Tiles.Children.Clear();
            foreach (CatalogItem item in _items)
            {
                if (item.TitleItem != null) ReleaseTitle(item);
                item.Dispose();
            }
            _items.Clear();
            _itemMap.Clear();
            _itemController.SetSelectedIndex(-1);
            InvalidateScroll();
        }

        /// <summary>
        /// Reorders in place by swapping. Each listed id is moved into the next slot from the
        /// front. Trace for [A,B,C] with ids [C,A]: slot 0 swaps with C, giving [C,B,A]; slot 1
        /// swaps with A, giving [C,A,B]. Unlisted items end up after the listed ones in whatever
        /// order the swaps leave. Every id must be present: `FindIndex` returns -1 for an unknown
        /// id, and the indexer then throws.
        /// </summary>
        public void SetOrdering(int[] ids)
        {
            int newindex = 0;
            // The controller's selection is cleared first because the swaps invalidate the index
            // it holds.
            _itemController.SetSelectedIndex(-1);
            foreach (int id in ids)
            {
                int oldindex = _items.FindIndex(item => item.Id == id);
                CatalogItem swap = _items[newindex];
                _items[newindex] = _items[oldindex];
                _items[oldindex] = swap;
                ++newindex;
            }
            if (SelectedItem != null)
            {
                int newSelectedIndex = _items.IndexOf(SelectedItem as CatalogItem);
                // If the selected item moved, both indexes are updated. Otherwise only the
                // controller needs its index restored, because it was cleared above.
                if (newSelectedIndex != SelectedIndex)
                {
                    SetSelectedIndex(newSelectedIndex);
                    return;
                }
                _itemController.SetSelectedIndex(newSelectedIndex);
            }
        }

        /// <summary>
        /// Returns null outside 0..Count-1, so callers such as `OnKeyDown` and
        /// `SelectFirstItemNoEvent` can pass through an index out of range or an empty list without
        /// a check.
        /// </summary>
        public ACatalogItem GetItemAt(int index)
        {
            if (index < 0 || index >= _items.Count)
            {
                return null;
            }
            return _items[index];
        }

        public int GetCount() { return _items.Count(); }

        public int IndexOf(ACatalogItem aitem)
        {
            return _items.IndexOf(aitem as CatalogItem);
        }

        public void OnKeyDown(Key key)
        {
            // The controller turns the key into a target index. Only a change triggers
            // `SelectItem`, which sets `SelectedItem` and informs the delegate; `SelectedIndex`
            // itself is not assigned here.
            int newindex = _itemController.HandleKeyDown(key);
            if (newindex != SelectedIndex)
            {
                SelectItem(GetItemAt(newindex));
            }
        }

        /// <summary>
        /// `count` is the click count. A single click records the drag anchor and passes the hit
        /// item, possibly null, to the controller. A double-click on an item lets the controller
        /// decide whether it counts as executing. If it does, the item becomes selected and is
        /// brought to the front, then `SelectedItemExecuted` fires. A double-click leaves the
        /// anchor null, so no drag can follow it.
        /// </summary>
        public void OnMouseLeftButtonDown(int count, Point pos, UIElement view)
        {
            _lastButtonDownPoint = null;
            bool isOnCloseButton;
            CatalogItem item = HitTest(pos, view, out isOnCloseButton);
            if (count == 1)
            {
                _lastButtonDownPoint = pos;
                _itemController.HandleMouseClick(item, pos);
            }
            else if (count == 2 && item != null)
            {
                if (_itemController.HandleMouseDoubleClick(item, pos))
                {
                    SelectedItem = item;
                    EventHandler h = SelectedItemExecuted;
                    if (h != null) h(this, EventArgs.Empty);
                }
            }
        }

        public void OnMouseLeftButtonUp()
        {
            // Stop-drag is sent only if a drag actually started. A plain click followed by release
            // only clears the anchor.
            if (_dragging) _itemController.HandleMouseStopDrag();
            _dragging = false;
            _lastButtonDownPoint = null;
        }

        public void OnMouseLeave()
        {
            // Same cleanup as button-up, so leaving the view during a drag ends it cleanly.
            if (_dragging) _itemController.HandleMouseStopDrag();
            _dragging = false;
            _lastButtonDownPoint = null;
        }

        public void OnMouseMove(bool leftPressed, Point pos, UIElement view)
        {
            bool isOnCloseButton;
            CatalogItem item = HitTest(pos, view, out isOnCloseButton);
            // While the pointer is over the close button, the method returns early. The controller
            // gets no move event and any drag is not advanced.
            if (isOnCloseButton)
            {
                _closeButton.IsMouseOverMe = true;
                return;
            }
            _closeButton.IsMouseOverMe = false;
            _itemController.HandleMouseMove(item, pos);

            // A drag starts on the first move after a press while the button is still held. Trace:
            // press at (100,50), move to (110,48) starts the drag with (10,-2), and the next move
            // to (115,48) updates it with (5,0). If the button was released outside the view,
            // `leftPressed` is false and nothing happens until button-up or leave clears the
            // anchor.
            if (_lastButtonDownPoint != null)
            {
                if (leftPressed)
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
        }

        public void OnMouseWheel(int delta)
        {
            _itemController.HandleMouseWheel(delta);
            // Wheel scrolling can change `ScrollIndex`, so bindings are notified through the
            // deferred path.
            InvalidateScroll();
        }

        /// <summary>
        /// Walks the ray hits from nearest to farthest and stops at the first that matters. The
        /// close button only sets the flag, the blue back maps to the selected item, and an item's
        /// main or back geometry maps to that item. Hits on reflections, titles or the highlight
        /// match nothing, so the walk continues to the geometry behind them. The result is null
        /// with the flag false when nothing matches.
        /// </summary>
        private CatalogItem HitTest(Point mouseposition, UIElement view, out bool isOnCloseButton)
        {
            PointHitTestParameters pointparams = new PointHitTestParameters(mouseposition);
            CatalogItem hitItem = null;
            bool isClose = false;

            // We can call HitTest multiple times - once per Model3DCollection
            VisualTreeHelper.HitTest(
                view,
                null,
                rawresult =>
                {
                    RayHitTestResult rayResult = rawresult as RayHitTestResult;
                    if (rayResult != null)
                    {
                        // Whether we clicked a model3d geometry, group, or the viewport,
                        // RayHitTestResult is the result type. 
                        RayMeshGeometry3DHitTestResult rayMeshResult =
                            rayResult as RayMeshGeometry3DHitTestResult;

                        if (rayMeshResult != null)
                        {
                            // Reference comparison against the shared model instance, which is the
                            // same object for every item.
                            if (rayMeshResult.ModelHit == _closeButtonModel)
                            {
                                isClose = true;
                                return HitTestResultBehavior.Stop;
                            }

                            if (rayMeshResult.ModelHit == _blueBackModel)
                            {
                                hitItem = SelectedItem as CatalogItem;
                                return HitTestResultBehavior.Stop;
                            }

                            // GeometryModel3D could be within a Model3DGroup, so we
                            // have to check the groups as well as the plain geometries.
                            GeometryModel3D hitgeo = rayMeshResult.ModelHit as GeometryModel3D;
                            if (hitgeo != null)
                            {
                                // Linear scan of every item for each mesh hit. A loading item's
                                // `MainGeometry` is a group holding a background and a spinning
                                // icon, so hits on either child are matched through `Children`.
                                hitItem = _items.Find(
                                    delegate(CatalogItem item)
                                    {
                                        if (item.MainGeometry is Model3DGroup)
                                        {
                                            Model3DGroup grp = item.MainGeometry as Model3DGroup;
                                            if (grp.Children.Contains(hitgeo)) return true;
                                        }
                                        return item.MainGeometry == hitgeo || item.BackGeometry == hitgeo;
                                    }
                                );
                                if (hitItem != null) return HitTestResultBehavior.Stop;
                            }
                        }
                    }
                    return HitTestResultBehavior.Continue;
                },
                pointparams
            );

            isOnCloseButton = isClose;
            return hitItem;
        }


        /// <summary>
        /// Applies the new scale immediately with no animation. The new `ScaleTransform3D` replaces
        /// any scaler still being animated by `AnimateTileScale`.
        /// </summary>
        public void OnViewSizeChanged(double width, double height)
        {
            _viewWidth = width;
            _viewHeight = height;
            double sx, sy, sz;
            _itemController.UpdateViewportSize(width, height, out sx, out sy, out sz);
            _viewScaler = new ScaleTransform3D(sx, sy, sz);
            PART_Tiles.Transform = _viewScaler;
            InvalidateScroll();
        }

        /// <summary>
        /// Runs after every controller swap: first the viewport scale for the new layout, then the
        /// current selection, which the new controller does not yet know.
        /// </summary>
        private void InitController()
        {
            AnimateTileScale(_viewWidth, _viewHeight);
            _itemController.SetSelectedIndex(SelectedIndex);
        }

        private void AnimateTileScale(double width, double height)
        {
            // A zero dimension means the view has not been laid out yet.
            if (width == 0.0 || height == 0.0) return;
            double sx, sy, sz;
            _itemController.UpdateViewportSize(width, height, out sx, out sy, out sz);

            // The first time, the scaler is created already at the target values, so the view does
            // not grow from the identity scale. The animations below then run from those values to
            // the same values.
            if (_viewScaler == null)
            {
                _viewScaler = new ScaleTransform3D(sx, sy, sz);
                PART_Tiles.Transform = _viewScaler;
                InvalidateScroll();
            }
            // PS: Don't use the ToSeconds function. It rounds anything off to milliseconds.
            DoubleAnimation a1 = new DoubleAnimation(sx, TimeSpan.FromMilliseconds(1000));
            DoubleAnimation a2 = new DoubleAnimation(sy, TimeSpan.FromMilliseconds(1000));
            DoubleAnimation a3 = new DoubleAnimation(sz, TimeSpan.FromMilliseconds(1000));

            // Each animation starts from the property's current animated value, so a mode switch
            // in the middle of an animation continues smoothly from where it was.
            _viewScaler.BeginAnimation(ScaleTransform3D.ScaleXProperty, a1);
            _viewScaler.BeginAnimation(ScaleTransform3D.ScaleYProperty, a2);
            _viewScaler.BeginAnimation(ScaleTransform3D.ScaleZProperty, a3);
        }


        /// <summary>
        /// Zero alpha makes the colour channels irrelevant. Each item's `BackGeometry` uses this
        /// material, so the margin around a tile is invisible but can still be hit. Freezing the
        /// brush and the material lets every item share one instance.
        /// </summary>
        private void CreateTransparentMaterial()
        {
            SolidColorBrush transparent = new SolidColorBrush(Color.FromArgb(0, 255, 0, 0));
            RenderOptions.SetBitmapScalingMode(transparent, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetCachingHint(transparent, CachingHint.Cache);
            transparent.Freeze();
            _transparentMaterial = new DiffuseMaterial(transparent);
            _transparentMaterial.Freeze();
        }

        private void CreateHighlightModel()
        {
            SolidColorBrush white = new SolidColorBrush(Colors.White);
            RenderOptions.SetBitmapScalingMode(white, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetCachingHint(white, CachingHint.Cache);
            white.Freeze();
            DiffuseMaterial whiteMaterial = new DiffuseMaterial(white);
            whiteMaterial.Freeze();
            // The brush and material are frozen, but the model is not.
            _highlightModel = new GeometryModel3D(GetHighlightMesh(), whiteMaterial);
        }

        /// <summary>
        /// Fully opaque dark material on the solid back mesh; `colLight` is not used in the shown
        /// code.
        /// </summary>
        private void CreateBlueBackModel()
        {
            Color colDark = Color.FromArgb(255, 12, 37, 66);
            Color colLight = Color.FromArgb(255, 36, 174, 234);
            SolidColorBrush backBrush = new SolidColorBrush(colDark);
            RenderOptions.SetBitmapScalingMode(backBrush, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetCachingHint(backBrush, CachingHint.Cache);
            backBrush.Freeze();
            DiffuseMaterial backMaterial = new DiffuseMaterial(backBrush);
            backMaterial.Freeze();
            _blueBackModel = new GeometryModel3D(GetSolidBackMesh(), backMaterial);
        }

        /// <summary>
        /// The brush is left unfrozen because it must follow the live control. Style triggers
        /// driven by `IsMouseOverMe` then repaint the 3D button.
        /// </summary>
        private void CreateCloseButtonModel(Style closeButtonStyle)
        {
            _closeButton = new CloseButton();
            _closeButton.Style = closeButtonStyle;
            VisualBrush closeButtonBrush = new VisualBrush(_closeButton);
            RenderOptions.SetBitmapScalingMode(closeButtonBrush, BitmapScalingMode.HighQuality);
            RenderOptions.SetCachingHint(closeButtonBrush, CachingHint.Cache);
            DiffuseMaterial closeButtonMaterial = new DiffuseMaterial(closeButtonBrush);
            _closeButtonModel = new GeometryModel3D(GetCloseButtonMesh(), closeButtonMaterial);
        }

        // Every third pixel of every third row is blended with its neighbours
        // and written with an alpha that grows towards the bottom.
        private static ImageSource MakeReflectionImage(ImageSource img)
        {
            // Expects a `BitmapSource` whose colour pixels are laid out blue, green, red from byte
            // 0. Rows are read with stride `PixelWidth * bytesPerPixel`, with no padding.
            BitmapSource buf = img as BitmapSource;
            int bytesPerPixel = buf.Format.BitsPerPixel / 8;
            byte[] aimg = new byte[buf.PixelWidth * buf.PixelHeight * bytesPerPixel];
            int orig_stride = buf.PixelWidth * bytesPerPixel;
            buf.CopyPixels(aimg, orig_stride, 0);

            // Integer division drops the remainder, so a 100x100 source gives a 33x33 reflection.
            // The output is always `Bgra32`.
            int ref_width = buf.PixelWidth / 3; // 1/3rd resolution
            int ref_height = buf.PixelHeight / 3; // 1/3rd reflection
            byte[] aref = new byte[ref_width * ref_height * 4];
            int ref_stride = ref_width * 4;

            for (int ry = 0; ry < ref_height; ++ry)
            {
                double alphamodifier = ry / (double)ref_height;
                alphamodifier *= 100 / 255.0; // modify by 40%
                int cy = ry * 3;
                int crow = cy * orig_stride;
                int refcy = ry * ref_stride;
                for (int rx = 0; rx < ref_width; ++rx)
                {
                    int cx = rx * 3;
                    int blendcount = 1;
                    int red, green, blue;
                    // Sources with one or two bytes per pixel are copied as a single grey byte
                    // with no neighbour blending.
                    if (bytesPerPixel < 3)
                    {
                        byte grey = aimg[crow + cx * bytesPerPixel];
                        red = green = blue = grey;
                    }
                    else
                    {
                        int crgb = crow + cx * bytesPerPixel;
                        blue = aimg[crgb];
                        green = aimg[crgb + 1];
                        red = aimg[crgb + 2];
                        // Sums the sampled pixel and its up to 8 neighbours in a 3x3 block,
                        // clipped at the image edges, and `blendcount` counts how many were added.
                        // An interior pixel averages 9 samples. The corner at (0,0) averages 4:
                        // itself, its right neighbour and the two pixels below.
                        if (cy > 0)
                        {
                            int srgb = crgb - orig_stride;
                            blue += aimg[srgb];
                            green += aimg[srgb + 1];
                            red += aimg[srgb + 2];
                            blendcount += 1;
                            if (cx > 0)
                            {
                                srgb -= bytesPerPixel;
                                blue += aimg[srgb];
                                green += aimg[srgb + 1];
                                red += aimg[srgb + 2];
                                blendcount += 1;
                                srgb += bytesPerPixel;
                            }
                            if (cx < buf.PixelWidth - 1)
                            {
                                srgb += bytesPerPixel;
                                blue += aimg[srgb];
                                green += aimg[srgb + 1];
                                red += aimg[srgb + 2];
                                blendcount += 1;
                            }
                        }
                        {
                            int srgb = crgb;
                            if (cx > 0)
                            {
                                srgb -= bytesPerPixel;
                                blue += aimg[srgb];
                                green += aimg[srgb + 1];
                                red += aimg[srgb + 2];
                                blendcount += 1;
                                srgb += bytesPerPixel;
                            }
                            if (cx < buf.PixelWidth - 1)
                            {
                                srgb += bytesPerPixel;
                                blue += aimg[srgb];
                                green += aimg[srgb + 1];
                                red += aimg[srgb + 2];
                                blendcount += 1;
                            }
                        }
                        if (cy < buf.PixelHeight - 1)
                        {
                            int srgb = crgb + orig_stride;
                            blue += aimg[srgb];
                            green += aimg[srgb + 1];
                            red += aimg[srgb + 2];
                            blendcount += 1;
                            if (cx > 0)
                            {
                                srgb -= bytesPerPixel;
                                blue += aimg[srgb];
                                green += aimg[srgb + 1];
                                red += aimg[srgb + 2];
                                blendcount += 1;
                                srgb += bytesPerPixel;
                            }
                            if (cx < buf.PixelWidth - 1)
                            {
                                srgb += bytesPerPixel;
                                blue += aimg[srgb];
                                green += aimg[srgb + 1];
                                red += aimg[srgb + 2];
                                blendcount += 1;
                            }
                        }
                    }

                    // Writes B, G, R, A in `Bgra32` order. The alpha, 255 times the modifier, runs
                    // from 0 up to just under 100.
                    aref[refcy] = (byte)(blue / blendcount);
                    aref[refcy + 1] = (byte)(green / blendcount);
                    aref[refcy + 2] = (byte)(red / blendcount);
                    aref[refcy + 3] = (byte)(alphamodifier * 255.0);
                    refcy += 4;
                }
            }

            WriteableBitmap refimg = new WriteableBitmap(ref_width, ref_height, buf.DpiX, buf.DpiY, PixelFormats.Bgra32, null);
            refimg.WritePixels(new Int32Rect(0, 0, ref_width, ref_height), aref, ref_stride, 0);
            return refimg;
        }

        /// <summary>
        /// Linear scan of the list; while `_itemMap` and `_items` agree it answers the same as
        /// `FindItem`.
        /// </summary>
        public bool HasItem(int id) {
            return _items.Find(item => item.Id == id) != null;
        }
        /// <summary>
        /// The id must exist, or the dictionary indexer throws `KeyNotFoundException`. The new item
        /// takes the old one's list slot and map key. The old model and title are detached before
        /// `Dispose`, and the new model is added at the end of `PART_Tiles`.
        /// </summary>
        public void ReplaceItem(int id, ACatalogItem aitem, ImageSource initialImage) {
            CatalogItem citem = (CatalogItem)aitem;
            CatalogItem previtem = _itemMap[id];
            int index = _items.IndexOf(previtem);
            _items[index] = citem;
            _itemMap[id] = citem;
            PART_Tiles.Children.Remove(previtem.Model);
            if (previtem.TitleItem != null) ReleaseTitle(previtem);
            previtem.Dispose();
            PopulateItemModel(citem, initialImage);
            PART_Tiles.Children.Add(citem.Model);

	        if (_itemController != null) 
            {
		        // The controller places the new item, and `Kick` is called here, which
		        // `AppendItem` does not do.
		        _itemController.InitializeItem(citem);
		        _itemController.Kick();
	        }

	        // If the replaced slot was selected, the selection is reset to -1 first. `SelectItem`
	        // then moves the new model to the front and informs the delegate, and
	        // `SetSelectedIndex` pushes the index back to the controller.
	        if (SelectedIndex == index) 
            {
		        SelectedIndex = -1;
		        SelectItem(citem);
		        SetSelectedIndex(index);
	        }

	        InvalidateScroll();
        }
        /// <summary>
        /// Items listed in `id_perm` come first in that order, and the rest follow in their
        /// previous relative order. Trace for [A1,B2,C3,D4] with perm [3,1]: the result is C, A, B,
        /// D. `List.Sort` is not stable, which is why the snapshot `order` breaks ties between
        /// unlisted items. Each comparison calls `IndexOf` and scans both lists.
        /// </summary>
        public void PermuteItems(List<int> id_perm) 
        {
            _itemController.SetSelectedIndex(-1);
            List<CatalogItem> order = new List<CatalogItem>(_items);
            _items.Sort((item1, item2) =>
            {
                int i1 = id_perm.IndexOf(item1.Id);
                int i2 = id_perm.IndexOf(item2.Id);
                if (i1 == -1 && i2 == -1) return order.IndexOf(item1) - order.IndexOf(item2);
                if (i1 == -1) return 1;
                if (i2 == -1) return -1;
                return i1 - i2;
            });

	        // Puts the selected item's new position back into both indexes; with no selected item,
	        // `IndexOf(null)` gives -1.
	        SetSelectedIndex(_items.IndexOf(SelectedItem as CatalogItem));
	        InvalidateScroll();
        }
        /// <summary>
        /// Build order matters. The item goes into the list and map, its geometry is built, its
        /// model joins the scene, and then the controller positions it. `Dictionary.Add` throws for
        /// an id already present.
        /// </summary>
        public void AppendItem(ACatalogItem aitem, ImageSource initialImage) {
            CatalogItem citem = (CatalogItem)aitem;
            _items.Add(citem);
            _itemMap.Add(citem.Id, citem);
            PopulateItemModel(citem, initialImage);
            PART_Tiles.Children.Add(citem.Model);

            if (_itemController != null) 
            {
                _itemController.InitializeItem(citem);
            }

            InvalidateScroll();
        }

        /// <summary>
        /// An unknown id is ignored. The model is detached only if geometry was built before, then
        /// rebuilt for the new image and re-added at the end of the children.
        /// </summary>
        public void SetItemImage(int id, ImageSource image) {
            ACatalogItem aitem = FindItem(id);
            if (aitem == null) return;

            CatalogItem citem = (CatalogItem)aitem;
	        if (citem.MainGeometry != null) 
            {
		        PART_Tiles.Children.Remove(citem.Model);
	        }
            PopulateItemModel(citem, image);
	        PART_Tiles.Children.Add(citem.Model);

	        if (_itemController != null) 
            {
		        _itemController.InitializeItem(citem);
	        }

	        InvalidateScroll();
        }
        /// <summary>
        /// Both scroll values belong to the controller; changes to them reach bindings only through
        /// `InvalidateScroll`.
        /// </summary>
        public int LastScrollableIndex { get { return _itemController.GetLastScrollableIndex(); } }
        public int ScrollIndex 
        {
            get { return _itemController.GetScrollIndex(); }
            set { _itemController.SetScrollIndex(value); }
        }
        /// <summary>
        /// Updates both selection indexes together; callers elsewhere sometimes set the controller
        /// alone on purpose, as a temporary -1.
        /// </summary>
        public void SetSelectedIndex(int index)
        {
            SelectedIndex = index;
            _itemController.SetSelectedIndex(index);
        }
        #endregion

        /// <summary>
        /// Must run before any item is given `imgBack`, since `PopulateItemModel` matches that
        /// exact instance. The icon is shrunk to 0.2 and moved 0.01 toward the viewer so it sits in
        /// front of the background. It then turns from 0 to -360 degrees about the z axis every 2
        /// seconds, forever. Because the translation is only along z and the rotation comes last,
        /// the icon spins in place at the centre.
        /// </summary>
        public void SetLoadingImage(ImageSource imgBack, ImageSource imgIcon)
        {
            _loadingImg = imgBack;
            _loadingImgIcon = imgIcon;
            GeometryModel3D backImg = CreateMainGeometry(imgBack);
            Material frontMaterial = CreateMainMaterial(imgIcon);
            GeometryModel3D frontImg = new GeometryModel3D(GetMesh(), frontMaterial);
            ScaleTransform3D scale = new ScaleTransform3D(0.2, 0.2, 1);
            TranslateTransform3D translate = new TranslateTransform3D(0, 0, 0.01);
            AxisAngleRotation3D rot = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);
            DoubleAnimation rotate = new DoubleAnimation(0, -360, TimeSpan.FromMilliseconds(2000));
            rotate.RepeatBehavior = RepeatBehavior.Forever;
            rotate.Freeze();
            rot.BeginAnimation(AxisAngleRotation3D.AngleProperty, rotate);
            Transform3DGroup transform = new Transform3DGroup();
            transform.Children.Add(scale);
            transform.Children.Add(translate);
            transform.Children.Add(new RotateTransform3D(rot));
            frontImg.Transform = transform;

            Model3DGroup both = new Model3DGroup();
            both.Children.Add(backImg);
            both.Children.Add(frontImg);
            _loadingMainGeom = both;
            // The reflection is built from the background image only, so the spinning icon has no
            // reflection.
            _loadingRefGeom = CreateReflectionGeometry(imgBack);
        }

        /// <summary>
        /// Building the materials once means the reflection pixels for this image are computed only
        /// once, however many items show it.
        /// </summary>
        public void SetNotAvailImage(ImageSource img)
        {
            _notAvailImg = img;
            _notAvailMainMaterial = CreateMainMaterial(img);
            _notAvailRefMaterial = CreateReflectionMaterial(img);
        }

        /// <summary>
        /// Returns a scale for the unit quad so the image keeps its aspect ratio. The longer side
        /// fills one unit unless the image is nearly square, in which case both sides shrink by
        /// 1.3. Traces: 200x100 (aspect 2) gives (1, 0.5). 110x100 (aspect 1.1) gives about (0.769,
        /// 0.699). 100x200 gives (0.5, 1). A square image takes the second branch and gives (0.769,
        /// 0.769).
        /// </summary>
        private static Transform3D ScaleToFitInGeometry(ImageSource img)
        {
            double aspect = img.Width / img.Height;
            if (img.Width > img.Height)
            {
                // if it's a wide image, scale it down to both tile dimensions
                const double bigzoom = 1.3;
                // if it's a nearly square image, shrink it by "bigzoom",
                // otherwise make the tile as large as possible
                if (aspect < 1.2)
                {
                    // tall tile
                    return new ScaleTransform3D(1.0 / bigzoom, 1.0 / (aspect * bigzoom), 1.0);
                }
                else
                {
                    // wide tile
                    return new ScaleTransform3D(1.0, 1.0 / aspect, 1.0);
                }
            }
            else
            {
                // if it's a tall image, scale it down to both tile dimensions
                const double bigzoom = 1.3;
                // if it's a nearly square image, shrink it by "bigzoom",
                // otherwise make the tile as large as possible
                if (1.0 / aspect < 1.2)
                {
                    // tall tile
                    return new ScaleTransform3D(aspect / bigzoom, 1.0 / bigzoom, 1.0);
                }
                else
                {
                    // wide tile
                    return new ScaleTransform3D(aspect, 1.0, 1.0);
                }
            }
        }

        /// <summary>
        /// Builds the same spinning group as `SetLoadingImage`, but new for each item, so each
        /// loading tile has its own running animation. It is left unfrozen because it is animated.
        /// It reads `_loadingImg` and `_loadingImgIcon`, so `SetLoadingImage` must have run first.
        /// </summary>
        private Model3D CreateLoadingGeometry()
        {
            GeometryModel3D backImg = CreateMainGeometry(_loadingImg);
            Material frontMaterial = CreateMainMaterial(_loadingImgIcon);
            GeometryModel3D frontImg = new GeometryModel3D(GetMesh(), frontMaterial);
            ScaleTransform3D scale = new ScaleTransform3D(0.2, 0.2, 1);
            TranslateTransform3D translate = new TranslateTransform3D(0, 0, 0.01);
            AxisAngleRotation3D rot = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);
            DoubleAnimation rotate = new DoubleAnimation(0, -360, TimeSpan.FromMilliseconds(2000));
            rotate.RepeatBehavior = RepeatBehavior.Forever;
            rotate.Freeze();
            rot.BeginAnimation(AxisAngleRotation3D.AngleProperty, rotate);
            Transform3DGroup transform = new Transform3DGroup();
            transform.Children.Add(scale);
            transform.Children.Add(translate);
            transform.Children.Add(new RotateTransform3D(rot));
            frontImg.Transform = transform;

            return new Model3DGroup { Children = { backImg, frontImg } };
        }

        /// <summary>
        /// Combines the shared frozen mesh with a fit transform and freezes the result, so the
        /// model cannot be changed afterwards.
        /// </summary>
        private static GeometryModel3D CreateMainGeometry(Material material, ImageSource img)
        {
            GeometryModel3D g = new GeometryModel3D(GetMesh(), material);
            g.Transform = ScaleToFitInGeometry(img);
            g.Freeze();
            return g;
        }
        /// <summary>
        /// Uses the same fit scale as the main image. Scaling about the origin keeps the reflection
        /// attached: with a y scale of 0.5, the main image's bottom edge is at -0.25 and the
        /// reflection spans -0.25 to -0.75.
        /// </summary>
        private static GeometryModel3D CreateReflectionGeometry(Material material, ImageSource img)
        {
            GeometryModel3D g = new GeometryModel3D(GetRefMesh(), material);
            g.Transform = ScaleToFitInGeometry(img);
            g.Freeze();
            return g;
        }
        /// <summary>
        /// Frozen so the brush and material can be shared and rendered without change tracking.
        /// </summary>
        private static Material CreateMainMaterial(ImageSource img)
        {
            ImageBrush brush = new ImageBrush(img);
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);
            RenderOptions.SetCachingHint(brush, CachingHint.Cache);
            brush.Freeze();
            DiffuseMaterial material = new DiffuseMaterial(brush);
            material.Freeze();
            return material;
        }
        /// <summary>
        /// Nearest-neighbour scaling is used because the source is already reduced to a third by
        /// `MakeReflectionImage`.
        /// </summary>
        private static Material CreateReflectionMaterial(ImageSource img)
        {
            ImageBrush brush = new ImageBrush(MakeReflectionImage(img));
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetCachingHint(brush, CachingHint.Cache);
            brush.Freeze();
            DiffuseMaterial material = new DiffuseMaterial(brush);
            material.Freeze();
            return material;
        }
        private static GeometryModel3D CreateMainGeometry(ImageSource img)
        {
            Material material = CreateMainMaterial(img);
            return CreateMainGeometry(material, img);
        }
        /// <summary>
        /// Computes a fresh reflection bitmap on every call, unlike the cached materials for the
        /// not-available image.
        /// </summary>
        private static GeometryModel3D CreateReflectionGeometry(ImageSource img)
        {
            Material material = CreateReflectionMaterial(img);
            return CreateReflectionGeometry(material, img);
        }


        /// <summary>
        /// Chooses geometry by the image's reference: the loading image, the not-available image,
        /// or any other. It then builds the hit-testable back and wires the item's transforms.
        /// `ReplaceItem` and `SetItemImage` call it again on existing items, so the transform setup
        /// must cope with being run again.
        /// </summary>
        private void PopulateItemModel(CatalogItem item, ImageSource img)
        {
            item.ImageWidth = img.Width;
            item.ImageHeight = img.Height;
            item.ImageSource = img;

            if (img == _loadingImg)
            {
                item.MainGeometry = CreateLoadingGeometry();
                item.RefGeometry = _loadingRefGeom;
            }
            else if (img == _notAvailImg)
            {
                item.MainGeometry = CreateMainGeometry(_notAvailMainMaterial, img);
                item.RefGeometry = CreateReflectionGeometry(_notAvailRefMaterial, img);
            }
            else
            {
                item.MainGeometry = CreateMainGeometry(img);
                item.RefGeometry = CreateReflectionGeometry(img);
            }

            // Create Back
            //
            item.BackGeometry = new GeometryModel3D(GetSolidBackMesh(), _transparentMaterial);
            // The transparent back covers the tile plus the highlight margin at z -0.01, behind
            // the image at z 0. `HitTest` matches it, so clicks in the margin select the item.
            item.BackGeometry.Freeze();

            // Create CloseButton group
            // Order of transforms:
            // 1. Translation (to select balancing item) -> (item-specific)
            // 2. Scale (animated upon selecting) -> (item-specific)
            // 3. Translation -> 0.75 (to stick close to an outside corner)
            // 5. RotateTransform -> (item-specific)
            {
            // Cleared first so that rebuilding on an image change does not pile up old linkages.
            item.LinkedTransforms.Clear();
            Transform3DGroup t1 = new Transform3DGroup();
            Transform3DGroup t2 = new Transform3DGroup();
            Transform3DGroup t3 = new Transform3DGroup();
            Transform3DGroup t4 = new Transform3DGroup();

            // One rotation instance is shared by all four groups below, so turning the item turns
            // its image, title and close button together.
            RotateTransform3D rot = new RotateTransform3D(item.Rotation);
            // all higher transform nodes: rotate that node and below
            t1.Children.Add(rot);
            t1.Children.Add(item.Scale);
            t1.Children.Add(item.Translation);

            item.Zoom.Transform = t1;

            // the model spans from (-0.5, -0.5, 0) to (.5, .5, 0)
            ScaleTransform3D closeButtonExtraScale = new ScaleTransform3D();
            TranslateTransform3D closeButtonTranslate = new TranslateTransform3D();
            Point3D closeButtonZoomPos = new Point3D(0.75, 0.55, 0);
            // The close button group never includes `item.Scale` directly; its extra scale and
            // translation are handed to this linkage object instead. That object is kept in
            // `item.LinkedTransforms`.
            ScaledTranslate setCloseButtonZoomPos = new ScaledTranslate(item.Scale, 0.2, closeButtonZoomPos, closeButtonExtraScale, closeButtonTranslate);
            item.LinkedTransforms.Add(setCloseButtonZoomPos);
            
            t2.Children.Add(rot);
            t2.Children.Add(closeButtonExtraScale);
            t2.Children.Add(item.Translation);
            // This translation comes after the item translation, so it is neither rotated nor
            // scaled.
            t2.Children.Add(closeButtonTranslate);

            item.CloseButtonGroup.Transform = t2;

            // Create Title
            ScaleTransform3D titleExtraScale = new ScaleTransform3D();
            TranslateTransform3D titleTranslate = new TranslateTransform3D();
            // Title anchor below the image centre, handed to its own linkage in the same way as
            // the close button's.
            Point3D titleZoomPos = new Point3D(0, -0.95, 0);
            ScaledTranslate setTitleZoomPos = new ScaledTranslate(item.Scale, 0.2, titleZoomPos, titleExtraScale, titleTranslate);
            item.LinkedTransforms.Add(setTitleZoomPos);
            
            t3.Children.Add(rot);
            t3.Children.Add(titleExtraScale);
            t3.Children.Add(item.Translation);
            t3.Children.Add(titleTranslate);

            item.TitleGroup.Transform = t3;

            // Create CloseButton/Title/Image group
            // Order of transforms:
            // 1. Translation (to select balancing item) -> (item-specific)
            // 2. Scale (animated upon selecting) -> (item-specific)
            // 3. Translation -> 0.75 (to stick close to an outside corner)
            // 5. RotateTransform -> (item-specific)
            ScaleTransform3D imageExtraScale = new ScaleTransform3D();
            // `setImageZoomPos` below takes `imageExtraScale`, the scale this object is given, as
            // its input scale. It is also added after it in `LinkedTransforms`.
            XYAspectScaler setImageScale = new XYAspectScaler(item.Scale, imageExtraScale, 0.62, 0.3);
            TranslateTransform3D imageTranslate = new TranslateTransform3D();
            // my center of reference is not the center of the image; it's the top of the title
            Point3D imageZoomPos = new Point3D(0, -0.1, 0);
            ScaledTranslate setImageZoomPos = new ScaledTranslate(imageExtraScale, 0, imageZoomPos, null, imageTranslate);
            item.LinkedTransforms.Add(setImageScale);
            item.LinkedTransforms.Add(setImageZoomPos);
            
            t4.Children.Add(rot);
            t4.Children.Add(imageExtraScale); // should follow rotation
            t4.Children.Add(item.Translation); // should not be scaled, but rotated
            t4.Children.Add(imageTranslate); // should not be scaled nor rotated

            item.ImageGroup.Transform = t4;
            }
        }

        /// <summary>
        /// Merges any number of invalidations in one dispatcher turn into a single pair of
        /// notifications; for example, 100 `AppendItem` calls produce one pair.
        /// </summary>
        private bool _isScrollInvalidated = false;
        private void InvalidateScroll()
        {
            if (!_isScrollInvalidated)
            {
                _isScrollInvalidated = true;
                Dispatcher.BeginInvoke((Action)delegate()
                {
                    // The flag is cleared before raising, so a handler that changes the catalog
                    // can schedule another notification.
                    _isScrollInvalidated = false;
                    if (PropertyChanged != null) 
                    {
                        PropertyChanged("LastScrollableIndex");
                        PropertyChanged("ScrollIndex");
                    }
                });
            }
        }

        /// <summary>
        /// Z plane of the images. The meshes below are built lazily into static fields and frozen,
        /// so all items and all controller instances share them.
        /// </summary>
        static double s_mainZ = 0.0;
        static MeshGeometry3D s_mesh;
        /// <summary>
        /// The quad spans -0.5..0.5 on both axes, one unit per side. Texture v is flipped, v=1 at
        /// y=-0.5, because image rows grow downward while y grows upward.
        /// </summary>
        private static MeshGeometry3D GetMesh()   // 0.5 X 0.5 main image
        {
            if (s_mesh == null)
            {
                MeshGeometry3D mesh = new MeshGeometry3D();
                mesh.TriangleIndices = new Int32Collection(new int[] { 0, 1, 2, 2, 3, 0 });
                mesh.TextureCoordinates = new PointCollection(new Point[] {
                    new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) });
                mesh.Positions = new Point3DCollection(new Point3D[] {
                    new Point3D(-0.5, -0.5, s_mainZ), new Point3D( 0.5, -0.5, s_mainZ),
                    new Point3D( 0.5,  0.5, s_mainZ), new Point3D(-0.5,  0.5, s_mainZ)
                });
                mesh.Freeze();
                s_mesh = mesh;
            }
            return s_mesh;
        }
        static MeshGeometry3D s_refMesh;
        /// <summary>
        /// Hangs from y -0.5 to -1.5, directly under the main quad, with texture v=1 at the upper
        /// edge, so the image appears mirrored. The reflection's last row, which has the highest
        /// alpha, touches the image, and alpha fades out downward. The reversed index order keeps
        /// the triangles counter-clockwise as seen from +z, so they face the viewer like the main
        /// quad.
        /// </summary>
        private static MeshGeometry3D GetRefMesh()   // 0.5 X 0.5 reflection image
        {
            if (s_refMesh == null)
            {
                MeshGeometry3D mesh = new MeshGeometry3D();
                mesh.TriangleIndices = new Int32Collection(new int[] { 2, 1, 0, 0, 3, 2 });
                mesh.TextureCoordinates = new PointCollection(new Point[] {
                    new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) });
                mesh.Positions = new Point3DCollection(new Point3D[] {
                    new Point3D(-0.5, -0.5, s_mainZ), new Point3D( 0.5, -0.5, s_mainZ),
                    new Point3D( 0.5, -1.5, s_mainZ), new Point3D(-0.5, -1.5, s_mainZ)
                });
                mesh.Freeze();
                s_refMesh = mesh;
            }
            return s_refMesh;
        }
        static MeshGeometry3D s_titMesh;
        /// <summary>
        /// The quad spans y -1..0, so its top edge is at the origin. `CreateTitleItem` scales first
        /// and then moves it by -0.52, which keeps the top edge just below the image at any title
        /// size.
        /// </summary>
        private static MeshGeometry3D GetTitMesh()   // 0.5 X 0.5 title block
        {
            if (s_titMesh == null)
            {
                MeshGeometry3D mesh = new MeshGeometry3D();
                mesh.TriangleIndices = new Int32Collection(new int[] { 0, 1, 2, 2, 3, 0 });
                mesh.TextureCoordinates = new PointCollection(new Point[] {
                    new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) });
                mesh.Positions = new Point3DCollection(new Point3D[] {
                    new Point3D(-0.5, -1.0, s_mainZ), new Point3D( 0.5, -1.0, s_mainZ),
                    new Point3D( 0.5,  0.0, s_mainZ), new Point3D(-0.5,  0.0, s_mainZ)
                });
                mesh.Freeze();
                s_titMesh = mesh;
            }
            return s_titMesh;
        }
        static MeshGeometry3D s_closeButtonMesh;
        private static MeshGeometry3D GetCloseButtonMesh()
        {
            if (s_mesh == null)
            {
                // `Rect` takes x, y, width, height, so the quad spans x 0.55..0.75 and y
                // 0.35..0.55. That places it just right of the image's upper part, at z 0.01 in
                // front of it.
                Rect meshBounds = new Rect(0.55, 0.35, 0.20, 0.20); // -0.5..0.5, up = pos
                MeshGeometry3D mesh = new MeshGeometry3D();
                mesh.TriangleIndices = new Int32Collection(new int[] { 0, 1, 2, 2, 3, 0 });
                mesh.TextureCoordinates = new PointCollection(new Point[] {
                    new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) });
                mesh.Positions = new Point3DCollection(new Point3D[] {
                    new Point3D(meshBounds.Left, meshBounds.Top, 0.01), new Point3D(meshBounds.Right, meshBounds.Top, 0.01),
                    new Point3D(meshBounds.Right, meshBounds.Bottom, 0.01), new Point3D(meshBounds.Left, meshBounds.Bottom, 0.01)
                });
                mesh.Freeze();
                s_closeButtonMesh = mesh;
            }
            return s_closeButtonMesh;
        }

        private static MeshGeometry3D s_highlightMesh;
        /// <summary>
        /// Builds four bars around the quad enlarged by `HighlightMargin`. Each bar is centred on
        /// that margin line and is twice `HighlightWidth` thick. The left and right bars run the
        /// full height, so they overlap the top and bottom bars at the corners. Trace with margin
        /// 0.05 and width 0.01: the top bar spans y 0.54..0.56 and x -0.56..0.56.
        /// </summary>
        private static MeshGeometry3D GetHighlightMesh()
        {
            if (s_highlightMesh == null)
            {
                Thickness margin = CatalogItem.HighlightMargin;
                Thickness width = CatalogItem.HighlightWidth;
                const double z = -0.01;
                MeshGeometry3D mesh = new MeshGeometry3D();
                int[] indices = {
                    0, 1, 2, 2, 3, 0,
                    4, 5, 6, 6, 7, 4,
                    8, 9, 10, 10, 11, 8,
                    12, 13, 14, 14, 15, 12};
                mesh.TriangleIndices = new Int32Collection(indices);
                Point[] b = {
                    new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0),
                    new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0),
                    new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0),
                    new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0),
                };
                mesh.TextureCoordinates = new PointCollection(b);
                Point3D[] p = {
                    // top
                    new Point3D(-0.5 - margin.Left - width.Left, 0.5 + margin.Top - width.Top, z),
                    new Point3D(0.5 + margin.Right + width.Right, 0.5 + margin.Top - width.Top, z),
                    new Point3D(0.5 + margin.Right + width.Right, 0.5 + margin.Top + width.Top, z),
                    new Point3D(-0.5 - margin.Left - width.Left, 0.5 + margin.Top + width.Top, z),
                    // bottom
                    new Point3D(-0.5 - margin.Left - width.Left, -0.5 - margin.Bottom - width.Bottom, z),
                    new Point3D(0.5 + margin.Right + width.Right, -0.5 - margin.Bottom - width.Bottom, z),
                    new Point3D(0.5 + margin.Right + width.Right, -0.5 - margin.Bottom + width.Bottom, z),
                    new Point3D(-0.5 - margin.Left - width.Left, -0.5 - margin.Bottom + width.Bottom, z),
                    // left
                    new Point3D(-0.5 - margin.Left - width.Left, -0.5 - margin.Bottom - width.Bottom, z),
                    new Point3D(-0.5 - margin.Left + width.Left, -0.5 - margin.Bottom - width.Bottom, z),
                    new Point3D(-0.5 - margin.Left + width.Left, 0.5 + margin.Top + width.Top, z),
                    new Point3D(-0.5 - margin.Left - width.Left, 0.5 + margin.Top + width.Top, z),
                    // right
                    new Point3D(0.5 + margin.Right - width.Right, -0.5 - margin.Bottom - width.Bottom, z),
                    new Point3D(0.5 + margin.Right + width.Right, -0.5 - margin.Bottom - width.Bottom, z),
                    new Point3D(0.5 + margin.Right + width.Right, 0.5 + margin.Top + width.Top, z),
                    new Point3D(0.5 + margin.Right - width.Right, 0.5 + margin.Top + width.Top, z),
                };
                mesh.Positions = new Point3DCollection(p);
                mesh.Freeze();
                s_highlightMesh = mesh;
            }
            return s_highlightMesh;
        }

        private static MeshGeometry3D s_solidBackMesh;
        /// <summary>
        /// The unit quad grown by `HighlightMargin` on each side, at the same z as the highlight.
        /// It is shared by the blue back and every item's transparent back.
        /// </summary>
        private static MeshGeometry3D GetSolidBackMesh()
        {
            if (s_solidBackMesh == null)
            {
                Thickness margin = CatalogItem.HighlightMargin;
                const double z = -0.01;
                MeshGeometry3D mesh = new MeshGeometry3D();
                int[] indices = {
                    0, 1, 2, 2, 3, 0 };
                mesh.TriangleIndices = new Int32Collection(indices);
                Point[] b = {
                    new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) };
                mesh.TextureCoordinates = new PointCollection(b);
                Point3D[] p = {
                    new Point3D(-0.5 - margin.Left, -0.5 - margin.Bottom, z),
                    new Point3D(0.5 + margin.Right, -0.5 - margin.Bottom, z),
                    new Point3D(0.5 + margin.Right, 0.5 + margin.Top, z),
                    new Point3D(-0.5 - margin.Left, 0.5 + margin.Top, z) };
                mesh.Positions = new Point3DCollection(p);
                mesh.Freeze();
                s_solidBackMesh = mesh;
            }
            return s_solidBackMesh;
        }

        /// <summary>
        /// Brings the item's model to the front and leaves the index update and events to the
        /// delegate.
        /// </summary>
        public void SelectItem(ACatalogItem item)
        {
            SelectedItem = item;
            _ctrlDelegate.SelectItem(item);
        }
        public void FireSelectedItemChangedIfNecessary()
        {
            _ctrlDelegate.FireSelectedItemChangedIfNecessary();
        }
        /// <summary>
        /// Sets item and index together without informing the delegate. A null or unknown item
        /// gives index -1.
        /// </summary>
        public void SelectItemNoEvent(ACatalogItem item)
        {
            SelectedItem = item;
            SetSelectedIndex(IndexOf(item));
        }
        public void SelectFirstItemNoEvent()
        {
            // An empty catalog gives a null item and index -1.
            SelectItemNoEvent(GetItemAt(0));
        }

        private TitleItem CreateTitleItem()
        {
            // Each call creates a new element from the template. The `VisualBrush` tracks it live,
            // so a later change of `DataContext` in `MakeTitle` repaints the texture without
            // rebuilding it.
            FrameworkElement content = (FrameworkElement) _titleTemplate.LoadContent();
            
            VisualBrush brush = new VisualBrush(content);
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);
            RenderOptions.SetCachingHint(brush, CachingHint.Cache);

            DiffuseMaterial material = new DiffuseMaterial(brush);
            GeometryModel3D geometry = new GeometryModel3D(GetTitMesh(), material);
            // Starts as the identity; `MakeTitle` sets the real size once the content has been
            // measured.
            ScaleTransform3D scale = new ScaleTransform3D();
            Transform3DGroup transform = new Transform3DGroup();
            TranslateTransform3D translate = new TranslateTransform3D(0, -0.52, 0);
            transform.Children.Add(scale);
            transform.Children.Add(translate);
            geometry.Transform = transform;

            TitleItem item = new TitleItem
            {
                Geometry = geometry,
                Content = content,
                Scale = scale
            };
            return item;
        }

		/// <summary>
		/// Takes a pooled title or creates one, binds it to the item's title and sizes it later on
		/// the dispatcher before calling `onReady`. The geometry is not added to the scene here;
		/// that is left to the caller.
		/// </summary>
		public void MakeTitle(ACatalogItem aitem, Action onReady)
		{
			TitleItem titleItem;
			if (_titleCache.Count != 0)
			{
				titleItem = _titleCache[_titleCache.Count - 1];
				_titleCache.RemoveAt(_titleCache.Count - 1);
			}
			else
			{
				titleItem = CreateTitleItem();
			}

			CatalogItem item = (CatalogItem)aitem;
			titleItem.Content.DataContext = item.Title;
			titleItem.Content.MaxWidth = ACatalogItem.TitleMaxWidth;
			titleItem.Content.MaxHeight = 105.0 * 0.304;
			item.TitleItem = titleItem;

            // We figure out the width after the element is assigned data and content.
            // Otherwise the UIElement is degenerate and has zero size.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, 
                (Action)delegate
                {
                    // If the title was released or replaced before this callback ran, the callback
                    // stops, so it never resizes or reports a visual that is no longer this
                    // item's.
                    if (item.TitleItem != titleItem) return;
                    titleItem.Content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // Converts the measured size into scene units relative to the font row height.
                    // Trace with `TitleScale` s, width 200 and row height 20: ScaleX becomes 10 *
                    // s.
                    titleItem.Scale.ScaleX = ACatalogItem.TitleScale * titleItem.Content.DesiredSize.Width / ACatalogItem.TitleRowFontHeight;
                    titleItem.Scale.ScaleY = ACatalogItem.TitleScale * titleItem.Content.DesiredSize.Height / ACatalogItem.TitleRowFontHeight;
                    titleItem.IsReady = true;
                    onReady();
                });
		}

        /// <summary>
        /// Callers check that `TitleItem` is not null before calling. The visual returns to the
        /// pool, its geometry is detached from the item's model, and `IsReady` is cleared. Clearing
        /// `item.TitleItem` also makes any pending `MakeTitle` callback for it stop.
        /// </summary>
        public void ReleaseTitle(ACatalogItem aitem)
        {
            CatalogItem item = (CatalogItem) aitem;
            _titleCache.Add(item.TitleItem);
            item.Model.Children.Remove(item.TitleItem.Geometry);
            item.TitleItem.IsReady = false;
            item.TitleItem = null;
        }
    }
}
