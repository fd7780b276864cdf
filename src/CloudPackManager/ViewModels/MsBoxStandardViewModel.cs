/*
 * Decides which buttons a standard message box shows from its ButtonEnum value and writes the
 * pressed button back to the window. The constructor sets the five visibility flags once.
 * ButtonClick parses the button's parameter into a ButtonResult, stores it on the window and
 * closes the window, so whoever opened it can read the result afterwards.
 */
using System;
using CloudPackManager.DTO;
using CloudPackManager.Enums;
using CloudPackManager.Views;

namespace CloudPackManager.ViewModels
{
    /// <summary>
    /// Backs a message box with a standard set of buttons. ButtonClick records the pressed button
    /// on the window and closes it.
    /// </summary>
    public class MsBoxStandardViewModel : AbstractMsBoxViewModel
    {
        private readonly MsBoxStandardWindow _window;

        public bool IsOkShowed { get; }
        public bool IsYesShowed { get; }
        public bool IsNoShowed { get; }
        public bool IsAbortShowed { get; }
        public bool IsCancelShowed { get; }

        public MsBoxStandardViewModel(MessageBoxStandardParams @params) : base(@params)
        {
            _window = @params.Window;
            var buttons = @params.ButtonDefinitions;
            // Yes and No always appear together, and Abort or Cancel each pair with either Ok or
            // Yes/No.
            IsOkShowed = buttons == ButtonEnum.Ok || buttons == ButtonEnum.OkCancel || buttons == ButtonEnum.OkAbort;
            IsYesShowed = buttons == ButtonEnum.YesNo || buttons == ButtonEnum.YesNoCancel || buttons == ButtonEnum.YesNoAbort;
            IsNoShowed = IsYesShowed;
            IsAbortShowed = buttons == ButtonEnum.OkAbort || buttons == ButtonEnum.YesNoAbort;
            IsCancelShowed = buttons == ButtonEnum.OkCancel || buttons == ButtonEnum.YesNoCancel;
        }

        public void ButtonClick(string parameter)
        {
            // Parsing ignores case and surrounding spaces. A parameter that names no ButtonResult
            // member throws here, so the window is not closed.
            _window.ButtonResult = Enum.Parse<ButtonResult>(parameter.Trim(), true);
            _window.Close();
        }
    }
}
