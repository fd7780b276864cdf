using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CloudPackManager.Enums;

namespace CloudPackManager.Views
{
    /// <summary>A message box with standard buttons; ButtonResult holds the one pressed.</summary>
    public class MsBoxStandardWindow : Window
    {
        public ButtonResult ButtonResult { get; set; } = ButtonResult.None;

        public MsBoxStandardWindow() : this(Style.None) { }

        public MsBoxStandardWindow(Style style)
        {
            AvaloniaXamlLoader.Load(this);
            // Each button carries its result in Tag.
            AddHandler(Button.ClickEvent, (s, e) => ((ViewModels.MsBoxStandardViewModel)DataContext).ButtonClick((string)((Button)e.Source).Tag));
            if (style == Style.DarkMode)
                RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        }
    }
}
