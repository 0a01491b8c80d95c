using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Talrotro.YayControl.Catalog2D;
using Talrotro.YayControl.Catalog3D;
using System.Windows.Media.Media3D;
using System.Windows.Interop;

namespace Talrotro.YayControl 
{
	// YayControl
	//
	// This is the main visual component surfaced to the rest of the world.  It is designed to show
	// some number of "tile" components in a visual grid (up to three-dimensional) with a scroll bar
	// attached.  It exposes a SelectedItemChanged event, which is fired whenever a tile in the catalog
	// becomes selected via scroll or mouse click.  YayControl also exposes lots of API to manipulate the 
	// catalog tiles after they have been displayed, including, in addition to changing their 
	// visual appearance, deleting, replacing, and permuting certain tiles.
	// 
	// The visual components which we need to be able to change at runtime (the title template and
	// the close button style) are defined as resources in the XAML, and are pulled out at runtime
	// via a call to FindResource("key").
	//
	// YayControl has two view modes, "carousel" and "tile", and two renderers: a full
	// three-dimensional view of the tiles and a simplified two-dimensional view, which is used
	// on systems with no 3D acceleration.
	// 

	public partial class YayControl : UserControl, ICatalogControl, INotifyPropertyChanged, ICatalogItemControllerDelegate
	{
		private EventHandler m_selectedItemChanged;
		private EventHandler m_selectedItemExecuted;

		public event EventHandler SelectedItemChanged {
			add { m_selectedItemChanged += value; }
			remove { m_selectedItemChanged -= value; }
		}

		public event EventHandler SelectedItemExecuted {
			add { m_selectedItemExecuted += value; }
			remove { m_selectedItemExecuted -= value; }
		}

		Dispatcher ICatalogControl.Dispatcher { get { return this.Dispatcher; } }

		// internal controller
		private IInternalController _internalController;
		private ImageSource _loadingBackImage;
		private ImageSource _loadingIconImage;
		private ImageSource _notAvailableImage;
		private bool _degrade = false;

