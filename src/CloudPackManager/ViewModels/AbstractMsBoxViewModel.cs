/*
 * Copies a message box's texts and start position from its params once, at construction, and loads
 * the icon picture from the program's assets. The properties have no setters, so changing the
 * params afterwards does not affect a box already built.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CloudPackManager.DTO;
using CloudPackManager.Enums;

namespace CloudPackManager.ViewModels
{
    /// <summary>The texts and icon of a message box, taken from its params.</summary>
    public abstract class AbstractMsBoxViewModel : ReactiveUI.ReactiveObject
    {
        public string ContentTitle { get; }
        public string ContentHeader { get; }
        public string ContentMessage { get; }
        public bool HasHeader => !string.IsNullOrEmpty(ContentHeader);
        public Bitmap ImagePath { get; }
        public bool HasIcon => ImagePath != null;
        public WindowStartupLocation LocationOfMyWindow { get; }

        protected AbstractMsBoxViewModel(AbstractMessageBoxParams @params)
        {
            ContentTitle = @params.ContentTitle;
            ContentHeader = @params.ContentHeader;
            ContentMessage = @params.ContentMessage;
            LocationOfMyWindow = @params.WindowStartupLocation;
            // Icon.Error becomes the asset error.png. If that file does not exist, no picture is
            // loaded, ImagePath stays null, and HasIcon is false instead of the constructor
            // throwing.
            if (@params.Icon != Icon.None)
            {
                string file = Assistant.GetAssetFullPathFromName(@params.Icon.ToString().ToLower() + ".png");
                if (File.Exists(file))
                    ImagePath = new Bitmap(file);
            }
        }
    }
}
