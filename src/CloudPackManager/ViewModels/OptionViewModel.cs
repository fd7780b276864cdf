/*
 * Holds the Options page state: the local download path and two check-box values copied by Init
 * from DatabaseManager.Instance.Options, plus IsSignedIn, which follows whether those options
 * exist. Init has to run after sign-in to pick them up. With no options it only clears IsSignedIn
 * and leaves the fields as they were. The image properties load a new Bitmap from the assets on
 * every read.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CloudPackManager.Services;
using ReactiveUI;

namespace CloudPackManager.ViewModels
{
    /// <summary>
    /// Backs the Options page. The local path and the two check boxes mirror the signed-in user's
    /// options (DatabaseManager.Options); before sign-in there are none, and IsSignedIn keeps the
    /// controls that write them disabled.
    /// </summary>
    public class OptionViewModel : ReactiveObject
    {
        /// <summary>
        /// Set by the constructor to the latest instance.
        /// </summary>
        public static OptionViewModel Instance;

        /// <summary>
        /// Shown until Init finds a non-empty default_path; Init writes the same text back when the
        /// path is empty.
        /// </summary>
        string _DefaultPath = "(not set)";
        public string DefaultPath { get => _DefaultPath; set => this.RaiseAndSetIfChanged(ref _DefaultPath, value); }
        bool _SkipWFCacheFile;
        public bool SkipWFCacheFile { get => _SkipWFCacheFile; set => this.RaiseAndSetIfChanged(ref _SkipWFCacheFile, value); }
        bool _IsStartAutomatically;
        public bool IsStartAutomatically { get => _IsStartAutomatically; set => this.RaiseAndSetIfChanged(ref _IsStartAutomatically, value); }
        bool _IsSignedIn;
        public bool IsSignedIn { get => _IsSignedIn; set => this.RaiseAndSetIfChanged(ref _IsSignedIn, value); }
        Color _CheckMarkColor = Color.FromUInt32(Assistant.GetHighlightColor(0) + (uint)4408131);
        public Color CheckMarkColor { get => _CheckMarkColor; set => this.RaiseAndSetIfChanged(ref _CheckMarkColor, value); }

        /// <summary>
        /// Each read creates a new Bitmap from the asset file, so a binding that re-reads it gets a
        /// fresh object.
        /// </summary>
        public Bitmap FolderImage => new Bitmap(Assistant.GetAssetFullPathFromName("folder.png"));
        public Bitmap DeleteImage => new Bitmap(Assistant.GetAssetFullPathFromName("delete.png"));
        public Bitmap RefreshImage => new Bitmap(Assistant.GetAssetFullPathFromName("refresh.png"));
        public string OpenFolderToolTip => "Where Localized CloudPacks are downloaded to";

        public OptionViewModel()
        {
            Instance = this;
        }

        /// <summary>Reads the signed-in user's options.</summary>
        public void Init()
        {
            var options = DatabaseManager.Instance.Options;
            IsSignedIn = options != null;
            // Without options the path and check boxes keep whatever they last showed.
            if (options == null) return;
            DefaultPath = string.IsNullOrEmpty(options.default_path) ? "(not set)" : options.default_path;
            SkipWFCacheFile = options.skip_wf_cache;
            IsStartAutomatically = options.is_start_auto;
        }
    }
}
