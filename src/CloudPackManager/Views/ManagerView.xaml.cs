using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CloudPackManager.Views
{
    /// <summary>The Manager page: the user's packs, localize with pause/resume/cancel, and the news.</summary>
    public class ManagerView : UserControl
    {
        public static ManagerView Instance;

        public ManagerView()
        {
            AvaloniaXamlLoader.Load(this);
            Instance = this;
        }

        public void PauseResumeDownload()
        {
        }

        public void CancelDownload()
        {
        }

        public void DoworkAfterCancelDownloading()
        {
        }

        public void AddNews(string title, string summary)
        {
        }
    }
}
