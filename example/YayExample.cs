// Example host for YayControl: one window that reaches every job of the control through its public calls.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Talrotro.YayControl;

static class YayExample
{
	/// <summary>
	/// Twelve colours, one for each item id from 1 to 12, read at index id - 1.
	/// </summary>
	static readonly Color[] Colours = {
		Colors.Red, Colors.Orange, Colors.Gold, Colors.YellowGreen, Colors.Green, Colors.Teal,
		Colors.SkyBlue, Colors.Blue, Colors.Indigo, Colors.Purple, Colors.Pink, Colors.Brown };

	// A plain image of one colour, Bgr32 (the 3D reflection reads 3 or 4 bytes a pixel)
	static BitmapSource MakeImage(Color colour, int width, int height)
	{
		int[] pixels = new int[width * height];
		for (int i = 0; i < pixels.Length; i++)
			pixels[i] = (colour.R << 16) | (colour.G << 8) | colour.B;
		return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, width * 4);
	}

	[STAThread]
	static void Main()
	{
		Application app = new Application();
		Window window = new Window { Title = "YayControl example", Width = 900, Height = 600 };
		YayControl control = new YayControl();

		BitmapSource loading = MakeImage(Colors.DimGray, 160, 120);
		control.SetLoadingImage(loading, MakeImage(Colors.White, 32, 32));
		BitmapSource notAvailable = MakeImage(Colors.Black, 160, 120);
		control.SetNotAvailImage(notAvailable);

		// The ids list mirrors the control's item order, and Remove and Reverse keep it in step so
		// PermuteItems always gets the current ids.
		List<int> ids = new List<int>();
		for (int id = 1; id <= 12; id++)
		{
			// The lambdas capture this copy, so each handler keeps its own id rather than the loop
			// variable.
			int itemId = id;
			ImageSource image = id == 12 ? notAvailable : MakeImage(Colours[id - 1], 160, 120);
			ACatalogItem item = control.MakeItem(id);
			item.Title = "Item " + id;
			item.Description = "The item coloured " + Colours[id - 1];
			// Each item has its own flag, so its image is set once however often OnEnsureImage is
			// raised.
			bool given = false;
			item.OnEnsureImage += (sender, e) =>
			{
				if (given)
					return;
				given = true;
				// The call is queued on the control's dispatcher, so it runs after the handler
				// returns.
				control.Dispatcher.BeginInvoke((Action)(() => control.SetItemImage(itemId, image)));
			};
			control.AppendItem(item, loading);
			ids.Add(id);
		}
		// The handlers are attached after this call, so the first selection does not change the
		// window title.
		control.SelectFirstItemNoEvent();

		control.SelectedItemChanged += (sender, e) => window.Title = control.SelectedItem == null ? "" : control.SelectedItem.Title;
		control.SelectedItemExecuted += (sender, e) => MessageBox.Show(control.SelectedItem.Title);

		StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
		Action<string, Action> addButton = (text, onClick) =>
		{
			Button button = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(8, 2, 8, 2) };
			button.Click += (sender, e) => onClick();
			buttons.Children.Add(button);
		};
		addButton("Carousel", () => control.SetCarouselMode());
		addButton("Tiles", () => control.SetTileMode());
		addButton("Titles", () => control.ShowTitles = !control.ShowTitles);
		addButton("Remove", () =>
		{
			if (control.SelectedItem == null)
				return;
			// The id leaves the list before RemoveItem, while SelectedItem still names the removed
			// item.
			ids.Remove(control.SelectedItem.Id);
			control.RemoveItem(control.SelectedItem.Id);
		});
		addButton("Replace", () =>
		{
			if (control.SelectedItem == null)
				return;
			int id = control.SelectedItem.Id;
			ACatalogItem newItem = control.MakeItem(id);
			newItem.Title = "Item " + id + " (new)";
			newItem.Description = "A replacement";
			// The replacement keeps the old id and has no OnEnsureImage handler.
			control.ReplaceItem(id, newItem, MakeImage(Colors.LightGray, 160, 120));
		});
		addButton("Reverse", () =>
		{
			// After item 3 is removed, the list 1, 2, 4 ... 12 becomes 12 ... 4, 2, 1.
			ids.Reverse();
			control.PermuteItems(ids);
		});
		addButton("2D/3D", () => control.Degrade = !control.Degrade);

		DockPanel panel = new DockPanel();
		DockPanel.SetDock(buttons, Dock.Bottom);
		panel.Children.Add(buttons);
		panel.Children.Add(control);
		window.Content = panel;
		app.Run(window);
	}
}
