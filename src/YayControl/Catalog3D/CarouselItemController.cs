/*
 * Lays out a list of items as a 3D carousel and turns keyboard, mouse wheel and drag input into
 * selection requests. The selected item is centred at X 0, unrotated and scaled to 1.7. Items
 * before it fan out to negative X rotated 70 degrees, and items after it go to positive X rotated
 * -70, with the spacing growing by 0.07 per step. SetSelectedIndex and other changes call
 * InvalidateLayout, which folds repeated requests into one DoLayout at Render priority. Selection
 * is always requested through the delegate's SelectItem. When the selected item's X animation
 * ends, the controller resets its tracking state, loads full images and asks the delegate to raise
 * a change event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Talrotro.YayControl.Catalog3D
{
	// API-level integration
	//	- Most API calls into CarouselItemCtrller will not result in a Dispatcher.BeginInvoke 
	//    being scheduled unless strictly needed.
	internal class CarouselItemController :
		ICatalogItemController,
		IDisposable
		{
		/// <summary>
		/// Drag distance along X, in the units of the Vector deltas, that counts as one step
		/// through the list.
		/// </summary>
		private const double _dragOffsetThreshold = 100;

		private readonly IList<CatalogItem> _items;
		private readonly ICatalogItemControllerDelegate _ctrlDelegate;
		private readonly Dispatcher _dispatcher;
		/// <summary>
		/// -1 means no selection, and also unset for the two bounds below.
		/// </summary>
		private int _selectedIndex = -1;
		/// <summary>
		/// These bounds track the lowest and highest index selected since the selected item's last
		/// X animation ended, and are reset to -1 then.
		/// </summary>
		private int _selectLowerBound = -1;
		private int _selectUpperBound = -1;
		private int _accumMilliseconds;
		/// <summary>
		/// Last scale computed by UpdateViewportSize; it sets how many neighbours get images.
		/// </summary>
		private double _scale;
		private bool _showTitles;
		/// <summary>
		/// When true, the Animate* helpers set the final value at once instead of animating.
		/// </summary>
		private bool _degrade;
		/// <summary>
		/// Guards against queueing a second layout callback while one is still pending.
		/// </summary>
		private bool _isLayoutInvalid;
		private double _dragOffset;
		private bool _isDisposed;
		/// <summary>
		/// True until the first DoLayout finishes; InitializeItem and DoLayout both branch on it.
		/// </summary>
		private bool _isFirst = true;

		public CarouselItemController(
			IList<CatalogItem> items,
			ICatalogItemControllerDelegate ctrlDelegate,
			Dispatcher dispatcher,
			bool showTitles)
		{
			_items = items;
			_ctrlDelegate = ctrlDelegate;
			_dispatcher = dispatcher;
			_showTitles = showTitles;
			foreach (CatalogItem item in _items) {
				InitializeItem(item);
			}
		}

		#region interface ICatalogItemController

		public bool ShowTitles {
			get {
				return _showTitles;
			}

			set {
				_showTitles = value;
			}
		}

		public void Kick()
		{
			InvalidateLayout();
		}

		/// <summary>
		/// Rebuilds Zoom's children with MainGeometry first, then RefGeometry. Before the first
		/// layout it resets translations directly; after that it schedules a layout so the new item
		/// gets placed.
		/// </summary>
		public void InitializeItem(CatalogItem item)
		{
			item.CloseButtonGroup.Children.Clear();
			item.TitleGroup.Children.Clear();
			item.ImageGroup.Children.Clear();
			item.Zoom.Children.Clear();
			item.Zoom.Children.Add(item.MainGeometry);
			item.Zoom.Children.Add(item.RefGeometry);
			if (_isFirst) {
				item.ResetTranslationZ();
				item.ResetTranslationY();
			} else {
				InvalidateLayout();
			}
		}
		#endregion

		#region interface ICatalogItemControllerDispatcher

		public void SetSelectedIndex(int index)
		{
			_selectedIndex = index;
			InvalidateLayout();
		}

		/// <summary>
		/// Several calls before the callback runs still produce only one DoLayout. If the
		/// controller is disposed first, the flag stays true, so no later layout is ever queued.
		/// </summary>
		private void InvalidateLayout()
		{
			if (!_isLayoutInvalid) {
				_isLayoutInvalid = true;
				_dispatcher.BeginInvoke(
					DispatcherPriority.Render,
					(Action)delegate() {
						if (_isDisposed) {
							return;
						}
						DoLayout();
						_isLayoutInvalid = false;
					});
			}
		}
		#endregion

		private void DoLayout()
		{
			Stopwatch stopwatch = new Stopwatch();
			stopwatch.Start();

			int numAnimations = 0;
			int numSets = 0;

			// Widens the bounds to include the new selection. For example, selecting 5 and then 8
			// before the move ends gives bounds 5 and 8.
			if (_selectLowerBound == -1 || _selectedIndex < _selectLowerBound) {
				_selectLowerBound = _selectedIndex;
			}
			if (_selectUpperBound == -1 || _selectedIndex > _selectUpperBound) {
				_selectUpperBound = _selectedIndex;
			}

			// Selected item
			CatalogItem selectedItem = _selectedIndex >= 0 ? _items[_selectedIndex] : null;
			if (selectedItem != null) {

				// Only this call passes true, so only the selected item's animation triggers the
				// completion work.
				AnimateXPos(selectedItem, 0, 1000, true);
				AnimateYRot(selectedItem, 0);
				AnimateScale(selectedItem, 1.7, 1000);
				numAnimations++;
			}

			// Continuing the example, items with -5 < i < 18 animate, and items outside that range
			// jump straight to their place.
			int lowerBound = _selectLowerBound - 10;
			int upperBound = _selectUpperBound + 10;

			// Items to the left
			double difference = -1.5;
			double pitchDifference = 1;
			for (int i = _selectedIndex - 1; i >= 0; i--) {
				bool animate = (lowerBound < i && i < upperBound);

				if (animate) {
					AnimateXPos(_items[i], difference, 1000, false);
					AnimateYRot(_items[i], 70);
					AnimateScale(_items[i], 1, 1000);
					numAnimations++;
				} else {
					SetXPos(_items[i], difference);
					SetYRot(_items[i], 70);
					SetScale(_items[i], 1);
					numSets++;
				}

				difference -= pitchDifference;
				pitchDifference += .07;
			}

			// Items to the right
			pitchDifference = 1;
			difference = 1.5;
			for (int i = _selectedIndex + 1; i < _items.Count; i++) {
				bool animate = (lowerBound < i && i < upperBound);

				if (animate) {
					AnimateXPos(_items[i], difference, 1000, false);
					AnimateYRot(_items[i], -70);
					AnimateScale(_items[i], 1, 1000);
					numAnimations++;
				} else {
					SetXPos(_items[i], difference);
					SetYRot(_items[i], -70);
					SetScale(_items[i], 1);
					numSets++;
				}

				difference += pitchDifference;
				pitchDifference += .07;
			}

			// The first layout loads full images; later ones use the fast path until the
			// completion handler calls EnsureImages.
			if (_isFirst) {
				EnsureImages();
			} else {
				EnsureImagesFast();
			}

			_isFirst = false;

			stopwatch.Stop();
			_accumMilliseconds += (int)stopwatch.ElapsedMilliseconds;

			Trace.WriteLine(string.Format(
				"numAnimations({0}) numSets({1}) time({2}) accumTime({3})",
				numAnimations,
				numSets,
				stopwatch.ElapsedMilliseconds,
				_accumMilliseconds));
		}

		// Called by Catalog in response to requested change underlying size
		public void UpdateViewportSize(
			double width,
			double height,
			out double scaleX,
			out double scaleY,
			out double scaleZ)
		{
			// The scale is min(1, height/width * 4/3). For example, 800x450 gives 0.5625 * 4/3 =
			// 0.75, while 600x600 gives 1.33, which is capped at 1.
			double maxSize = height / width;
			maxSize = maxSize * 4 / 3;
			maxSize = maxSize < 1 ? maxSize : 1;
			scaleX = scaleY = scaleZ = maxSize;

			// Scale has gotten smaller (zoomed out)
			// Need to grow image to avoid becoming blurry
			if (maxSize < _scale) {
				_scale = maxSize;
				EnsureImagesFast();
			}
			_scale = maxSize;
		}

		/// <summary>
		/// Only returns a proposed index and does not select it. Up and Right add 1, Down and Left
		/// subtract 1, the result is clamped to 0..Count-1, and other keys return the current
		/// index.
		/// </summary>
		public int HandleKeyDown(Key k)
		{
			switch (k) {
				case Key.Up:
					return _selectedIndex + 1 < _items.Count ? _selectedIndex + 1 : _selectedIndex;

				case Key.Down:
					return _selectedIndex - 1 >= 0 ? _selectedIndex - 1 : _selectedIndex;

				case Key.Left:
					return _selectedIndex - 1 >= 0 ? _selectedIndex - 1 : _selectedIndex;

				case Key.Right:
					return _selectedIndex + 1 < _items.Count ? _selectedIndex + 1 : _selectedIndex;

				default:
					break;
			}
			return _selectedIndex;
		}

		public void HandleMouseMove(CatalogItem overItem, Point pt)
		{
		}

		public void HandleMouseClick(CatalogItem overItem, Point pt)
		{
			if (overItem != null) {
				_ctrlDelegate.SelectItem(overItem);
			}
		}

		/// <summary>
		/// After selecting, the item bounces up 0.2 over 50 ms and back, 100 ms in all. Compose
		/// layers the bounce on any running OffsetY animation instead of replacing it.
		/// </summary>
		public bool HandleMouseDoubleClick(CatalogItem overItem, Point pt)
		{
			HandleMouseClick(overItem, pt);

			if (overItem == null) {
				return false;
			}
			double y = overItem.Translation.OffsetY;
			DoubleAnimation doubleAnim = new DoubleAnimation(
				y,
				y + 0.2,
				TimeSpan.FromMilliseconds(50));
			doubleAnim.AutoReverse = true;
			overItem.Translation.BeginAnimation(
				TranslateTransform3D.OffsetYProperty,
				doubleAnim,
				HandoffBehavior.Compose);
			return true;
		}

		/// <summary>
		/// Sets the offset to the first delta rather than adding to it.
		/// </summary>
		public void HandleMouseStartDrag(Vector delta)
		{
			_dragOffset = delta.X;

			if (_dragOffset > _dragOffsetThreshold) {
				HandleMouseWheel(1);
				_dragOffset = 0;
			} else if (_dragOffset < -_dragOffsetThreshold) {
				HandleMouseWheel(-1);
				_dragOffset = 0;
			}
		}

		/// <summary>
		/// Deltas add up. For example, 60 and then 50 give 110, which is over 100, so one wheel
		/// step runs and the offset resets to 0.
		/// </summary>
		public void HandleMouseUpdateDrag(Vector delta)
		{
			_dragOffset += delta.X;

			if (_dragOffset > _dragOffsetThreshold) {
				HandleMouseWheel(1);
				_dragOffset = 0;
			} else if (_dragOffset < -_dragOffsetThreshold) {
				HandleMouseWheel(-1);
				_dragOffset = 0;
			}
		}

		public void HandleMouseStopDrag()
		{
			_dragOffset = 0;
		}

		/// <summary>
		/// Positive deltas select the previous item and negative ones the next. Zero, or a step
		/// past either end, does nothing.
		/// </summary>
		public void HandleMouseWheel(int delta)
		{
			if (delta > 0) {
				if (_selectedIndex > 0) {
					_ctrlDelegate.SelectItem(_items[_selectedIndex - 1]);
				}
			} else if (delta < 0) {
				if (_selectedIndex < _items.Count - 1) {
					_ctrlDelegate.SelectItem(_items[_selectedIndex + 1]);
				}
			}
		}

		public void SetScrollIndex(int scrollIndex)
		{
			_ctrlDelegate.SelectItem(_items[scrollIndex]);
		}

		public int GetScrollIndex()
		{
			return _selectedIndex;
		}

		public int GetLastScrollableIndex()
		{
			return _items.Count - 1;
		}

		#region main functions

		private void EnsureImages()
		{
			if (_items.Count == 0 || _selectedIndex < 0) {
				return;
			}

			// For example, a scale of 0.75 gives ceil(2) + 1 = 3, which covers from selected-2 to
			// selected+2. At i = 0 the selected item is visited twice.
			int last = (int)Math.Ceiling(1.5 / _scale) + 1;
			for (int i = 0; i < last; i++) {
				if (_selectedIndex + i < _items.Count) {
					_items[_selectedIndex + i].EnsureImage();
				}
				if (_selectedIndex - i >= 0) {
					_items[_selectedIndex - i].EnsureImage();
				}
			}
		}

		private void EnsureImagesFast()
		{
			if (_items.Count == 0 || _selectedIndex < 0) {
				return;
			}

			int last = (int)Math.Ceiling(1.5 / _scale) + 1;
			for (int i = 0; i < last; i++) {
				if (_selectedIndex + i < _items.Count) {
					_items[_selectedIndex + i].EnsureImageFast();
				}
				if (_selectedIndex - i >= 0) {
					_items[_selectedIndex - i].EnsureImageFast();
				}
			}
		}

		/// <summary>
		/// Passing null removes any animation on the property; otherwise its held value would hide
		/// the local value set next.
		/// </summary>
		private void SetXPos(CatalogItem item, double value)
		{
			item.Translation.BeginAnimation(TranslateTransform3D.OffsetXProperty, null);
			item.Translation.OffsetX = value;
		}

		private void SetYRot(CatalogItem item, double value)
		{
			item.Rotation.BeginAnimation(AxisAngleRotation3D.AngleProperty, null);
			item.Rotation.Angle = value;
		}

		private void SetScale(CatalogItem item, double value)
		{
			item.Scale.BeginAnimation(ScaleTransform3D.ScaleXProperty, null);
			item.Scale.BeginAnimation(ScaleTransform3D.ScaleYProperty, null);
			item.Scale.BeginAnimation(ScaleTransform3D.ScaleZProperty, null);
			item.Scale.ScaleX = value;
			item.Scale.ScaleY = value;
			item.Scale.ScaleZ = value;
		}

		private void AnimateXPos(CatalogItem item, double value, int ms, bool handleCompleted)
		{
			if (_degrade) {
				SetXPos(item, value);
				if (handleCompleted) {
					_dispatcher.VerifyAccess();
					_accumMilliseconds = 0;
					_selectLowerBound = -1;
					_selectUpperBound = -1;
					EnsureImages();
					_ctrlDelegate.FireSelectedItemChangedIfNecessary();
				}
			} else {
				DoubleAnimation doubleAnim;
				doubleAnim = new DoubleAnimation(value, TimeSpan.FromMilliseconds(ms));
				doubleAnim.DecelerationRatio = 0.5;
				if (handleCompleted) {
					// The handler is attached before Freeze, because a frozen animation cannot be
					// changed.
					doubleAnim.Completed += delegate(object sender, EventArgs args) {
						_dispatcher.VerifyAccess();
						_accumMilliseconds = 0;
						_selectLowerBound = -1;
						_selectUpperBound = -1;
						EnsureImages();
						_ctrlDelegate.FireSelectedItemChangedIfNecessary();
					};
				}
				doubleAnim.Freeze();
				item.Translation.BeginAnimation(
					TranslateTransform3D.OffsetXProperty,
					doubleAnim);
			}
		}

		private void AnimateYRot(CatalogItem item, double value)
		{
			if (_degrade) {
				SetYRot(item, value);
			} else {
				DoubleAnimation doubleAnim;
				// Rotation always takes 300 ms, whatever duration is used for position and scale.
				doubleAnim = new DoubleAnimation(value, TimeSpan.FromMilliseconds(300));
				doubleAnim.DecelerationRatio = 0.5;
				doubleAnim.Freeze();
				item.Rotation.BeginAnimation(
					AxisAngleRotation3D.AngleProperty,
					doubleAnim);
			}
		}

		private void AnimateScale(CatalogItem item, double value, int ms)
		{
			if (_degrade) {
				SetScale(item, value);
			} else {
				DoubleAnimation doubleAnim;
				doubleAnim = new DoubleAnimation(value, TimeSpan.FromMilliseconds(ms));
				doubleAnim.DecelerationRatio = 0.5;
				doubleAnim.Freeze();
				// One frozen animation is shared by all three axes, so they stay in step.
				item.Scale.BeginAnimation(ScaleTransform3D.ScaleXProperty, doubleAnim);
				item.Scale.BeginAnimation(ScaleTransform3D.ScaleYProperty, doubleAnim);
				item.Scale.BeginAnimation(ScaleTransform3D.ScaleZProperty, doubleAnim);
			}
		}

		#endregion

		#region interface IDisposable

		/// <summary>
		/// Only sets the flag; a layout callback already queued sees it and returns without doing
		/// any layout.
		/// </summary>
		public void Dispose()
		{
			_isDisposed = true;
		}
		#endregion
	}
}
