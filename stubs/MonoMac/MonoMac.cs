/*
 * Stand-in for the MonoMac macOS AppKit bindings (not served by any package registry). It holds
 * only the types and members that App.cs and AppDelegate.cs use. It talks to no macOS API: the
 * application object keeps its delegate and activation policy in memory, and the running-application
 * list is this process alone. The program calls it only when it runs on macOS.
 */
using System;
using System.Collections.Generic;

namespace MonoMac.Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public class NSNotification
    {
    }
}

namespace MonoMac.AppKit
{
    using MonoMac.Foundation;

    public enum NSApplicationActivationPolicy { Regular, Accessory, Prohibited }

    [Flags]
    public enum NSApplicationActivationOptions { ActivateAllWindows = 1, ActivateIgnoringOtherApps = 2 }

    public class NSApplicationDelegate
    {
        public virtual void WillFinishLaunching(NSNotification notification) { }
        public virtual void DidFinishLaunching(NSNotification notification) { }
    }

    public class NSApplication
    {
        public static NSApplication SharedApplication { get; private set; }
        public NSApplicationActivationPolicy ActivationPolicy { get; set; }

        NSApplicationDelegate _delegate;
        /// <summary>Setting the delegate runs its launch callbacks, as the application's start does.</summary>
        public NSApplicationDelegate Delegate
        {
            get => _delegate;
            set
            {
                _delegate = value;
                _delegate?.WillFinishLaunching(new NSNotification());
                _delegate?.DidFinishLaunching(new NSNotification());
            }
        }

        public static void Init()
        {
            if (SharedApplication == null)
                SharedApplication = new NSApplication();
        }
    }

    public class NSRunningApplication
    {
        public string BundleIdentifier { get; private set; }
        public bool Active { get; private set; }

        public static NSRunningApplication CurrentApplication { get; } = new NSRunningApplication { BundleIdentifier = AppDomain.CurrentDomain.FriendlyName };

        public static NSRunningApplication[] GetRunningApplications(string bundleIdentifier)
        {
            var apps = new List<NSRunningApplication>();
            if (CurrentApplication.BundleIdentifier == bundleIdentifier)
                apps.Add(CurrentApplication);
            return apps.ToArray();
        }

        public bool Activate(NSApplicationActivationOptions options)
        {
            Active = true;
            return true;
        }
    }
}
