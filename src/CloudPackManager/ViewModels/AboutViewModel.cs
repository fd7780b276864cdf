/*
 * Supplies the About page's content as read-only bound properties: three images, fixed help and
 * licence texts, and a version line. Two click handlers open help pages in the browser through
 * Assistant. There is no state and no change notification, so each value is computed when the view
 * reads it, and reads can come in any order.
 */
using Avalonia.Media.Imaging;
using CloudPackManager.Services;
using System;
using System.Diagnostics;
using System.Reflection;

namespace CloudPackManager.ViewModels
{
    public class AboutViewModel : ReactiveUI.ReactiveObject
    {
        /// <summary>
        /// Each read of these image properties builds a new Bitmap from the asset path that
        /// Assistant resolves, so repeated reads load the file again.
        /// </summary>
        public Bitmap CloudPackImage => new Bitmap(Assistant.GetAssetFullPathFromName("BH-CloudPackIconLarge.png"));
        public Bitmap ManagerImage => new Bitmap(Assistant.GetAssetFullPathFromName("manager.png"));
        public Bitmap LicenseImage => new Bitmap(Assistant.GetAssetFullPathFromName("license.png"));
        /// <summary>
        /// Opens the manager's product page through Assistant.OpenUrl. The address is fixed.
        /// </summary>
        public void OnLearnMore1Clicked()
        {
            Assistant.OpenUrl("https://vendor.example/cloudpack-manager/");
        }
        /// <summary>
        /// Opens the manual's page on online cloud packs and HTTP playback through
        /// Assistant.OpenUrl.
        /// </summary>
        public void OnLearnMore2Clicked()
        {
            Assistant.OpenUrl("https://docs.example/manual/online-cloudpacks-and-http-playback");
        }

        /// <summary>
        /// The text properties return fixed strings with no backing field, so they never change at
        /// run time and never raise property-change events.
        /// </summary>
        public string CloudPackDetails1 { 
            get
            {
                return "CloudPacks are SFX that stream from the cloud. Many free packs are already in the Manager Page and retail packs are now available from the top SFX manufactures in the industry on the 'Store Page'.";
            }
        }
        public string CloudPackDetails2 { 
            get
            {
                return "Purchased packs will stream free for 3 months in ElveZo so you have instant access to them to not slow down your workflow. Download them later at your leisure.  If your Support Plan is active they will continue to be streamable and no reason to download them ever.  ;-)";
            }
        }

        public string ManagerInfo 
        { 
            get
            {
                return "The Manager";
            }
        }
        public string ManagerDetails1
        {
            get
            {
                return "A Centralized place to manage all your SFX purchased thru the store.  'Add' them to ElveZo or 'Localize' them.  Whatever works best for you to 'Keep Your Flow Going!'";
            }
        }
        public string ManagerDetails2
        {
            get
            {
                return "Most all features of the CloudPack Manager can still be used if you are a not a ElveZo user, but why would you want to be... 8)";
            }
        }
        public string LicenseInfo
        {
            get
            {
                return "License Info";
            }
        }
        public string LicenseDetails1
        {
            get {
                // The embedded \r\n pairs give the line and paragraph breaks in the displayed
                // licence text.
                return "Each individual manufacturer’s EULA will be displayed at the time of purchase should be followed. \r\n\r\nIMPORTANT: If more than one user will be accessing the purchased CloudPack simultaneously, more than one copy (license) will need to be purchased.\r\nExample: If there are 5 sound designers using a CloudPack in the same facility, 5 copies (licenses) of the retail CloudPack will need to be purchased";
            }
        }
        public string LicenseDetails2
        {
            get
            {
                return "Need a ‘Formal Quote’ for a multi-seat license for your Facility? Click the button below.";
            }
        }


        /// <summary>
        /// Reads the product version from the file version info of the assembly on disk, not from
        /// the assembly's own version attribute.
        /// </summary>
        public string Version {
            get {
                var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                // If ProductVersion is null, the concatenation yields just the prefix text
                // followed by a space.
                return "CloudPack Manager version " + version.ProductVersion;
            }
        }
    }



}