		/// <summary>
		/// -1 means no selection. It binds two-way by default, and each change resolves
		/// SelectedItem through OnSelectedIndexChanged.
		/// </summary>
		private static readonly DependencyProperty SelectedIndexProperty = 
			DependencyProperty.Register("SelectedIndex", typeof(int), typeof(YayControl),
			new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnSelectedIndexChanged)));

	   private static readonly DependencyProperty SelectedItemProperty = 
			DependencyProperty.Register("SelectedItem", typeof(ACatalogItem), typeof(YayControl), 
			new FrameworkPropertyMetadata(null));

		private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			YayControl c = (YayControl)d;
			// SelectedItem is set through SetValue so that a real property change reaches OneWay
			// bindings before the controller moves its selection.
			ACatalogItem nextItem = c._internalController.GetItemAt(c.SelectedIndex); // Fires a real "property changed" so OneWay bindings will work
			c.SetValue(YayControl.SelectedItemProperty, nextItem);
			c._internalController.SetSelectedIndex(c.SelectedIndex);
            c.InvalidateScroll();
		}

		// A bindable property for the index of the currently selected item
		private int SelectedIndex
		{
			get { return (int)GetValue(SelectedIndexProperty); }
			set { SetValue(SelectedIndexProperty, value); }
		}

		// A bindable property for the currently selected item.
		// Setting an item that is not in the catalog throws an ArgumentOutOfRangeException
		public ACatalogItem SelectedItem
		{
			get { return (ACatalogItem)(GetValue(SelectedItemProperty)); }
			set { 
				// Null clears the selection and yields index -1. A non-null item that is not in
				// the catalog throws.
				if (value != SelectedItem)
				{
					int index = _internalController.IndexOf(value);
					if (index < 0 && value != null)
						throw new ArgumentOutOfRangeException("Could not find item");
					else 
					{
						_internalController.SelectedItem = value;
						SetValue(SelectedItemProperty, value);
						// This runs OnSelectedIndexChanged, which looks up the item again by index
						// and asks for a scroll refresh.
						SelectedIndex = index;
					}
				}
			}
		} 
	
		// Constructor for the main control.  Most of what goes on in here is wiring up
		// internal events

		public YayControl()
		{
			InitializeComponent();

			this.MouseWheel += this_MouseWheel;
			this.MouseLeftButtonDown += this_MouseLeftButtonDown;
			this.MouseLeftButtonUp += this_MouseLeftButtonUp;
			this.MouseLeave += this_MouseLeave;
			this.MouseMove += this_MouseMove;
			zeViewportBack.SizeChanged += zeViewport_SizeChanged;

			// Load & Use YayTitle DataTemplate
			DataTemplate template = (DataTemplate)FindResource("YayTitle");
            Style closeButtonStyle = (Style)FindResource("CloseButtonStyle");

			// The upper 16 bits of Tier hold the rendering tier. Tier 0 means no hardware
			// acceleration, so the 2D renderer is used.
			_degrade = (RenderCapability.Tier >> 16) < 1;
			Trace.WriteLine("Render tier is " + (RenderCapability.Tier>>16).ToString(), "INFO");

			if ( _degrade )
			{
				Trace.WriteLine("Falling back to 2D mode", "INFO");
                _internalController = new Talrotro.YayControl.Catalog2D.CatalogController(this, Dispatcher, zeViewportBack, zeCanvas2D, zeViewport2D, template, closeButtonStyle, true);
			}
			else
			{
				Trace.WriteLine("Using full 3D mode", "INFO");
				_internalController = new Talrotro.YayControl.Catalog3D.CatalogController(this, Dispatcher, zeViewportBack, PART_Tiles, template, closeButtonStyle, true);
			}
			RenderCapability.TierChanged += new EventHandler(RenderCapability_TierChanged);

			// Set up keyboard too!
			Focusable = true;
			Keyboard.Focus(this);
			KeyDown += this_KeyDown;

			
			// new wiring
			_internalController.SelectedItemChanged += _internalController_SelectedItemChanged;
			_internalController.SelectedItemExecuted += _internalController_SelectedItemExecuted;
			_internalController.PropertyChanged += _internalController_PropertyChanged;		
		}

		void RenderCapability_TierChanged(object sender, EventArgs e)
		{
			HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
			// Degrades only when the tier is below 1 and the window is either not attached yet or
			// not set to SoftwareOnly rendering.
			bool tier1MSRDPSoftwareMode = (RenderCapability.Tier >> 16) < 1 && (source == null || source.CompositionTarget.RenderMode != RenderMode.SoftwareOnly);
			Trace.WriteLine("Render tier is " + RenderCapability.Tier.ToString(), "INFO");
			Degrade = tier1MSRDPSoftwareMode;
		}

		public bool Degrade
		{
			get
			{
				return _degrade;
			}
			set
			{
				// Switching renderers rebuilds every item, so nothing happens when the value is
				// unchanged.
				if (value == _degrade)
					return;

				DataTemplate template = (DataTemplate)FindResource("YayTitle");
                Style closeButtonStyle = (Style)FindResource("CloseButtonStyle");
				// Read from the old controller before it is replaced.
				bool showTitles = _internalController.ShowTitles;

				_degrade = value;

				// make new catalog
				IInternalController newController;

				if ( _degrade )
				{
                    Trace.WriteLine("Falling back to 2D mode", "INFO");
                    newController = new Talrotro.YayControl.Catalog2D.CatalogController(this, Dispatcher, zeViewportBack, zeCanvas2D, zeViewport2D, template, closeButtonStyle, showTitles);
                    // Clears the visuals of the renderer being left, so its tiles do not stay on
                    // screen.
                    PART_Tiles.Children.Clear();
				}
				else
				{
					Trace.WriteLine("Using full 3D mode", "INFO");
					newController = new Talrotro.YayControl.Catalog3D.CatalogController(this, Dispatcher, zeViewportBack, PART_Tiles, template, closeButtonStyle, showTitles);
					zeViewport2D.Children.Clear();
				}

				// The images are carried over only when all three have been set. A partial set is
				// not applied.
				if (_loadingBackImage != null && _loadingIconImage != null && _notAvailableImage != null)
				{
					newController.SetLoadingImage(_loadingBackImage, _loadingIconImage);
					newController.SetNotAvailImage(_notAvailableImage);
				}

				// copy items
				if (_internalController != null)
				{
					// Each item is remade with the new controller's MakeItem, keeping its id,
					// text, handlers and image.
					for (int i=0; i<_internalController.GetCount(); i++)
					{
						ACatalogItem item = _internalController.GetItemAt(i);
						ACatalogItem newItem = newController.MakeItem(item.Id);
						newItem.Title = item.Title;
						newItem.Description = item.Description;
						newItem.CopyHandlers(item);
						newController.AppendItem(newItem, item.ImageSource);
					}

					// Unhooked before the swap so the old controller can no longer raise events
					// through this control.
					_internalController.SelectedItemChanged -= _internalController_SelectedItemChanged;
					_internalController.SelectedItemExecuted -= _internalController_SelectedItemExecuted;
					_internalController.PropertyChanged -= _internalController_PropertyChanged;

					// copy properties
					newController.ShowTitles = _internalController.ShowTitles;
					newController.SetSelectedIndex(SelectedIndex);

					if (_internalController.ViewMode == ViewMode.CAROUSEL)
					{
						newController.SetCarouselMode();
					}
					else
					{
						newController.SetTileMode();
					}
				}

				_internalController = newController;

				// new wiring
				_internalController.SelectedItemChanged += _internalController_SelectedItemChanged;
				_internalController.SelectedItemExecuted += _internalController_SelectedItemExecuted;
				_internalController.PropertyChanged += _internalController_PropertyChanged;		

				// Also runs when there was no previous controller, since the earlier copy step is
				// skipped then.
				_internalController.SetSelectedIndex(SelectedIndex);
				// Goes through SelectItemNoEvent so the rebuilt selection counts as already
				// reported.
				SelectItemNoEvent(_internalController.GetItemAt(SelectedIndex));

				// The size handler needs a PresentationSource, so it is only called once the
				// control is attached. It ignores its event args.
				if (PresentationSource.FromVisual(this) != null)
					zeViewport_SizeChanged(this, null);
			}
		}		

		private ACatalogItem _lastSelectedItem = null;
		private bool _isScrollInvalidated = false;

		private void _internalController_PropertyChanged(string property)
		{
			OnPropertyChanged(property);
		}

		private void _internalController_SelectedItemChanged(object sender, EventArgs e)
		{
			if (m_selectedItemChanged != null)
				m_selectedItemChanged(this, e);
		}

		private void _internalController_SelectedItemExecuted(object sender, EventArgs e)
		{
			if (this.m_selectedItemExecuted != null)
				this.m_selectedItemExecuted(this, e);
		}

		// PropertyChanged events
		public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this,new PropertyChangedEventArgs(name));
		}
	
		// Changes the catalog into carousel mode
		public void SetCarouselMode()
		{
			zeScrollbarVertical.Visibility = Visibility.Collapsed;
			_internalController.SetCarouselMode();
			zeScrollbar.Visibility = Visibility.Visible;

			// Titles appear only in carousel mode. Tile mode always hides them.
			if (_internalController.ShowTitles)
				zeTitle.Visibility = Visibility.Visible;
		}

		// Changes the catalog into tile mode
		public void SetTileMode() 
		{
			zeScrollbar.Visibility = Visibility.Collapsed;
			zeTitle.Visibility = Visibility.Collapsed;
			_internalController.SetTileMode();
			zeScrollbarVertical.Visibility = Visibility.Visible;
		}
	
		// If this is set to true, then the titles on the main control are visible.  Setting this to false
		// makes them invisible
		public bool ShowTitles
		{
			get 
			{
				return _internalController.ShowTitles;
			}
			set
			{
				_internalController.ShowTitles = value;
				// In tile mode the title stays collapsed; only the controller's flag changes.
				if (_internalController.ViewMode == ViewMode.CAROUSEL)
				{
					zeTitle.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
				}
			}
		}

		// This method allows external callers to inject items into the internal
		// item store.  It just returns an item "presentation" that can then be
		// added to the "visual" store.

		public ACatalogItem MakeItem(int id)
		{
			return _internalController.MakeItem(id);
		}

		public ACatalogItem FindItem(int id)
		{
			return _internalController.FindItem(id);
		}

		public void SelectItemNoEvent(ACatalogItem item)
		{
			// Recording the item as last reported keeps FireSelectedItemChangedIfNecessary from
			// raising an event for it.
			_lastSelectedItem = item;
			SelectedItem = item;
		}

		public void SelectFirstItemNoEvent()
		{
			SelectItemNoEvent(_internalController.GetItemAt(0));
		}

		// Removes an item from the catalog
		public void RemoveItem(int id)
		{
			int index;
			_internalController.RemoveItem(id);
			if (SelectedItem != null && SelectedItem.Id == id)
			{
				// Force the catalog control to realize that the selection has changed
				index = _internalController.IndexOf(_internalController.SelectedItem);
				// A dependency property callback only fires on a real change. The item that takes
				// the removed one's place may have the same index, so -1 forces the callback.
				SelectedIndex = -1;
				SelectedIndex = index;
			}
			else
			{
				// Other items may have shifted, so the index is looked up again.
				SelectedIndex = _internalController.IndexOf(SelectedItem);
			}
            InvalidateScroll();
		}

		// Removes all items in the catalog
		public void RemoveAllItems()
		{
			// Clearing the last reported item means the next selection is raised as a change.
			_lastSelectedItem = null;
			SelectedIndex = -1;
			_internalController.RemoveAllItems();
		}

		// Returns the index of the last item that can become visible when the scollbar
		// is fully scrolled to the right
		public int LastScrollableIndex
		{
			get 
			{
				return _internalController.LastScrollableIndex;
			}
		}

	
		// The current scroll index. 
		public int ScrollIndex
		{
			get 
			{
				return _internalController.ScrollIndex;
			}
			set 
			{
				_internalController.ScrollIndex = value;
			}

		}

		// Mouse and Keyboard Input Handlers
		void this_KeyDown(object sender, KeyEventArgs e)
		{
			_internalController.OnKeyDown(e.Key);
			// Every key is marked handled, so key presses do not bubble to parent elements.
			e.Handled = true;
		}

		void this_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			Keyboard.Focus(this);
			if (_degrade)
				_internalController.OnMouseLeftButtonDown(e.ClickCount, e.GetPosition(zeViewport2D), zeViewport2D);
			else
				_internalController.OnMouseLeftButtonDown(e.ClickCount, e.GetPosition(zeViewport3D), zeViewport3D);
			
		}
		void this_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_internalController.OnMouseLeftButtonUp();
		}
		void this_MouseLeave(object sender, MouseEventArgs e)
		{
			_internalController.OnMouseLeave();
		}

		void this_MouseMove(object sender, MouseEventArgs e)
		{
			if (_degrade)
				_internalController.OnMouseMove(e.LeftButton == MouseButtonState.Pressed, e.GetPosition(zeViewport2D), zeViewport2D);
			else
				_internalController.OnMouseMove(e.LeftButton == MouseButtonState.Pressed, e.GetPosition(zeViewport3D), zeViewport3D);
		}

		void zeViewport_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// TransformToDevice gives device pixels per unit; at 120 DPI M11 is 1.25, so ScaleX
			// becomes 0.8 and cancels the system scaling. This throws if the control is not
			// attached to a PresentationSource.
			Matrix matrix = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
			double dpiX = matrix.M11;
			double dpiY = matrix.M22;
			zeLayout.ScaleX = 1/dpiX;
			zeLayout.ScaleY = 1/dpiY;

			double width = zeViewportBack.ActualWidth;
			double height = zeViewportBack.ActualHeight;

			_internalController.OnViewSizeChanged(width, height);
		}

		public bool HasItem(int id)
		{
			return _internalController.HasItem(id);
		}

		public void ReplaceItem(int id, ACatalogItem aitem, ImageSource initialImage)
		{
			_internalController.ReplaceItem(id, aitem, initialImage);
		}

		public void PermuteItems(List<int> id_perm)
		{
			_internalController.PermuteItems(id_perm);
			// Permuting moves the selected item, so its index is synced again.
			SelectedIndex = _internalController.IndexOf(SelectedItem);
		}

		public void AppendItem(ACatalogItem aitem, ImageSource initialImage)
		{
			_internalController.AppendItem(aitem, initialImage);
		}

		public void SetItemImage(int id, ImageSource image)
		{
			_internalController.SetItemImage(id, image);
		}

		/// <summary>
		/// Kept so that a renderer switch in Degrade can apply the images to the new controller.
		/// </summary>
		public void SetLoadingImage(ImageSource imgBack, ImageSource imgIcon)
		{
			this._loadingBackImage = imgBack;
			this._loadingIconImage = imgIcon;
			_internalController.SetLoadingImage(imgBack, imgIcon);
		}

		public void SetNotAvailImage(ImageSource img)
		{
			this._notAvailableImage = img;
			_internalController.SetNotAvailImage(img);
		}

		private void this_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			_internalController.OnMouseWheel(e.Delta);
		}

        /// <summary>
        /// Coalesces calls: any number of calls before the dispatcher runs produce one pair of
        /// notifications.
        /// </summary>
        private void InvalidateScroll()
        {
            if (!_isScrollInvalidated)
            {
                _isScrollInvalidated = true;
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    _isScrollInvalidated = false;
                    OnPropertyChanged("LastScrollableIndex");
                    OnPropertyChanged("ScrollIndex");
                }));
            }
        }

        public void SelectItem(ACatalogItem item)
        {
            SelectedItem = item;
        }

        public void FireSelectedItemChangedIfNecessary()
        {
			// Raises only when the selection differs from the last one reported. Selections made
			// through SelectItemNoEvent stay silent.
			if (_lastSelectedItem != SelectedItem)
			{
				_lastSelectedItem = SelectedItem;
				EventHandler handler = m_selectedItemChanged;
				if (handler != null)
					handler(this, EventArgs.Empty);
			}
        }

		public void MakeTitle(ACatalogItem item, Action onReady)
		{
			((ICatalogItemControllerDelegate)_internalController).MakeTitle(item, onReady);
		}

		public void ReleaseTitle(ACatalogItem item)
		{
			((ICatalogItemControllerDelegate)_internalController).ReleaseTitle(item);
		}
    }
}
