/*
 * Builds message boxes in one order: create the styled view window, store it in the parameters,
 * and attach a view model made from those parameters. The window is then wrapped in the matching
 * BaseWindows type, whose interface callers use to show it and read the result.
 */
using CloudPackManager.BaseWindows;
using CloudPackManager.DTO;
using CloudPackManager.ViewModels;
using CloudPackManager.Views;
using CloudPackManager.Enums;


namespace CloudPackManager
{
	public static class MessageBoxManager
	{
		public static IMsBoxWindow<string> GetMessageBoxCustomWindow(MessageBoxCustomParams @params)
		{
			var window = new Views.MsBoxCustomWindow(@params.Style);
			@params.Window = window;
			window.DataContext = new MsBoxCustomViewModel(@params);
			return new BaseWindows.MsBoxCustomWindow(window);
		}

		public static IMsBoxWindow<ButtonResult> GetMessageBoxStandardWindow(MessageBoxStandardParams @params)
		{
			var window = new Views.MsBoxStandardWindow(@params.Style);
			@params.Window = window;
			window.DataContext = new MsBoxStandardViewModel(@params);
			return new BaseWindows.MsBoxStandardWindow(window);
		}

		/// <summary>
		/// Shortcut that packs title and text into standard parameters, defaulting to a single OK
		/// button, no icon and no style.
		/// </summary>
		public static IMsBoxWindow<ButtonResult> GetMessageBoxStandardWindow(string title, string text, ButtonEnum @enum = ButtonEnum.Ok, Icon icon = Icon.None, Style style = Style.None)
		{
			var @params = new MessageBoxStandardParams
			{
				ContentTitle = title,
				ContentMessage = text,
				ButtonDefinitions = @enum,
				Icon = icon,
				Style = style
            };
            return GetMessageBoxStandardWindow(@params);
		}
	}
}
