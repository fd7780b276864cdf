using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CloudPackManager.Enums;

namespace CloudPackManager.Views
{
    /// <summary>A message box with caller-defined buttons; ButtonResult holds the pressed one's name.</summary>
    public class MsBoxCustomWindow : Window
    {
        public string ButtonResult { get; set; }

        public MsBoxCustomWindow() : this(Style.None) { }

        public MsBoxCustomWindow(Style style)
        {
            AvaloniaXamlLoader.Load(this);
            // Each button carries its result in Tag.
            AddHandler(Button.ClickEvent, (s, e) => ((ViewModels.MsBoxCustomViewModel)DataContext).ButtonClick((string)((Button)e.Source).Tag));
            if (style == Style.DarkMode)
                RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        }
    }
}
