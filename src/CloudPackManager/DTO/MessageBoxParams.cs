/*
 * Carries what a caller sets up before a message box is built. The base class holds the shared
 * texts, icon, style and start position. Each kind adds its own buttons, either a fixed ButtonEnum
 * set or a list of named buttons, plus the view window that the box wraps.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using CloudPackManager.Enums;
using CloudPackManager.Models;

namespace CloudPackManager.DTO
{
    /// <summary>What every message box shows: title, header, message, icon and style.</summary>
    public abstract class AbstractMessageBoxParams
    {
        public string ContentTitle { get; set; } = "";
        /// <summary>
        /// ContentHeader has no default, so it stays null unless set, and
        /// AbstractMsBoxViewModel.HasHeader is then false.
        /// </summary>
        public string ContentHeader { get; set; }
        public string ContentMessage { get; set; } = "";
        public Icon Icon { get; set; } = Icon.None;
        public Style Style { get; set; } = Style.None;
        public WindowStartupLocation WindowStartupLocation { get; set; } = WindowStartupLocation.CenterOwner;
    }

    public class MessageBoxStandardParams : AbstractMessageBoxParams
    {
        public ButtonEnum ButtonDefinitions { get; set; } = ButtonEnum.Ok;
        public Views.MsBoxStandardWindow Window { get; set; }
    }

    public class MessageBoxCustomParams : AbstractMessageBoxParams
    {
        public IEnumerable<ButtonDefinition> ButtonDefinitions { get; set; }
        public Views.MsBoxCustomWindow Window { get; set; }
    }
}
