/*
 * Lays out catalog items as a horizontal carousel: the selected item sits at x 0 enlarged to 1.7,
 * and its neighbors fan out left and right, narrowed and with growing spacing. Key, wheel, click
 * and drag input becomes either a returned index or a SelectItem request to the delegate, and
 * SetSelectedIndex then schedules a layout. InvalidateLayout merges many requests into one
 * DoLayout queued on the dispatcher. Items near the range of recent selections are animated and
 * farther ones are set directly. When the selected item's slide finishes, the range is reset,
 * images around the selection are requested and the delegate is told the selection may have
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Ink;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Threading;

namespace Talrotro.YayControl.Catalog2D
{
    class CarouselItemController : ICatalogItemController, IDisposable
    {
        /// <summary>
        /// Horizontal scale given to each non-selected item; its reciprocal, about 1.333, is also
        /// the first gap between neighbors in DoLayout.
        /// </summary>
        internal static double NEIGHBOR_SQUISH = 0.75;
        /// <summary>
        /// Accumulated horizontal drag distance, in the units of the drag deltas, that triggers one
        /// step of scrolling.
        /// </summary>
        private const double _dragOffsetThreshold = 100;

        private IList<CatalogItem> _items;
        private ICatalogItemControllerDelegate _ctrlDelegate;
        private Dispatcher _dispatcher;
        /// <summary>
        /// -1 means no selection; DoLayout and the image preloads treat any negative index as
        /// nothing selected.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// Together with _selectUpperBound, records the lowest and highest index selected since the
        /// last completed selection slide, with -1 meaning unset; DoLayout widens the range and
        /// uses it to choose which items to animate.
        /// </summary>
        private int _selectLowerBound = -1;
        private int _selectUpperBound = -1;
        /// <summary>
        /// Layout time summed across DoLayout calls for the trace output; cleared when a selection
        /// slide completes.
        /// </summary>
        private int _accumMilliseconds;
        /// <summary>
        /// Last scale computed by UpdateViewportSize; it sets how many items on each side get image
        /// requests.
        /// </summary>
        private double _scale;
        private bool _showTitles;
        private bool _degrade;
        /// <summary>
        /// True while a DoLayout is queued, so further invalidations do not queue another.
        /// </summary>
        private bool _isLayoutInvalid;
        private double _dragOffset;
        private bool _isDisposed;
        /// <summary>
        /// True until the first DoLayout runs; it decides how InitializeItem positions an item and
        /// which image request DoLayout makes.
        /// </summary>
        private bool _isFirst = true;

        public CarouselItemController(IList<CatalogItem> items, ICatalogItemControllerDelegate ctrlDelegate, Dispatcher dispatcher, bool showTitles)
        {
            _items = items;
            _ctrlDelegate = ctrlDelegate;
            _dispatcher = dispatcher;
            _showTitles = showTitles;

            // _isFirst is still true here, so initializing the starting items queues no layout.
            foreach (CatalogItem item in _items)
            {
                this.InitializeItem(item);
            }
        }
        #region ICatalogItemController Members

        public bool ShowTitles { get { return _showTitles; } set { _showTitles = value; } }
        
        public void Kick()
        {
            this.InvalidateLayout();
        }
        public void InitializeItem(CatalogItem item)
        {
            // Squish is inserted at Translation's position, ahead of it, and only when absent, so
            // initializing the same item again does not add a second squish.
            if (!item.ZoomGroup.Children.Contains(item.Squish))
            {
                item.ZoomGroup.Children.Insert(item.ZoomGroup.Children.IndexOf(item.Translation), item.Squish);
            }

            // Clearing the close button, title and image children and leaving only MainGeometry in
            // Zoom strips content the item may carry from another layout.
            item.CloseButton.Children.Clear();
            item.TitleVisual.Children.Clear();
            item.Image.Children.Clear();
            item.Zoom.Children.Clear();
            item.Zoom.Children.Add(item.MainGeometry);

            // Starting items just call ResetTranslationY; items initialized after the first layout
            // instead queue a new layout so they get positioned.
            if (_isFirst)
            {
                item.ResetTranslationY();
            }
            else
            {
                this.InvalidateLayout();
            }
        }
        public void SetSelectedIndex(int index)
        {
            _selectedIndex = index;

            this.InvalidateLayout();
        }

        #endregion

        private void InvalidateLayout()
        {
            // Any number of calls before the dispatcher runs the queued work produce a single
            // DoLayout.
            if (!_isLayoutInvalid)
            {
                _isLayoutInvalid = true;

                // Loaded priority is below Render and DataBind, so the layout runs after rendering
                // and binding work already queued.
                _dispatcher.BeginInvoke(DispatcherPriority.Loaded, (System.Action)(() =>
                {
                    if (_isDisposed)
                    {
                        // item container is probably released.
                        return;
                    }

                    DoLayout();
                    // The flag is cleared only after DoLayout, so invalidations raised during the
                    // layout itself queue nothing.
                    _isLayoutInvalid = false;
                }));
            }
        }

        private void DoLayout()
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            int numAnimations = 0;
            int numSets = 0;

            // Widens the recorded range to include the current selection; selecting 5 and then 8
            // before a slide completes gives a range of 5 to 8.
            if (_selectLowerBound == -1 || _selectedIndex < _selectLowerBound)
            {
                _selectLowerBound = _selectedIndex;
            }
            if (_selectUpperBound == -1 || _selectedIndex > _selectUpperBound)
            {
                _selectUpperBound = _selectedIndex;
            }

            // Only the selected item's X animation passes handleCompleted, so its completion alone
            // resets the range and requests full images.
            CatalogItem selectedCatalogItem = _selectedIndex >= 0 ? _items[_selectedIndex] : null;
            if (selectedCatalogItem != null)
            {
                AnimateXPos(selectedCatalogItem, 0, 1000, true);
                AnimateYRot(selectedCatalogItem, 0);
                AnimateScale(selectedCatalogItem, 1.7, 1000);

                numAnimations++;
            }

            // Items strictly within 10 of the recorded range are animated and the rest are snapped
            // into place; with a range of 5 to 8 that is indices 0 through 17.
            int animateLB = _selectLowerBound - 10;
            int animateUB = _selectUpperBound + 10;
            // The first left neighbor sits 1.5 from center, and each further item adds the current
            // pitch, which starts near 1.333 and grows by 0.07 per step, giving -1.5, -2.833,
            // -4.237, -5.710.
            double difference = -1.5;
            double pitchDifference = 1.0 / NEIGHBOR_SQUISH;
            for (int i = _selectedIndex - 1; i >= 0; i--)
            {
                bool animate = animateLB < i && i < animateUB;
                if (animate)
                {
                    AnimateXPos(_items[i], difference, 1000, false);
                    // The angle only chooses the squish: any nonzero value narrows the item to
                    // NEIGHBOR_SQUISH, and no rotation is animated.
                    AnimateYRot(_items[i], 20);
                    AnimateScale(_items[i], 1, 1000);

                    numAnimations++;
                }
                else
                {
                    SetXPos(_items[i], difference);
                    SetYRot(_items[i], 20);
                    SetScale(_items[i], 1);

                    numSets++;
                }

                difference -= pitchDifference;
                pitchDifference += 0.07;
            }

            // The right side mirrors the left, giving 1.5, 2.833, 4.237 and so on.
            difference = 1.5;
            pitchDifference = 1.0 / NEIGHBOR_SQUISH;
            for (int i = _selectedIndex + 1; i < _items.Count; i++)
            {
                bool animate = animateLB < i && i < animateUB;
                if (animate)
                {
                    AnimateXPos(_items[i], difference, 1000, false);
                    AnimateYRot(_items[i], -20);
                    AnimateScale(_items[i], 1, 1000);

                    numAnimations++;
                }
                else
                {
                    SetXPos(_items[i], difference);
                    SetYRot(_items[i], -20);
                    SetScale(_items[i], 1);

                    numSets++;
                }

                difference += pitchDifference;
                pitchDifference += 0.07;
            }

            // The first layout requests full images around the selection; later layouts request
            // the fast variant, and full images follow when the selection slide completes.
            if (_isFirst)
            {
                this.EnsureImages();
            }
            else
            {
                this.EnsureImagesFast();
            }

            _isFirst = false;

            stopwatch.Stop();
            _accumMilliseconds += (int)stopwatch.ElapsedMilliseconds;

            Trace.WriteLine(String.Format("numAnimations({0}) numSets({1}) time({2}) accumTime({3})", numAnimations, numSets, stopwatch.ElapsedMilliseconds, _accumMilliseconds));
        }

        public void UpdateViewportSize(double width, double height, out double scaleX, out double scaleY)
        {
            // The scale is the height-to-width ratio relative to 4:3, capped at 1: 800 by 480
            // gives 0.6 * 4 / 3 = 0.8, while 800 by 600 or taller gives 1.
            double scale = height / width;
            scale = scale * 4 / 3;
            if (scale >= 1)
            {
                scale = 1;
            }
            scaleX = scale;
            scaleY = scale;

            // Only a shrinking scale triggers image requests, because the preload count ceil(1.5 /
            // scale) + 1 grows as the scale falls; _scale is updated first so the request uses the
            // new value.
            if (scale < _scale)
            {
                _scale = scale;
                EnsureImagesFast();
            }

            _scale = scale;
        }
        public int HandleKeyDown(Key k)
        {
            // Up and Right move one index higher and Down and Left one lower, clamped at the list
            // ends; any other key returns the current index. The caller applies the result.
            switch (k)
            {
                case Key.Up:
                    return _selectedIndex + 1 < _items.Count ? _selectedIndex + 1 : _selectedIndex;

                case Key.Down:
                    return _selectedIndex - 1 >= 0 ? _selectedIndex - 1 : _selectedIndex;

                case Key.Left:
                    return _selectedIndex - 1 >= 0 ? _selectedIndex - 1 : _selectedIndex;

                case Key.Right:
                    return _selectedIndex + 1 < _items.Count ? _selectedIndex + 1 : _selectedIndex;
            }

            return _selectedIndex;
        }
        public void HandleMouseMove(CatalogItem overItem, Point pt)
        {
        }

        public void HandleMouseClick(CatalogItem overItem, Point pt)
        {
            if (overItem != null)
            {
                // Selection goes through the delegate; _selectedIndex changes only when
                // SetSelectedIndex is called.
                _ctrlDelegate.SelectItem(overItem);
            }
        }

        public bool HandleMouseDoubleClick(CatalogItem overItem, Point pt)
        {
            HandleMouseClick(overItem, pt);
            if (overItem == null)
            {
                return false;
            }

            // After selecting, the item bounces up by 0.2 over 50 ms and back; Compose layers this
            // on top of any running Y animation instead of replacing it.
            double origVal = overItem.Translation.Y;
            DoubleAnimation da = new DoubleAnimation(origVal, origVal - 0.2, TimeSpan.FromMilliseconds(50));
            da.AutoReverse = true;
            overItem.Translation.BeginAnimation(TranslateTransform.YProperty, da, HandoffBehavior.Compose);

            return true;
        }

        public void HandleMouseStartDrag(Vector delta)
        {
            // A drag start replaces any leftover offset with its first delta, so one large first
            // move can already step.
            _dragOffset = delta.X;
            if (_dragOffset > _dragOffsetThreshold)
            {
                HandleMouseWheel(+1);
                _dragOffset = 0;
            }
            else if (_dragOffset < -_dragOffsetThreshold)
            {
                HandleMouseWheel(-1);
                _dragOffset = 0;
            }
        }

        public void HandleMouseUpdateDrag(Vector delta)
        {
            // Deltas add up until they pass ±100; one step is taken and the offset restarts at 0,
            // so deltas of +60, +60, +60 step once at 120 and leave 60 pending.
            _dragOffset += delta.X;

            if (_dragOffset > _dragOffsetThreshold)
            {
                // A rightward drag maps to wheel +1, which selects the previous item.
                HandleMouseWheel(+1);
                _dragOffset = 0;
            }
            else if (_dragOffset < -_dragOffsetThreshold)
            {
                HandleMouseWheel(-1);
                _dragOffset = 0;
            }
        }

        public void HandleMouseStopDrag()
        {
            _dragOffset = 0;
        }

        public void HandleMouseWheel(int delta)
        {
            // Only the sign of delta matters, so each call moves at most one item whatever the
            // magnitude; nothing happens at either end or with a zero delta.
            if (delta > 0 && _selectedIndex > 0)
            {
                // scroll back
                _ctrlDelegate.SelectItem(_items[_selectedIndex - 1]);
            }
            else if (delta < 0 && _selectedIndex < _items.Count - 1)
            {
                // scroll forward
                _ctrlDelegate.SelectItem(_items[_selectedIndex + 1]);
            }
        }

        /// <summary>
        /// scrollIndex must be a valid index into the item list.
        /// </summary>
        public void SetScrollIndex(int scrollIndex)
        {
            _ctrlDelegate.SelectItem(_items[scrollIndex]);
        }
        public int GetScrollIndex()
        {
            return _selectedIndex;
        }
        /// <summary>
        /// The scroll index is the selected index, so the last scrollable index is the last item.
        /// </summary>
        public int GetLastScrollableIndex()
        {
            return _items.Count - 1;
        }

        private void EnsureImages()
        {
            if (_items.Count == 0 || _selectedIndex < 0)
            {
                return;
            }

            // preLoad counts items on each side including the selected one: scale 1 gives
            // ceil(1.5) + 1 = 3, covering indices from selected - 2 to selected + 2; scale 0.5
            // gives 4. At i = 0 the selected item is requested twice.
            int preLoad = (int)Math.Ceiling(1.5 / _scale) + 1;

            for (int i = 0; i < preLoad; i++)
            {
                if (_selectedIndex + i < _items.Count)
                {
                    _items[_selectedIndex + i].EnsureImage();
                }
                if (_selectedIndex - i >= 0)
                {
                    _items[_selectedIndex - i].EnsureImage();
                }
            }
        }
        private void EnsureImagesFast()
        {
            if (_items.Count == 0 || _selectedIndex < 0)
            {
                return;
            }

            // Same window as EnsureImages, but each item raises its fast image event.
            int preLoad = (int)Math.Ceiling(1.5 / _scale) + 1;

            for (int i = 0; i < preLoad; i++)
            {
                if (_selectedIndex + i < _items.Count)
                {
                    _items[_selectedIndex + i].EnsureImageFast();
                }
                if (_selectedIndex - i >= 0)
                {
                    _items[_selectedIndex - i].EnsureImageFast();
                }
            }
        }

        private void SetXPos(CatalogItem item, double value)
        {
            // Passing null removes any running animation on X, so the value set next is the one
            // shown.
            item.Translation.BeginAnimation(TranslateTransform.XProperty, null);
            item.Translation.X = value;
        }
        private void SetYRot(CatalogItem item, double value)
        {
            item.Squish.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            // Any nonzero angle means a side item and gets NEIGHBOR_SQUISH; the Rotation angle
            // itself is always zeroed.
            item.Squish.ScaleX = value == 0 ? 1 : NEIGHBOR_SQUISH;
            item.Rotation.Angle = 0;
        }
        private void SetScale(CatalogItem item, double value)
        {
            // Animations on both axes are cleared first, otherwise they would keep overriding the
            // values set here.
            item.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            item.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            item.Scale.ScaleX = value;
            item.Scale.ScaleY = value;
        }
        private void AnimateXPos(CatalogItem item, double value, int ms, bool handleCompleted)
        {
            // In degraded mode the position is set at once, and for the selected item the
            // completion work runs immediately instead of at the end of an animation.
            if (_degrade)
            {
                SetXPos(item, value);

                if (handleCompleted)
                {
                    _dispatcher.VerifyAccess();
                    _accumMilliseconds = 0;
                    _selectLowerBound = -1;
                    _selectUpperBound = -1;
                    this.EnsureImages();
                    _ctrlDelegate.FireSelectedItemChangedIfNecessary();

                }
                return;
            }

            // Giving only a target makes the animation start from the current, possibly
            // mid-animation, value, so a new selection retargets smoothly.
            DoubleAnimation da = new DoubleAnimation(value, TimeSpan.FromMilliseconds(ms));
            da.DecelerationRatio = 0.5;

            if (handleCompleted)
            {
                // The completion work must run on the dispatcher thread; it clears the timing and
                // the range so the next DoLayout starts a fresh range, requests full images and
                // lets the delegate report the selection.
                da.Completed += (object sender, EventArgs args) =>
                {
                    _dispatcher.VerifyAccess();
                    _accumMilliseconds = 0;
                    _selectLowerBound = -1;
                    _selectUpperBound = -1;
                    this.EnsureImages();
                    _ctrlDelegate.FireSelectedItemChangedIfNecessary();

                };
            }

            // The Completed handler is attached before Freeze because a frozen animation can no
            // longer be changed.
            da.Freeze();
            item.Translation.BeginAnimation(TranslateTransform.XProperty, da);
        }
        private void AnimateYRot(CatalogItem item, double value)
        {
            if (_degrade)
            {
                SetYRot(item, value);
                return;
            }

            // The squish animates over 300 ms, faster than the 1000 ms slides and scale changes.
            double newValue = value == 0 ? 1 : NEIGHBOR_SQUISH;
            DoubleAnimation da = new DoubleAnimation(newValue, TimeSpan.FromMilliseconds(300));
            da.DecelerationRatio = 0.5;
            da.Freeze();
            item.Squish.BeginAnimation(ScaleTransform.ScaleXProperty, da);
        }
        private void AnimateScale(CatalogItem item, double value, int ms)
        {
            if (_degrade)
            {
                SetScale(item, value);
                return;
            }

            DoubleAnimation da = new DoubleAnimation(value, TimeSpan.FromMilliseconds(ms));
            da.DecelerationRatio = 0.5;
            da.Freeze();
            // One frozen animation drives both axes, so the scale stays uniform throughout.
            item.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, da);
            item.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, da);
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Only marks the controller; a layout still queued sees the flag and returns without
            // touching the items.
            _isDisposed = true;
        }

        #endregion
    }
}
