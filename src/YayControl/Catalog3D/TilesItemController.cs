using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Talrotro.YayControl.Catalog3D
{
  /// <summary>
  /// Implements a controller that has items laid out in a rectangular 
  /// grid.
  /// </summary>
  internal class TilesItemController :
    ICatalogItemController,
    IDisposable
  {
    #region Constants
    private const double TileHorzStepMin = 1.75;
    private const double TileVertStepMin = 1.75;
    private const double TileWidth = 173;
    private const double TileHeight = 160;
    private const double SCALE_MARGIN = 0.0055;
    private const double SCALE_YPOS = 2.75;

    #endregion Constants

    /// <summary>
    /// Recomputed by CalcLayoutParams. TileVertStep keeps its minimum.
    /// </summary>
    private double TileHorzStep = TileHorzStepMin;
    private double TileVertStep = TileVertStepMin;
    private IList<CatalogItem> _items;
    private double _viewportWidth;
    private double _viewportHeight;
    private ICatalogItemControllerDelegate _ctrlDelegate;
    private int _selectedIndex;
    private int _lastScrollRowStopped;
    private int _itemsPerRow;
    private int _rowsPerPage;
    private CatalogItem _highlightItem;
    private Model3D _highlightModel;
    private Model3D _blueBackModel;
    private Model3D _closeButtonModel;
    private Dispatcher _dispatcher;
    private int _scrollRow;
    private bool _isFirst = true;
    private bool _isZoomedIn = false;
    private bool _isZooming = false;
    private bool _isPulsing = false;
    /// <summary>
    /// Starts true. It is turned off only when a position animation completes while not zoomed in.
    /// </summary>
    private bool _disableMouseOverSelect = true;
    private bool _degrade;
    private bool _isViewportSizeInvalidate;
    private bool _isLayoutInvalid = false;
    private bool _isDisposed = false;
    private bool _showTitles = true;

    public TilesItemController(
        IList<CatalogItem> items,
        ICatalogItemControllerDelegate ctrlDelegate,
        Model3D highlightModel,
        Model3D blueBackModel,
        Model3D closeButtonModel,
        Dispatcher dispatcher,
        bool showTitles)
    {
      _selectedIndex = -1;
      _lastScrollRowStopped = -1;
      _ctrlDelegate = ctrlDelegate;
      _highlightModel = highlightModel;
      _blueBackModel = blueBackModel;
      _closeButtonModel = closeButtonModel;
      _dispatcher = dispatcher;
      _items = items;
      _showTitles = showTitles;

      foreach (CatalogItem item in _items)
      {
        InitializeItem(item);
      }
    }
    public bool ShowTitles
    {
      get
      {
        return _showTitles;
      }
      set
      {
        _showTitles = value;
        InvalidateLayout();
      }
    }

	  public void Kick() 
	  {
	    InvalidateLayout();
	  }

    public void InitializeItem(CatalogItem item)
    {
      item.Zoom.Children.Clear();
      item.CloseButtonGroup.Children.Clear();
      item.TitleGroup.Children.Clear();
      item.ImageGroup.Children.Clear();

      item.Zoom.Children.Add(item.BackGeometry);
      item.ImageGroup.Children.Add(item.MainGeometry);
      if (item.TitleItem != null && item.TitleItem.IsReady)
      {
        item.TitleGroup.Children.Add(item.TitleItem.Geometry);
      }

      // Re-adds the selection back, the close button and the highlight when this item holds them,
      // so reinitializing keeps that state.
      if (_selectedIndex >= 0 && _items[_selectedIndex] == item)
      {
        // Inserting at 0 puts the blue back ahead of the item's own back geometry in the group.
        item.Zoom.Children.Insert(0, _blueBackModel);
        if (_isZoomedIn)
        {
          item.CloseButtonGroup.Children.Add(_closeButtonModel);
        }
      }

      if (_highlightItem == item)
      {
        item.Zoom.Children.Add(_highlightModel);
      }

      // Standard initialization: everything is reset.
      if (_isFirst)
      {
        item.ResetScaleZ();
        item.ResetRotateY();
      }
      else
      {
        // Not the first layout: recalculate the layout parameters and
        // request a new layout so that the added item gets placed.
        CalcLayoutParams();
        InvalidateLayout();
      }
	  	item.KickLinkedTransforms();
    }

    /// <summary>
    /// selected index controls which item is highlighted, and removes
    /// the special rectangle around the previously selected item.
    /// 
    /// It also controls zooming out if zoomed.
    /// 
    /// It also controls scrolling to the selected item if it is a new item.
    /// </summary>
    /// <param name="index"></param>
    public void SetSelectedIndex(int index)
    {
      // Order matters here. The old item loses its back and its close button while _selectedIndex
      // still points at it, because ZoomOut reads _items[_selectedIndex].
      if (_selectedIndex >= 0)
      {
        CatalogItem oldItem = _items[_selectedIndex];
        oldItem.Zoom.Children.Remove(_blueBackModel);
      }

      if (_isZoomedIn && _selectedIndex != index)
      {
        ZoomOut();
      }

      _selectedIndex = index;

      // A negative index removes the selection back but leaves the current highlight in place.
      CatalogItem newItem = index < 0 ? null : _items[index];
      if (newItem != null)
      {
        SetHighlightItem(newItem);
        newItem.Zoom.Children.Insert(0, _blueBackModel);
      }

      ScrollToSelectedIndex();
      InvalidateLayout();
    }

    /// <summary>
    /// Notification to tell the controller that the viewport size has
    /// changed.  It will now have to recalculate the whole layout.
    /// 
    /// Outputs are the scales used to convert from screen/view space to
    /// internal system space when measuring mouse motion.
    /// </summary>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <param name="scaleX"></param>
    /// <param name="scaleY"></param>
    /// <param name="scaleZ"></param>
    public void UpdateViewportSize(
        double width,
        double height,
        out double scaleX,
        out double scaleY,
        out double scaleZ)
    {
  	    // Both mouse scales come from the width, so motion is scaled equally in X and Y. For
  	    // example, a width of 600 gives 0.5.
  	    scaleX = 300.0 / width;
  	    scaleY = 300.0 / width;
      scaleZ = 1.0;
      // Scrolling restarts at the top, then moves just far enough to show the selection.
      _scrollRow = 0;
      _viewportWidth = width;
      _viewportHeight = height;
      _isViewportSizeInvalidate = true;

      ScrollToSelectedIndex();
      // Before the first layout, nothing is queued here.
      if (!_isFirst)
      {
        InvalidateLayout();
      }
    }

    public int HandleKeyDown(Key k)
    {
      // we need layout info
      CalcLayoutParams();

      switch (k)
      {
        case Key.Up:
          int upIndex = _selectedIndex;
          upIndex -= _itemsPerRow;
          if (upIndex < 0)
          {
            return _selectedIndex;
          }
          return upIndex;
        case Key.Down:
          int downIndex = _selectedIndex;
          downIndex += _itemsPerRow;
          if (downIndex >= _items.Count)
          {
            return _selectedIndex;
          }
          return downIndex;
        case Key.Left:
          if (_selectedIndex - 1 < 0)
          {
            return _selectedIndex;
          }
          return _selectedIndex - 1;
        case Key.Right:
          if (_selectedIndex + 1 >= _items.Count)
          {
            return _selectedIndex;
          }
          return _selectedIndex + 1;
        // Page keys move by a full page and clamp to the first or last item, whereas row keys stay
        // put at an edge.
        case Key.PageUp:
          int pageUpIndex = _selectedIndex;
          pageUpIndex -= _itemsPerRow * _rowsPerPage;
          if (pageUpIndex < 0)
          {
            return 0;
          }
          return pageUpIndex;
        case Key.PageDown:
          int pageDownIndex = _selectedIndex;
          pageDownIndex += _itemsPerRow * _rowsPerPage;
          if (pageDownIndex >= _items.Count)
          {
            return _items.Count - 1;
          }
          return pageDownIndex;
      }

      return _selectedIndex;
    }

    /// <summary>
    /// Highlights the tile under the mouse, unless mouse over selection
    /// is disabled.
    /// </summary>
    /// <param name="overItem"> The item that the cursor floats above.
    /// This can be null. </param>
    /// <param name="pt"> Mouse coordinates.  </param>
    public void HandleMouseMove(CatalogItem overItem, Point pt)
    {
      // Mouse-over highlighting stays off until a completed position animation turns it on, and it
      // stays off while zoomed in.
      if (!_disableMouseOverSelect)
      {
        if (overItem != _highlightItem)
        {
          SetHighlightItem(overItem);
          InvalidateLayout();
        }
      }
    }

    /// <summary>
    /// When zoomed in, a click outside the selected item zooms out.
    /// Otherwise a click on an item selects it and zooms in on it.
    /// </summary>
    /// <param name="overItem"> The item that the cursor floats above.
    /// This can be null. </param>
    /// <param name="pt"> Mouse coordinates.  </param>
    public void HandleMouseClick(CatalogItem overItem, Point pt)
    {
      if (_isZoomedIn)
      {
        // try to zoom out
        if (overItem != _items[_selectedIndex])
        {
          ZoomOut();
        }
      }
      else
      {
        // try to zoom in
        if (overItem != null)
        {
          ZoomIn(overItem);
        }
      }
    }

    /// <summary>
    /// A double click on the selected item makes it pulse; any other
    /// double click is handled as a single click.
    /// </summary>
    /// <param name="overItem"> The item that the cursor floats above.
    /// This can be null. </param>
    /// <param name="pt"> Mouse coordinates.  </param>
    /// <returns> True if the double click was on the selected item. </returns>
    public bool HandleMouseDoubleClick(CatalogItem overItem, Point pt)
    {
      // The index check avoids indexing with -1 when nothing is selected.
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

    /// <summary>
    /// Recall that yay control uses mouse down over an item then mouse move
    /// meaning drag, and no mouse move meaning single click.  This is the
    /// start drag notificatoin.
    /// </summary>
    /// <param name="delta"> Nothing, now, but a measurement of the visual
    /// motion in pixles. </param>
    public void HandleMouseStartDrag(Vector delta)
    {
    }

    /// <summary>
    /// Recall that yay control uses mouse down over an item then mouse move
    /// meaning drag, and no mouse move meaning single click.  This is the
    /// mouse move during drag notificatoin.
    /// </summary>
    /// <param name="delta"> Nothing, now, but a measurement of the visual
    /// motion in pixles. </param>
    public void HandleMouseUpdateDrag(Vector delta)
    {
    }

    /// <summary>
    /// Recall that yay control uses mouse down over an item then mouse move
    /// meaning drag, and no mouse move meaning single click.  This is the
    /// mouse up after dragging notificatoin.
    /// </summary>
    public void  HandleMouseStopDrag()
    {
	  }

    /// <summary>
    /// The mouse wheel zooms out when zoomed in, and otherwise scrolls
    /// the view by one row.
    /// </summary>
    /// <param name="delta"></param>
    public void HandleMouseWheel(int delta)
    {
      // While zoomed in, mouse-over selection is always disabled, so the wheel zooms out instead
      // of scrolling.
      if (_disableMouseOverSelect && _isZoomedIn)
      {
        ZoomOut();
      }
      else
      {
        int index = _scrollRow;
        if (delta > 0)
        {
          // A positive delta scrolls up one row. The row is clamped between 0 and
          // GetLastScrollableIndex.
          index = Math.Max(0, index - 1);
        }
        else if (delta < 0)
        {
          index = Math.Min(GetLastScrollableIndex(), index + 1);
        }
        _scrollRow = index;
        InvalidateLayout();
      }
    }

    /// <summary>
    /// Control from more inner parts of yaycontrol, perhaps when a scroll
    /// bar gets moved, and we want it's motion to drive the view.
    /// </summary>
    /// <param name="scrollIndex"></param>
    public void SetScrollIndex(int scrollIndex)
    {
      if (_isZoomedIn)
      {
        ZoomOut();
      }
      // The row is stored as given, without clamping.
      _scrollRow = scrollIndex;
      InvalidateLayout();
    }

    public int GetScrollIndex()
    {
      return _scrollRow;
    }

    /// <summary>
    /// Reports the last row that can be scrolled to: the number of rows
    /// (counting a partly filled last row) minus the rows per page, but
    /// never less than zero.
    /// </summary>
    /// <returns> see description. </returns>
    public int GetLastScrollableIndex()
    {
      CalcLayoutParams();
      // Rows round up. Ten items at 4 per row make 3 rows, and with 3 rows per page the result is
      // 0. Twenty items give 5 - 3 = 2.
      int rows = _items.Count / _itemsPerRow;
      if (_items.Count % _itemsPerRow != 0)
      {
        rows++;
      }
      return Math.Max(0, rows - _rowsPerPage);
    }

    #region Private implementation details.

    /// <summary>
    /// Zooms out of the selected item and removes its close button.
    /// </summary>
    private void ZoomOut()
    {
      _isZooming = true;
      _isZoomedIn = false;
      // Reads the current selection, so callers must run this before _selectedIndex changes.
      _items[_selectedIndex].CloseButtonGroup.Children.Remove(_closeButtonModel);
      InvalidateLayout();
    }

    /// <summary>
    /// Selects the given item and zooms in on it, adding its close button
    /// and removing the highlight.
    /// </summary>
    /// <param name="overItem"> The item that the cursor floats above.
    /// This is the item that gets zoomed in on. </param>
    private void ZoomIn(CatalogItem overItem)
    {
      _isZooming = true;
      // Mouse-over highlighting stays disabled for as long as this item is zoomed in.
      _disableMouseOverSelect = true;
      _ctrlDelegate.SelectItem(overItem);
      _isZoomedIn = true;
      overItem.CloseButtonGroup.Children.Add(_closeButtonModel);
      overItem.Zoom.Children.Remove(_highlightModel);
      InvalidateLayout();
    }

    /// <summary>
    /// Makes sure the images are loaded for the rows in view, plus two
    /// rows above and two rows below.
    /// </summary>
    private void EnsureImages()
    {
      // Row numbers times items per row give item indices. The start is clamped to 0 and the end
      // to the item count. At scroll 0 with 3 rows of 4, items 0 to 19 load.
      int firstRow = (_scrollRow - 2) * _itemsPerRow;
      int lastRow = (_scrollRow + _rowsPerPage + 2) * _itemsPerRow;
      for (int i = Math.Max(0, firstRow); i < Math.Min(_items.Count, lastRow); ++i)
      {
        _items[i].EnsureImage();
      }
    }
    /// <summary>
    /// As above, but with four rows above and four rows below the view,
    /// using the fast image load.
    /// </summary>
    private void EnsureImagesFast()
    {
      int firstRow = (_scrollRow - 4) * _itemsPerRow;
      int lastRow = (_scrollRow + _rowsPerPage + 4) * _itemsPerRow;
      for (int i = Math.Max(0, firstRow); i < Math.Min(_items.Count, lastRow); ++i)
      {
        _items[i].EnsureImageFast();
      }
    }

    private void SetHighlightItem(CatalogItem item)
    {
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

    /// <summary>
    /// Computes the items per row and the rows that fit in the viewing area.
    /// 
    /// split the extra width of the viewing area that makes room for
    /// padding on each column and evenly apportion it between each
    /// column as well.
    /// </summary>
    private void CalcLayoutParams()
    {
      // Max(1, ...) keeps later divisions by _itemsPerRow defined for a zero-size viewport. An 800
      // x 600 viewport gives 4 per row and 3 rows.
      _itemsPerRow = Math.Max(1, (int)(_viewportWidth / TileWidth));
      _rowsPerPage = Math.Max(1, (int)(_viewportHeight / TileHeight));
      if (_itemsPerRow > 1)
      {
        // Spreads the leftover width fraction over the gaps. 800 / 173 = 4.62, so each of the 3
        // gaps is 1.75 + 0.62 / 3 = 1.96.
        TileHorzStep = TileHorzStepMin +
            ((_viewportWidth / TileWidth) - _itemsPerRow) / (_itemsPerRow - 1);
      }
      else
      {
        TileHorzStep = TileHorzStepMin;
      }
    }

    private void ScrollToSelectedIndex()
    {
      CalcLayoutParams();
      int selIndex = _selectedIndex;
      // No selection is treated as item 0.
      selIndex = Math.Max(0, selIndex);
      int selRow = selIndex / _itemsPerRow;
      int scrollRow = _scrollRow;
      // Scrolls as little as needed. Selected row 7 with 3 rows per page, scrolled to row 2, moves
      // to row 5.
      if (selRow < _scrollRow)
      {
        scrollRow = selRow;
      }
      else if (selRow >= _scrollRow + _rowsPerPage)
      {
        scrollRow = selRow - _rowsPerPage + 1;
      }
      _scrollRow = scrollRow;
    }

    /// <summary>
    /// If the dispatcher does not already have a layout request pending,
    /// queue one so that DoLayout is not called back by a synchronous
    /// event that occurred while arraning or measuring.
    /// </summary>
    private void InvalidateLayout()
    {
      if (!_isLayoutInvalid)
      {
        _isLayoutInvalid = true;

        // Background priority runs after pending input and rendering.
        _dispatcher.BeginInvoke(
          DispatcherPriority.Background,
          new Action(
            () =>
            {
              // After Dispose the flag stays set, so no further layout is queued.
              if (!_isDisposed)
              {
                DoLayout();
                _isLayoutInvalid = false;
              }
            }
          )
        );
      }
    }

    /// <summary>
    /// Lays out all items.
    /// 
    /// 1) CalcLayoutParams initializes all critical distances.
    /// 
    /// Then for each item in the collection:
    /// 
    /// 2) Request the title for items near the view, and release it for
    /// the others.
    /// 
    /// 3) If the item is zoomed in on, animate it to the center of the view
    /// and scale it to the viewport.
    /// 
    /// 4) Otherwise, place it in the grid, animating items near the view and
    /// setting the others directly.
    /// 
    /// 5) Advance the x and y coordinates, starting a new row at the end of
    /// a row.
    /// 
    /// 6) If the pulse animation was requested for the selected item, play it.
    /// 
    /// Finally
    /// 7) If no animation will report its completion, ensure the images are
    /// loaded.
    /// </summary>
    private void DoLayout()
    {
      CalcLayoutParams();

      // Initial positions
      double x = (- _itemsPerRow * TileHorzStep + TileHorzStep) / 2.0;
	    // x centers a row on 0: 4 per row with step 2 gives -3, -1, 1, 3. y starts the scroll row
	    // at the top: 3 rows with step 1.75 start at 1.96, and each scrolled row adds one step.
	    double y = (_rowsPerPage * TileVertStep - TileVertStep +
          0.42) / 2.0;
      y += TileVertStep * _scrollRow;

      // Animation times
      int scaleTime = _isFirst ? 1000 : 100;
      int posTime = _isFirst ? 1000 : 200;
      // Zooming uses 200 ms for both scale and position. The first layout uses 1000 ms, and later
      // ones use 100 ms for scale and 200 ms for position.
      if (_isZooming)
      {
        scaleTime = posTime = 200;
      }

      //  Actual visible row range
      int firstVisibleIndex = (_scrollRow - 2) * _itemsPerRow;
      // Titles are kept from two rows above the view to three rows past its last row, and released
      // everywhere else.
      int lastVisibleIndex = (_scrollRow + _rowsPerPage + 3) * _itemsPerRow;
      
      // Layout row range
      int firstLayoutIndex = (_scrollRow - _rowsPerPage - 2) * _itemsPerRow;
      int lastLayoutIndex = (_scrollRow + _rowsPerPage * 2 + 3) * _itemsPerRow;
      // Widened to cover the rows around where the last animation stopped, so items leaving that
      // old view animate instead of jumping.
      if (_lastScrollRowStopped != -1)
      {
        firstLayoutIndex = Math.Min(firstLayoutIndex, (_lastScrollRowStopped - _rowsPerPage - 2) * _itemsPerRow);
        lastLayoutIndex = Math.Max(lastLayoutIndex, (_lastScrollRowStopped + _rowsPerPage * 2 + 3) * _itemsPerRow);
      }
      // Only the first animated item's X move carries the completion handler. If no item animates,
      // images load at the end instead.
      bool handlePosAnimCompletion = true;

      for (int i = 0; i < _items.Count; ++i)
      {
        CatalogItem item = _items[i];

        #region Title related work

        if (_showTitles && firstVisibleIndex <= i && i < lastVisibleIndex)
        {
          if (item.TitleItem == null)
          {
            // The title geometry is added only when the delegate runs this callback.
            _ctrlDelegate.MakeTitle(item, () =>
            {
              item.TitleGroup.Children.Add(item.TitleItem.Geometry);
            }
            );
          }
        }
        else if (item.TitleItem != null)
        {
          // The geometry is removed before the title is released.
          item.TitleGroup.Children.Remove(item.TitleItem.Geometry);
          _ctrlDelegate.ReleaseTitle(item);
        }
        #endregion Title related work

        #region Zoom or not zoom
        if (_isZoomedIn && i == _selectedIndex)
        {
			
      		double heightPlusMargins =
          		ACatalogItem.HighlightMargin.Top +
          		ACatalogItem.HighlightMargin.Bottom;
      		double xsize = SCALE_MARGIN * _viewportWidth;
      		double ysize = SCALE_MARGIN * _viewportHeight;
          
      		// Uses the smaller dimension: 800 x 600 gives 0.0055 * 600 = 3.3.
      		double scaleToFit = _viewportWidth > _viewportHeight ?
	        		SCALE_MARGIN * _viewportHeight : SCALE_MARGIN * _viewportWidth;

	    	AnimateXPos(item, 0.0, posTime, handlePosAnimCompletion);
		    AnimateYPos(item, (heightPlusMargins * scaleToFit) / SCALE_YPOS , posTime);
		
		    // Scale and depth animate only after a viewport change, a zoom or the first layout, so
		    // other layouts leave the zoomed size alone.
		    if (_isViewportSizeInvalidate || _isZooming || _isFirst)
		    {
			    AnimateZPos(item, 0.1, posTime);
			    AnimateScale(item, scaleToFit, scaleToFit, scaleTime);
		    }

            handlePosAnimCompletion = false;
        }
        else if (i >= firstLayoutIndex && i < lastLayoutIndex)
        {
	        AnimateXPos(item, x, posTime, handlePosAnimCompletion);
	        AnimateYPos(item, y, posTime);
	    
		    // Scale and depth are reset only when zooming or on the first layout.
		    if (_isZooming || _isFirst)
	        {
		        AnimateZPos(item, 0.0, posTime);
		        AnimateScale(item, 1.0, 1.0, scaleTime);
	        }
	        handlePosAnimCompletion = false;
        }
        else
        {
	  	    // Items outside the layout range jump to place, with their animations cleared.
	  	    SetXPos(item, x);
	  	    SetYPos(item, y);
	  	    SetZPos(item, 0.0);
	  	    SetScale(item, 1.0);
        }
        #endregion Zoom or not zoom

        #region End of line related work
        // After the last item of a row, move down one step and return x to the row start.
        if ((i + 1) % _itemsPerRow == 0)
        {
          y -= TileVertStep;
          x = (- _itemsPerRow * TileHorzStep + TileHorzStep) / 2.0;
        }
        else
        {
          x += TileHorzStep;
        }
        #endregion End of line related work

        #region Highlight animation related work

      	if (_isPulsing && i == _selectedIndex)
      	{
      
	      	// When zoomed in, the pulse starts from the zoomed target height, since the current
	      	// height may be mid-animation.
	      	double transY = _items[i].Translation.OffsetY;
	      	if (_isZoomedIn)
	      	{
		      	double heightPlusMargins =
			      	ACatalogItem.HighlightMargin.Top +
			      	ACatalogItem.HighlightMargin.Bottom;
		      	double scaleToFit = _viewportWidth > _viewportHeight ?
                SCALE_MARGIN * _viewportHeight : SCALE_MARGIN * _viewportWidth;
		          
	      		transY = (heightPlusMargins * scaleToFit) / SCALE_YPOS;
	      	}

    	  	DoubleAnimation anim =
		  	new DoubleAnimation(
			  	transY,
			  	transY + 0.2,
			    TimeSpan.FromMilliseconds(50));
    	  	anim.AutoReverse = true;
    	  	// Compose layers the bounce on the running Y animation instead of replacing it.
    	  	item.Translation.BeginAnimation(
			  	TranslateTransform3D.OffsetYProperty,
				  	anim,
				  	HandoffBehavior.Compose);

	      	// Each request plays one pulse.
	      	_isPulsing = false;
	      }

    	#endregion Highlight animation related work

	  }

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

      // These flags are cleared only after every item has been laid out with them.
      _isViewportSizeInvalidate = false;
      _isZooming = false;
      _isFirst = false;
    }

    private void SetXPos(CatalogItem item, double value)
    {
      // The animation is cleared first, because a running animation overrides the value set below.
      item.Translation.BeginAnimation(
          TranslateTransform3D.OffsetXProperty,
          null);

      item.Translation.OffsetX = value;
    }

    private void SetYPos(CatalogItem item, double value)
    {
      item.Translation.BeginAnimation(
          TranslateTransform3D.OffsetYProperty,
          null);

      item.Translation.OffsetY = value;
    }

    private void SetZPos(CatalogItem item, double value)
    {
      item.Translation.BeginAnimation(
          TranslateTransform3D.OffsetZProperty,
          null);

      item.Translation.OffsetZ = value;
    }

    private void SetScale(
        CatalogItem item,
        double xvalue,
        double yvalue)
    {
      item.Scale.BeginAnimation(
          ScaleTransform3D.ScaleXProperty,
          null);

      item.Scale.BeginAnimation(
          ScaleTransform3D.ScaleYProperty,
          null);

      item.Scale.ScaleX = xvalue;
      item.Scale.ScaleY = yvalue;
    }

    /// <summary>
    /// Only X and Y are set; the Z scale is left as it is.
    /// </summary>
    private void SetScale(CatalogItem item, double value)
    {
      SetScale(item, value, value);
    }

    private void AnimateXPos(
        CatalogItem item,
        double value,
        int ms,
        bool handleCompleted)
    {
      if (_degrade)
      {
        SetXPos(item, value);
        if (handleCompleted)
        {
          _dispatcher.VerifyAccess();
          if (!_isZoomedIn)
          {
            _disableMouseOverSelect = false;
          }
          _lastScrollRowStopped = _scrollRow;
          EnsureImages();
          _ctrlDelegate.FireSelectedItemChangedIfNecessary();
        }
        return;
      }
      DoubleAnimation anim =
          new DoubleAnimation(
          value,
          TimeSpan.FromMilliseconds(ms));
      anim.DecelerationRatio = 0.5;

      if (handleCompleted)
      {
        // Attached before Freeze, since a frozen timeline cannot be changed. Completion records
        // where scrolling stopped, which DoLayout uses to widen its range.
        anim.Completed += new EventHandler(
        (s, a) =>
        {
          _dispatcher.VerifyAccess();
          if (!_isZoomedIn)
          {
            _disableMouseOverSelect = false;
          }
          _lastScrollRowStopped = _scrollRow;
          EnsureImages();
          _ctrlDelegate.FireSelectedItemChangedIfNecessary();
        });
      }
      anim.Freeze();

      item.Translation.BeginAnimation(
          TranslateTransform3D.OffsetXProperty,
          anim);
    }

    private void AnimateYPos(CatalogItem item, double value, int ms)
    {
      if (_degrade)
      {
        SetYPos(item, value);
        return;
      }
      DoubleAnimation anim =
          new DoubleAnimation(
          value,
          TimeSpan.FromMilliseconds(ms));
      anim.DecelerationRatio = 0.5;
      anim.Freeze();
      item.Translation.BeginAnimation(
          TranslateTransform3D.OffsetYProperty,
          anim);
    }

    private void AnimateZPos(CatalogItem item, double value, int ms)
    {
      if (_degrade)
      {
        SetZPos(item, value);
        return;
      }
      DoubleAnimation anim =
          new DoubleAnimation(value, TimeSpan.FromMilliseconds(ms));
      anim.DecelerationRatio = 0.5;
      anim.Freeze();
      item.Translation.BeginAnimation(
          TranslateTransform3D.OffsetZProperty,
          anim);
    }

    private void AnimateScale(
        CatalogItem item,
        double xvalue,
        double yvalue,
        int ms)
    {
      if (_degrade)
      {
        SetScale(item, xvalue, yvalue);
        return;
      }
      DoubleAnimation animX =
          new DoubleAnimation(xvalue, TimeSpan.FromMilliseconds(ms));
      DoubleAnimation animY =
          new DoubleAnimation(yvalue, TimeSpan.FromMilliseconds(ms));
      animX.DecelerationRatio = 0.5;
      animY.DecelerationRatio = 0.5;
      animX.Freeze();
      animY.Freeze();
      item.Scale.BeginAnimation(
          ScaleTransform3D.ScaleXProperty,
          animX);

      item.Scale.BeginAnimation(
          ScaleTransform3D.ScaleYProperty,
          animY);
    }
    #endregion Private

    #region IDisposable Members
    /// <summary>
    /// Releases the titles and stops any pending layout.
    /// </summary>
    public void Dispose()
    {
  	  foreach (CatalogItem item in _items)
  	  {
  		  if (item.TitleItem != null)
  		  {
  		    // Titles are released without a layout pass.
  		    _ctrlDelegate.ReleaseTitle(item);
  		  }
  	  }
      _isDisposed = true;
    }
    #endregion IDisposable Members
  }
}
