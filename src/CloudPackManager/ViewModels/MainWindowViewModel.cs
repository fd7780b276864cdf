/*
 * Holds the bindable state of the main window. Most settable properties store their value through
 * RaiseAndSetIfChanged, so bound views are told when it changes. CartCount also drives the notify
 * icon's visibility. Toolbar images are read from asset files: two are cached on first use and the
 * others load a fresh Bitmap on every read. The constructor publishes the new object through the
 * static Instance field so other code can reach it. Plain public fields hold download, pause and
 * localization flags that are shared but never announced to bindings.
 */
using System.Threading;
using System.Net;
using ReactiveUI;
using Avalonia;
using Avalonia.Media.Imaging;

namespace CloudPackManager.ViewModels
{
    /// <summary>
    /// Every property that calls RaiseAndSetIfChanged sends a change notification only when the new
    /// value differs from the stored one.
    /// </summary>
    public class MainWindowViewModel : ReactiveObject
    {
        // instance
        public static MainWindowViewModel Instance = null;

        // for Demo Mode
        public string PasswordForDemoMode = "This is Demo Mode!!";
        /// <summary>
        /// Starts false, and the setter raises a notification so bound controls can react when demo
        /// mode is switched on.
        /// </summary>
        private bool _IsDemoMode = false;
        public bool IsDemoMode
        {
            get => _IsDemoMode;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsDemoMode, value);
            }
        }

        // for Download/Install Manager
        public bool IsDownloadPaused = false;
        /// <summary>
        /// Starts null, along with FileDownloadClient below. Plain fields, so assigning them raises
        /// no change notification.
        /// </summary>
        public CancellationTokenSource FileDownloadCancel = null;
        public WebClient FileDownloadClient = null;

        // for Localization, Refresh
        public bool IsLocalizing = false;

        public bool IsViewInBHProcessing = false;

        public string Greeting => "Welcome to Avalonia!";

        // for Param
        public int MinParamValLeftX = 0;
        /// <summary>
        /// Together with MinParamValLeftX these give a range of 0 to 170, but the ParamLeftVal
        /// setter stores any point it receives without applying them.
        /// </summary>
        public int MaxParamValLeftX = 170;
        private Point _ParamLeftVal = new Point(0, 0);
        public Point ParamLeftVal
        {
            get => _ParamLeftVal;
            set
            {
                this.RaiseAndSetIfChanged(ref _ParamLeftVal, value);
            }
        }

        /// <summary>
        /// Initialized to true, but the constructor sets it to false, so a new instance ends up
        /// with the cart tab hidden.
        /// </summary>
        private bool _IsVisibleCartTab = true;
        public bool IsVisibleCartTab
        {
            get => _IsVisibleCartTab;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleCartTab, value);
            }
        }

        private string _CartCount = "0";
        public string CartCount
        {
            get => _CartCount;
            set
            {
                this.RaiseAndSetIfChanged(ref _CartCount, value);
                // The test compares the exact string and runs even when the value did not change.
                // Setting "3" shows the icon and setting "0" hides it. Any other text, such as ""
                // or "00", also shows it.
                if (_CartCount == "0")
                {
                    IsVisibleNotifyIcon = false;
                    return;
                }
                IsVisibleNotifyIcon = true;
            }
        }
        /// <summary>
        /// Starts false, which matches the initial cart count of "0".
        /// </summary>
        private bool _IsVisibleNotifyIcon = false;
        public bool IsVisibleNotifyIcon
        {
            get => _IsVisibleNotifyIcon;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleNotifyIcon, value);
            }
        }

        private bool _IsVisibleAdminTab = false;
        public bool IsVisibleAdminTab
        {
            get => _IsVisibleAdminTab;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsVisibleAdminTab, value);
            }
        }

        private bool _IsTabEnabled = true;
        public bool IsTabEnabled
        {
            get => _IsTabEnabled;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsTabEnabled, value);
            }
        }

        private bool _IsWaitVisible = false;
        public bool IsWaitVisible
        {
            get => _IsWaitVisible;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsWaitVisible, value);
            }
        }

        private string _WaitHeader = "";
        public string WaitHeader
        {
            get => _WaitHeader;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaitHeader, value);
            }
        }

        private string _WaitContent = "";
        public string WaitContent
        {
            get => _WaitContent;
            set
            {
                this.RaiseAndSetIfChanged(ref _WaitContent, value);
            }
        }

        private Bitmap _AlertImg = null;
        public Bitmap AlertImg
        {
            get
            {
                // The bitmap is loaded from the asset file on the first read and reused on every
                // later read, with no setter to replace it. StatusImg below follows the same
                // pattern.
                if (_AlertImg == null)
                {
                    _AlertImg = new Bitmap(Assistant.GetAssetFullPathFromName("warning.png"));
                }
                return _AlertImg;
            }
        }

        private Bitmap _StatusImg = null;
        public Bitmap StatusImg
        {
            get
            {
                if (_StatusImg == null)
                {
                    _StatusImg = new Bitmap(Assistant.GetAssetFullPathFromName("Status.png"));
                }
                return _StatusImg;
            }
        }

        /// <summary>
        /// Unlike AlertImg, this getter constructs a new Bitmap from the file on every read. The
        /// other toolbar image properties below do the same.
        /// </summary>
        public Bitmap BHIcon
        {
            get
            {
                return new Bitmap(Assistant.GetAssetFullPathFromName("BHIcon.png"));
            }
        }
        public string CPMVersionString
        {
            get
            {
                // The text is "build: " followed by whatever Assistant.GetVersion returns,
                // recomputed on each read.
                return "build: " + Assistant.GetVersion();
            }
        }

        /// <summary>
        /// Starts as "Disconnected!" until other code assigns a new status through the notifying
        /// setter.
        /// </summary>
        private string _BHConnectedString = "Disconnected!";
        public string BHConnectedString
        {
            get => _BHConnectedString;
            set
            {
                this.RaiseAndSetIfChanged(ref _BHConnectedString, value);
            }
        }

        public Bitmap OptionImage
        {
            get
            {
                return new Bitmap(Assistant.GetAssetFullPathFromName("option.png"));
            }
        }
        public Bitmap SignInImage
        {
            get
            {
                return new Bitmap(Assistant.GetAssetFullPathFromName("user.png"));
            }
        }
        public Bitmap ManagerImage
        {
            get
            {
                return new Bitmap(Assistant.GetAssetFullPathFromName("manager.png"));
            }
        }
        public Bitmap StoreImage
        {
            get
            {
                return new Bitmap(Assistant.GetAssetFullPathFromName("store.png"));
            }
        }
        public Bitmap HelpImage
        {
            get
            {
                return new Bitmap(Assistant.GetAssetFullPathFromName("help.png"));
            }
        }
        public Bitmap ContactImage
        {
            get
            {
                return new Bitmap(Assistant.GetAssetFullPathFromName("contact.png"));
            }
        }
        public Bitmap AdminImage
        {
            get
            {
                return new Bitmap(Assistant.GetAssetFullPathFromName("admin.png"));
            }
        }
        /// <summary>
        /// Defaults to 0, and the setter stores any integer without checking it.
        /// </summary>
        private int _SelTab = 0;
        public int SelTab
        {
            get
            {
                return _SelTab;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _SelTab, value);
            }
        }
        /// <summary>
        /// The setter applies no bounds, so the value shown depends entirely on what callers
        /// assign.
        /// </summary>
        private int _ProgressBHValue = 0;
        public int ProgressBHValue
        {
            get => _ProgressBHValue;
            set
            {
                this.RaiseAndSetIfChanged(ref _ProgressBHValue, value);
            }
        }

        private bool _IsBHProgress = false;
        public bool IsBHProgress
        {
            get => _IsBHProgress;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsBHProgress, value);
            }
        }

        /// <summary>
        /// This initial title stays in place until a caller assigns a new one.
        /// </summary>
        private string _ProgressTitle = "Downloading for BH PeekTree...";
        public string ProgressTitle
        {
            get => _ProgressTitle;
            set
            {
                this.RaiseAndSetIfChanged(ref _ProgressTitle, value);
            }
        }

        public Bitmap DeleteImage
        {
            get
            {
                return new Bitmap(Assistant.GetAssetFullPathFromName("delete.png"));
            }
        }

        public MainWindowViewModel()
        {
            // Each construction overwrites the static Instance, so it always refers to the most
            // recently created view model.
            Instance = this;
            // Setting this after the field initializer changes true to false, so a change
            // notification is raised during construction.
            IsVisibleCartTab = false;
        }
    }
}
