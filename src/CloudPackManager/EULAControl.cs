/*
 * A clipped control carrying a RichTextDriver and an XML string; content drawn past its bounds is
 * cut off.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Skia;
using Avalonia.Markup.Xaml;

namespace CloudPackManager
{
    public class EULAControl : Control
    {
        public RichTextDriver RichTextDriver;
        public string xml = string.Empty;

        public EULAControl()
        {
            ClipToBounds = true;
        }
    }
}
