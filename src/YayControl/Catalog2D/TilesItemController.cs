/*
 * Lays out catalog items as a scrolling grid of tiles, can enlarge the selected tile to fill the
 * view, and turns key, wheel and click input into selection indices, scroll rows and zoom changes.
 * Input handlers and setters only change state such as the selected index, scroll row and zoom
 * flags, then call InvalidateLayout, which queues one DoLayout on the dispatcher at background
 * priority. DoLayout recomputes grid metrics from the viewport, animates or directly sets each
 * item's translation and scale, and creates or releases titles for rows near the page. The first X
 * animation of a pass carries a completion handler that re-enables mouse-over highlighting,
 * records the stopped scroll row, loads nearby images and notifies the delegate.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media.Animation;






namespace Talrotro.YayControl.Catalog2D
{
    

    



    /////////////////////////////////////////////////////////////////////////////////////////
    // TilesItemController
    //

    internal class TilesItemController: ICatalogItemController, IDisposable
	{
        
        #region "Local data"

        // Tile layout metrics
        const double TileHorzStepMin       = 1.75;
        /// <summary>
        /// Spacing between tile centres in the translation units DoLayout works in, not pixels;
        /// TileHorzStep is widened from this by CalcLayoutParams, while TileVertStep keeps this
        /// value.
        /// </summary>
        const double TileVertStepMin       = 1.75;
        /// <summary>
        /// Pixel size of one tile cell. CalcLayoutParams divides the viewport by it to count
        /// columns and rows, e.g. a width of 700 gives (int)(700 / 173) = 4 columns, and TileHeight
        /// is 160.
        /// </summary>
        const double TileWidth       = 173.0;
        const double TileHeight      = TileWidth - 13; // 13 pix space for text label

        // Zoom metrics
        const double SCALE_MARGIN  = 0.0055;
        /// <summary>
        /// DoLayout multiplies SCALE_MARGIN by the smaller viewport dimension to get the zoomed
        /// tile's scale, e.g. 0.0055 * 600 = 3.3 for an 800x600 view, and divides by SCALE_YPOS to
        /// get its vertical offset.
        /// </summary>
        const double SCALE_YPOS    = -2.75;
        
        // Inputs
	    private readonly IList<CatalogItem>        _items;
        /// <summary>
        /// Receives selection requests, title creation and release, and selection-change
        /// notifications.
        /// </summary>
        private readonly ICatalogItemControllerDelegate _ctrlDelegate;
        /// <summary>
        /// Single shared visuals that are added to and removed from the child collections of
        /// whichever item is highlighted, selected or zoomed.
        /// </summary>
        private readonly Visual          _highlightModel;
        private readonly Visual          _blueBackModel;
        private readonly Visual          _closeButtonModel;
        /// <summary>
        /// Runs queued layout passes; animation completion handlers check they are on its thread.
        /// </summary>
        private readonly Dispatcher      _dispatcher;

        // Viewport dimensions
        private double            _viewportWidth        = 0;
        /// <summary>
        /// Zero until UpdateViewportSize runs; CalcLayoutParams still clamps the counts to 1, so
        /// divisions by _itemsPerRow don't fail.
        /// </summary>
        private double            _viewportHeight       = 0;

        // Computed layout metrics
        double                    TileHorzStep          = TileHorzStepMin;
        double                    TileVertStep          = TileVertStepMin;
        
        // Key state
	    private int               _selectedIndex        = -1;
        /// <summary>
        /// -1 until a position animation completes; afterwards the scroll row at that moment, which
        /// DoLayout uses to widen the range of tiles it animates.
        /// </summary>
        private int               _lastScrollRowStopped = -1;
   
        // Computed scroll metrics
        private int               _itemsPerRow          = 0;
        /// <summary>
        /// Set by CalcLayoutParams, which every method using them calls first.
        /// </summary>
        private int               _rowsPerPage          = 0;

        // Key mouse state
        private CatalogItem       _highlightItem        = null;

        // Dynamic scrolling state
        private int               _scrollRow            = 0;

        // Dynamic zooming state
        private bool              _isFirst               = true;
        /// <summary>
        /// _isZoomedIn holds while the selected tile is enlarged; _isZooming lasts from a zoom
        /// change until the next DoLayout ends, forcing 200 ms animations and a rescale.
        /// </summary>
        private bool              _isZoomedIn            = false;
        private bool              _isZooming             = false;
        /// <summary>
        /// Starts true so mouse moves don't highlight until the first position animation completes;
        /// ZoomIn sets it again.
        /// </summary>
        private bool              _disableMouseOverSelect = true;
        /// <summary>
        /// One-shot request from a double-click, consumed by DoLayout.
        /// </summary>
        private bool              _isPulsing              = false;

        // Adaptive quality
        private bool              _degrade = false;

        // Setup flags
        bool                      _isViewportSizeInvalidate = false;

        // Pending layout pass
        bool                      _isLayoutInvalid = false;
        /// <summary>
        /// Set when a layout pass is queued and cleared once it has run.
        /// </summary>
        bool _showTitles = true;
	    private bool _isDisposed;

		public bool ShowTitles
		{
			get { return _showTitles; }
			// Queuing a layout lets DoLayout create or release titles for the new setting.
			set { _showTitles = value; InvalidateLayout(); }
		}
        #endregion

        /// <summary>
        /// Each item is initialised while _isFirst is still true, so construction only resets
        /// rotations and queues no layout pass.
        /// </summary>
        public TilesItemController
        (
		    IList<CatalogItem>  	 items,
            ICatalogItemControllerDelegate ctrlDelegate,
            Visual            highlightModel,
            Visual            blueBackModel,
            Visual            closeButtonModel,
            Dispatcher        dispatcher, bool showTitles
		)
		{
            _ctrlDelegate      = ctrlDelegate;
            _highlightModel    = highlightModel;
            _blueBackModel     = blueBackModel;
            _closeButtonModel  = closeButtonModel;
            _dispatcher        = dispatcher; 
		    _items             = items;
			_showTitles        = showTitles;

            foreach (CatalogItem item in _items)
            {
                InitializeItem(item);
            }
		}

        /////////////////////////////////////////////////////////////////////////////////////
	    // Rebuild visual model
        //
        
        public void Kick()
        {
            // UpdateViewportSize and InitializeItem skip queuing layout before the first pass, so
            // a call like this is what starts it.
            InvalidateLayout();
        }

        /// <summary>
        /// Rebuilds the item's visual children from scratch and re-attaches the shared visuals that
        /// match the current selection, zoom and highlight; clearing first keeps repeated calls
        /// from duplicating children.
        /// </summary>
        public void InitializeItem(CatalogItem item)
        {
            item.ZoomGroup.Children.Remove(item.Squish);
            
            item.Zoom.Children.Clear();
            item.CloseButton.Children.Clear();
            item.TitleVisual.Children.Clear();
            item.Image.Children.Clear();
            
            item.Zoom.Children.Add(item.BackGeometry);
            item.Image.Children.Add(item.MainGeometry);

            // A title that isn't ready yet is added later by the MakeTitle callback in DoLayout.
            if (item.TitleItem != null && item.TitleItem.IsReady)
            {
                item.TitleVisual.Children.Add(item.TitleItem.Geometry);
            }   
            
            // Index 0 puts the selection background behind the back geometry.
            if (_selectedIndex >= 0 && (_items[_selectedIndex] == item))
            {
                item.Zoom.Children.Insert(0, _blueBackModel);
                
                if (_isZoomedIn)
                {
                    item.CloseButton.Children.Add(_closeButtonModel);
                }
            }

            if (_highlightItem == item)
            {
               item.Zoom.Children.Add(_highlightModel);
            }

            // Before the first pass only the rotation is reset; a later call needs fresh metrics
            // and a layout pass to place the item.
            if (_isFirst)
            {
                item.ResetRotateY();
            }
            else
            {
                CalcLayoutParams();
                InvalidateLayout();
            }

            item.KickLinkedTransforms();
        }
        
        /// <summary>
        /// Moves the selection background to the new item, highlights it and scrolls its row into
        /// view; an index of -1 clears the selection but keeps the current highlight.
        /// </summary>
        public void SetSelectedIndex(int index)
        {
            if (_selectedIndex >= 0)
            {
                var item = _items[_selectedIndex];
                item.Zoom.Children.Remove(_blueBackModel);
            }

            // Must run before _selectedIndex is overwritten, because ZoomOut removes the close
            // button from the item at the old index.
            if (_isZoomedIn && _selectedIndex != index)
            {
                ZoomOut();
            }

            _selectedIndex = index;

            var item2 = index >= 0 ? _items[index] : null;
            
            if (item2 != null)
            {
                SetHighlightItem(item2);
                item2.Zoom.Children.Insert(0, _blueBackModel);
            } 

            ScrollToSelectedIndex();
            InvalidateLayout();
        }

 	    public void UpdateViewportSize
	    (
		    double  		  width,
		    double 		      height,
        	out double        scaleX,
        	out double        scaleY 
	    )
        {
            // Output scale is 300 divided by the width, e.g. 0.5 for a width of 600.
            scaleX = 300.0 / width;
            scaleY = 300.0 / width;

            // The scroll row restarts at 0 and ScrollToSelectedIndex then moves it just far enough
            // to show the selection.
            _scrollRow               = 0;
            _viewportWidth           = width;
            _viewportHeight          = height;
            // Makes the next DoLayout re-apply the zoom scale, which depends on viewport size.
            _isViewportSizeInvalidate = true;
            ScrollToSelectedIndex();

            if (!_isFirst)
            {
                 InvalidateLayout();
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////
	    // Keyboard Handling
        //
        
	    public int HandleKeyDown(Key k)
        {
            // Only computes the index a key would move to; selection is left unchanged. Metrics
            // are refreshed first so _itemsPerRow matches the viewport; with 4 per row, Up from 6
            // gives 2, while Up from 2 gives -2 and stays at 2.
            CalcLayoutParams();

		    switch (k)
		    {
                case Key.Up:
                {
				    int index = _selectedIndex;
				    index -= _itemsPerRow;
				    return (index < 0) ? _selectedIndex : index;
                }

			    case Key.Down: 
                {
				    int index = _selectedIndex;
				    index += _itemsPerRow;
				    return (index >= _items.Count) ? _selectedIndex : index;
                }

			    case Key.Left: 
				    return ((_selectedIndex - 1 < 0)      ? _selectedIndex : (_selectedIndex - 1)); 
		
			    case Key.Right: 
				    return ((_selectedIndex + 1 >= _items.Count) ? _selectedIndex : (_selectedIndex + 1));
                    
			    // Page moves clamp to the first or last item instead of staying put, e.g. PageDown
			    // from 6 with 4 per row and 3 rows per page gives 18, clamped to 14 when there are
			    // 15 items.
			    case Key.PageUp: 
		        {
				    int index = _selectedIndex;
				    index -= _itemsPerRow * _rowsPerPage;
				    return (index < 0) ? 0 : index;
                }

                case Key.PageDown:
                {
				    int index = _selectedIndex;
				    index += _itemsPerRow * _rowsPerPage;
				    return (index >= _items.Count) ? (_items.Count - 1) : index;
                }
                
                default:
                    return _selectedIndex;
		    }
		}
        
        /////////////////////////////////////////////////////////////////////////////////////
	    // Mouse Handling
        //

        public void HandleMouseMove(CatalogItem overItem, Point pt)
        {
		    // Ignored until the first position animation finishes and again after ZoomIn.
		    if (!_disableMouseOverSelect && (overItem != _highlightItem))
		    {
                SetHighlightItem(overItem);
                InvalidateLayout();
            }
	    }
        
        public void HandleMouseClick(CatalogItem overItem, Point pt)
        {
	        // While zoomed, a click on any item other than the selected one, or on empty space,
	        // zooms out; a click on the selected item does nothing.
	        if (_isZoomedIn)
            {
		        if (overItem != _items[_selectedIndex])
			        ZoomOut();
	        }
            else if (overItem != null)
            {
		        ZoomIn(overItem);
	        }
        }
 
        /// <summary>
        /// Returns true when it pulses the selected item, false when it falls back to single-click
        /// handling.
        /// </summary>
        public bool HandleMouseDoubleClick(CatalogItem overItem, Point pt)
        {
             if (_selectedIndex >= 0 && overItem == _items[_selectedIndex])
            {
		        _isPulsing = true;
                InvalidateLayout();
                return true;
	        }
            else
            {
                HandleMouseClick(overItem, pt);
                return false;
            }
        }

        
        public void HandleMouseStartDrag(Vector delta)
        {
            // Not supported in this view
        }

        public void HandleMouseUpdateDrag(Vector delta)
        {
            // Not supported in this view
        }
        
        public void HandleMouseStopDrag()
        {
            // Not supported in this view
        }

        public void HandleMouseWheel(int delta)
        {
            // While zoomed in with hover highlighting off, the first wheel event only zooms out
            // and does not scroll.
            if (_disableMouseOverSelect && _isZoomedIn)
            {
                ZoomOut();
                return;
            }
        
            // Each event moves one row whatever its magnitude, kept between 0 and
            // GetLastScrollableIndex.
            int newScrollIndex = _scrollRow;

            if (delta > 0)
            {
                // Delta > 0 is scroll up
                newScrollIndex = Math.Max(0, newScrollIndex - 1);
            }
            else if (delta < 0)
            {
                // Delta < 0 is scroll down
                newScrollIndex = Math.Min(GetLastScrollableIndex(), newScrollIndex + 1);
            }

            _scrollRow = newScrollIndex;
            InvalidateLayout();
        }
        
        public void SetScrollIndex(int scrollIndex)
        {
            if (_isZoomedIn)
            {
                ZoomOut();
            }
            
	        // No clamping is done here; the caller supplies a valid row.
	        _scrollRow = scrollIndex;
            InvalidateLayout();
        }

        public int GetScrollIndex()
        {
            return _scrollRow;
        }

        public int GetLastScrollableIndex()
        {
            CalcLayoutParams();
	        // Row count rounded up, minus one page: 10 items at 4 per row is 3 rows, so with 2
	        // rows per page the last scroll row is 1; no items gives 0.
	        int rows = (_items.Count / _itemsPerRow);

            if ((_items.Count % _itemsPerRow) != 0)
            {
		        rows++;
            }
	        
            return Math.Max(0, rows - _rowsPerPage);
        }

        /////////////////////////////////////////////////////////////////////////////////////
	    // Private helpers
        //

        private void ZoomOut()
        {
            // Requires _selectedIndex to point at an item. Mouse-over highlighting stays off until
            // the completion handler of the next position animation.
            _isZooming = true;
            _isZoomedIn = false;

			CatalogItem item = _items[_selectedIndex];
            item.CloseButton.Children.Remove(_closeButtonModel);
            InvalidateLayout();
        }
        
        private void ZoomIn(CatalogItem overItem)
        {
            _isZooming = true;

		    _disableMouseOverSelect = true;
            // _isZoomedIn is set only after the delegate's SelectItem call returns.
            _ctrlDelegate.SelectItem(overItem);
            
            _isZoomedIn = true;

            overItem.CloseButton.Children.Add(_closeButtonModel);

            // _highlightItem still refers to this item after its highlight visual is removed.
            overItem.Zoom.Children.Remove(_highlightModel);

            InvalidateLayout();
        }
        
        
        private void EnsureImages()
        {
            // Loads images from two rows above to two rows below the page, e.g. scroll row 5, 4
            // per row and 3 rows per page covers indices 12 to 39.
            int begIndex = (_scrollRow - 2) * _itemsPerRow;
            int endIndex = (_scrollRow + _rowsPerPage + 2) * _itemsPerRow;

            for (int i = Math.Max(0, begIndex); i < Math.Min(_items.Count, endIndex); i++)
            {
                CatalogItem item = _items[i];
                item.EnsureImage();
            }
        }

        private void EnsureImagesFast()
        {
            // Same as EnsureImages but four rows either side, using the item's fast path.
            int begIndex = (_scrollRow - 4) * _itemsPerRow;
            int endIndex = (_scrollRow + _rowsPerPage + 4) * _itemsPerRow;

            for (int i = Math.Max(0, begIndex); i < Math.Min(_items.Count, endIndex); i++)
            {
                CatalogItem item = _items[i];
                item.EnsureImageFast(); 
            }
        }

	    private void SetHighlightItem(CatalogItem item)
        {
		    // A null item removes the highlight from every item.
		    if (item != _highlightItem)
            {
			    if (_highlightItem != null)
                {
				    _highlightItem.Zoom.Children.Remove(_highlightModel);     
				}
 
                _highlightItem = item;
                
                if (_highlightItem != null)
                {
                    _highlightItem.Zoom.Children.Add(_highlightModel);     
                }
            }
	    }

        private void CalcLayoutParams()
        {
	        // Leftover width is spread over the gaps: width 800 gives 4 columns and a step of 1.75
	        // + (4.624 - 4) / 3, about 1.958; height 600 gives 3 rows.
	        _itemsPerRow   = Math.Max(1, (int)(_viewportWidth / TileWidth));
            _rowsPerPage   = Math.Max(1, (int)(_viewportHeight / TileHeight));
            if (_itemsPerRow > 1)
            {
	            TileHorzStep = TileHorzStepMin + (_viewportWidth / TileWidth - _itemsPerRow) / (_itemsPerRow - 1); 
            }
            else
            {
                TileHorzStep = TileHorzStepMin;
            }
        }

	    private void ScrollToSelectedIndex()
        {
            CalcLayoutParams();
            // With no selection, item 0 is brought into view.
            int index = _selectedIndex;

            if (index < 0)
            {
                index = 0;
            }

            int row = index / _itemsPerRow;
            int newScrollRow = _scrollRow;

		    // Scrolls the least amount: row 7 with scroll row 2 and 3 rows per page becomes scroll
		    // row 5, making it the bottom row.
		    if (row < _scrollRow)
            {
                newScrollRow = row;
            }
		    else if (row >= _scrollRow + _rowsPerPage)
            {
                newScrollRow = row - _rowsPerPage + 1;
            }

            _scrollRow = newScrollRow;
	    }

        private void InvalidateLayout()
        {
            // Calls made before the queued pass runs are merged into one; because the flag is
            // cleared only after DoLayout, calls made during DoLayout don't queue another.
            if (!_isLayoutInvalid)
            {
                _isLayoutInvalid = true;

                _dispatcher.BeginInvoke
                (
                    DispatcherPriority.Background,
                    new Action
                    (
                        delegate()
                        {
                            // A pass queued before Dispose does nothing.
                            if (_isDisposed) return;
                            DoLayout();
                            _isLayoutInvalid = false;
               
                        }
                    )
                );

            }
        }

        private void DoLayout()
        {
		    CalcLayoutParams();

		    // Centres the grid on 0: 4 columns with step 2 start at -3, giving columns at -3, -1,
		    // 1 and 3. Rows shift up by one step per scrolled row.
		    double left = (-_itemsPerRow * TileHorzStep + TileHorzStep) / 2 ;
		    double top = (-_rowsPerPage * TileVertStep + TileVertStep - 0.42) / 2 ;

		    top -= (TileVertStep * _scrollRow);
            
            // The first pass animates slowly over one second; later passes use 100 ms for scaling
            // and 200 ms for moves.
            int animTime = _isFirst ? 1000 : 100;
            int selectAnimTime = _isFirst ? 1000 : 200;

            if (_isZooming)
            {
			    animTime = selectAnimTime = 200;
            }

            // Titles exist only from two rows above the page to three rows below it.
            int firstVisibleIndex = (_scrollRow - 2) * _itemsPerRow;
            int lastVisibleIndex = (_scrollRow + _rowsPerPage + 3) * _itemsPerRow;
            
            // Tiles from one page above to two pages below are animated; any tile outside that
            // range is set directly.
            int firstLayoutIndex = (_scrollRow - _rowsPerPage - 2) * _itemsPerRow;
            int lastLayoutIndex = (_scrollRow + _rowsPerPage*2 + 3) * _itemsPerRow;
                                    
            if (_lastScrollRowStopped != -1)
            {
                // Also covers the range around where scrolling last stopped, so tiles leaving that
                // area still animate.
                firstLayoutIndex = Math.Min(firstLayoutIndex, (_lastScrollRowStopped - _rowsPerPage - 2) * _itemsPerRow);
                lastLayoutIndex = Math.Max(lastLayoutIndex, (_lastScrollRowStopped + _rowsPerPage*2 + 3) * _itemsPerRow);
            }

            // Only the first animated tile gets the completion handler, so its work runs once per
            // pass.
            bool handlePosAnimCompletion = true;

		    for (int i = 0; i < _items.Count; ++i)
		    {
                CatalogItem item = _items[i];

                if (_showTitles && (firstVisibleIndex <= i) && (i < lastVisibleIndex))
                {
                    if  (item.TitleItem == null)
                    {
                        // The callback adds the title geometry once the delegate has produced it.
                        _ctrlDelegate.MakeTitle(item, delegate{ item.TitleVisual.Children.Add(item.TitleItem.Geometry); });
                    }
                }
                else if (item.TitleItem != null)
                {
                    item.TitleVisual.Children.Remove(item.TitleItem.Geometry);
                    _ctrlDelegate.ReleaseTitle(item);
                }

                if (_isZoomedIn && i == _selectedIndex)
                {
                    // The zoomed tile is centred horizontally and raised by its highlight margins
                    // times the zoom scale divided by SCALE_YPOS.
                    double yScale = ACatalogItem.HighlightMargin.Top + ACatalogItem.HighlightMargin.Bottom;

		            double scaleWidth  = SCALE_MARGIN * _viewportWidth;
                    double scaleHeight = SCALE_MARGIN * _viewportHeight;
                    double scale       =  (_viewportWidth > _viewportHeight) ? (SCALE_MARGIN * _viewportHeight) : (SCALE_MARGIN * _viewportWidth);

		            double xPos = 0.0; 
                    double yPos = (yScale * scale)  / SCALE_YPOS;
			                   
                    AnimateXPos(item, xPos, selectAnimTime, handlePosAnimCompletion);
                    AnimateYPos(item, yPos, selectAnimTime);

                    // Scale is re-animated only when size, zoom state or first pass calls for it,
                    // so other passes leave a running scale animation alone.
                    if (_isViewportSizeInvalidate || _isZooming || _isFirst)
                    {
                        AnimateScale(item, scale, scale, animTime);
                    }

                    handlePosAnimCompletion = false;
                }
                else if ((firstLayoutIndex <= i) && (i < lastLayoutIndex))
                {
				    AnimateXPos(item, left, selectAnimTime, handlePosAnimCompletion);
				    AnimateYPos(item, top, selectAnimTime);
                    
                    // Grid tiles return to scale 1 only after a zoom change or on the first pass.
                    if (_isZooming || _isFirst)
                    {
                        AnimateScale(item, 1.0, 1.0, animTime);
                    }
                    
                    handlePosAnimCompletion = false;
                }
                else
                {
                    // Tiles outside the layout range have their animations cleared and jump
                    // straight to their grid position at scale 1.
                    SetXPos(item, left);
                    SetYPos(item, top);
                    SetScale(item, 1.0);
                }

                // The grid position advances for the zoomed tile too, so the tiles after it keep
                // their own cells.
                if ((i + 1) % _itemsPerRow == 0)
                {
				    top += TileVertStep;
				    left = (-_itemsPerRow * TileHorzStep + TileHorzStep) / 2 ;
                }
                else
                {
        		    left += TileHorzStep;
                }

        		   
                if (_isPulsing && i == _selectedIndex)
                {
                    // When zoomed, the pulse starts from the zoomed target Y instead of the
                    // current value, which may still be animating.
                    double from = _items[i].Translation.Y;
                    
                    if (_isZoomedIn)
                    {
                        double yScale = ACatalogItem.HighlightMargin.Top + ACatalogItem.HighlightMargin.Bottom;
                        double scale =  (_viewportWidth > _viewportHeight) ? (SCALE_MARGIN * _viewportHeight) : (SCALE_MARGIN * _viewportWidth);

                        from = (yScale * scale)  / SCALE_YPOS;
                    }
                    
			        // A 50 ms drop of 0.2 and back, composed with any running Y animation.
			        DoubleAnimation pulse = new DoubleAnimation(from, from-0.2, TimeSpan.FromMilliseconds(50));
			        pulse.AutoReverse = true;
			        item.Translation.BeginAnimation(TranslateTransform.YProperty, pulse, HandoffBehavior.Compose);
				    _isPulsing = false; 
			    }
           }

            // No tile was animated, so no completion handler will load images and they are loaded
            // now.
            if (handlePosAnimCompletion)
            {
                if (_isFirst)
                {
                    EnsureImages();
                }
                else
                {
                    EnsureImagesFast();
                }
            }

            // These one-pass flags are cleared only after every item has been placed.
            _isViewportSizeInvalidate = false;
            _isZooming = false;
            _isFirst = false;
        }

        private void SetXPos(CatalogItem item, double value)
        {
            // An active animation overrides the local value, so it is removed before the value is
            // set.
            item.Translation.BeginAnimation(TranslateTransform.XProperty,  null);
            item.Translation.X = value;
        }

        private void SetYPos(CatalogItem item, double value)
        {
            item.Translation.BeginAnimation(TranslateTransform.YProperty,  null);
            item.Translation.Y = value;
        }

        private void SetScale(CatalogItem item, double xvalue, double yvalue)
        {
            item.Scale.BeginAnimation(ScaleTransform.ScaleXProperty,  null);
            item.Scale.BeginAnimation(ScaleTransform.ScaleYProperty,  null);
            item.Scale.ScaleX = xvalue;
            item.Scale.ScaleY = yvalue;
        }

        private void SetScale(CatalogItem item, double value)
        {
            SetScale(item, value, value);
        }

        private void AnimateXPos(CatalogItem item, double value, int ms, bool handleCompleted)
        {
            // When set, the value is applied at once and the completion work runs synchronously
            // instead of after an animation.
            if (_degrade)
            {
                SetXPos(item, value);

                if (handleCompleted)
                {
                    _dispatcher.VerifyAccess();
                    if(!_isZoomedIn)
                        _disableMouseOverSelect = false;
                    _lastScrollRowStopped = _scrollRow;
                    EnsureImages();
                    _ctrlDelegate.FireSelectedItemChangedIfNecessary();
                }

                return;
            }

		    // Animates from the current value to the target, slowing during the second half.
		    DoubleAnimation animation = new DoubleAnimation(value, TimeSpan.FromMilliseconds(ms));
            animation.DecelerationRatio = 0.5;
           
            if (handleCompleted)
            {
                animation.Completed +=
                delegate
                {
                    _dispatcher.VerifyAccess();
                    
    				if(!_isZoomedIn)
	    				_disableMouseOverSelect = false;
    
                    _lastScrollRowStopped = _scrollRow;
                    EnsureImages();
                    
                    _ctrlDelegate.FireSelectedItemChangedIfNecessary();
                };
            }

            // The handler is attached before freezing, since a frozen animation can't be changed.
            animation.Freeze();
                        
            item.Translation.BeginAnimation(TranslateTransform.XProperty, animation);
        }

        
        private void AnimateYPos(CatalogItem item, double value, int ms)
        {
            if (_degrade)
            {
                SetYPos(item, value);
                return;
            }

            DoubleAnimation animation = new DoubleAnimation(value, TimeSpan.FromMilliseconds(ms));
            animation.DecelerationRatio = 0.5;
            animation.Freeze();
            item.Translation.BeginAnimation(TranslateTransform.YProperty, animation);
        }
        
        private void AnimateScale(CatalogItem item, double xvalue, double yvalue, int ms)
        {
            if (_degrade)
            {
                SetScale(item, xvalue, yvalue);
                return;
            }

            DoubleAnimation xanimation = new DoubleAnimation(xvalue, TimeSpan.FromMilliseconds(ms));
            DoubleAnimation yanimation = new DoubleAnimation(yvalue, TimeSpan.FromMilliseconds(ms));
            xanimation.DecelerationRatio = 0.5;
            yanimation.DecelerationRatio = 0.5;
            xanimation.Freeze();
            yanimation.Freeze();
            item.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, xanimation);
            item.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, yanimation);
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Only titles are released here; setting _isDisposed makes any queued layout pass
            // return early.
            foreach (CatalogItem item in _items)
            {
                if (item.TitleItem != null)
                {
                    _ctrlDelegate.ReleaseTitle(item);
                }
            }
            _isDisposed = true;
        }

        #endregion
    }
}
