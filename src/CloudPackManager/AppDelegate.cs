/*
 * Native macOS application delegate: the constructor decides whether the app shows in the Dock,
 * and the launch callbacks bring the app to the front.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace CloudPackManager
{
	/// <summary>
	/// Register exposes the class to the Objective-C runtime under the name AppDelegate.
	/// </summary>
	[Register("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
        public static AppDelegate Instance;

        /// <summary>
        /// With hide set to true the app becomes an accessory with no Dock icon or menu bar;
        /// Instance holds the most recently constructed delegate.
        /// </summary>
        public AppDelegate(bool hide)
        {
            Instance = this;
            if (hide == true)
            {
                NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;
            }
            else
                NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;
        }

		public override void WillFinishLaunching(NSNotification notification)
		{
            // Only for a regular app, each running Dock process is activated first, and
            // DidFinishLaunching then activates this app while ignoring other apps.
            if (NSApplication.SharedApplication.ActivationPolicy == NSApplicationActivationPolicy.Regular)
            {
                foreach (var app in NSRunningApplication.GetRunningApplications("com.apple.dock"))
                {
                    app.Activate(NSApplicationActivationOptions.ActivateIgnoringOtherApps);
                }
            }
		}

        public override void DidFinishLaunching(NSNotification notification)
		{
			NSRunningApplication.CurrentApplication.Activate(NSApplicationActivationOptions.ActivateIgnoringOtherApps);
		}
	}
}
