using System.Windows;
using System.Windows.Controls;

namespace Talrotro.YayControl
{
  internal class CloseButton : Button
  {
    public CloseButton()
    {
    }

    /// <summary>
    /// The registered name must stay equal to the wrapper's name, because XAML and bindings look
    /// the property up by it.
    /// </summary>
    private static readonly DependencyProperty IsMouseOverMeProperty =
        DependencyProperty.Register(
            "IsMouseOverMe",
            typeof(bool),
            typeof(CloseButton),
            new FrameworkPropertyMetadata(false));

    public bool IsMouseOverMe
    {
      get { return (bool)GetValue(IsMouseOverMeProperty); }
      // Bindings and styles call SetValue directly and skip this setter, so keep it free of extra
      // logic.
      set { SetValue(IsMouseOverMeProperty, value); }
    }

    private static readonly DependencyProperty IsPressedMeProperty =
        DependencyProperty.Register(
            "IsPressedMe",
            typeof(bool),
            typeof(CloseButton),
            new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Gets or sets a value indicating whether the item being rendered
    /// is currently being pressed on by the mouse.
    /// </summary>
		public bool IsPressedMe
    {
      get { return (bool)GetValue(IsPressedMeProperty); }
      set { SetValue(IsPressedMeProperty, value); }
    }
  }
}
