/*
 * Wraps the message box views so callers can await the button the user pressed. The standard box
 * returns a ButtonResult, and the custom box returns the pressed button's name. Show opens the
 * window non-modally and completes its task from the Closed event. ShowDialog opens it modally
 * over a visible owner, and without one it falls back to Show.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using CloudPackManager.Enums;

namespace CloudPackManager.BaseWindows
{
    /// <summary>A message box; Show and ShowDialog end with the button the user pressed.</summary>
    public interface IMsBoxWindow<T>
    {
        Task<T> Show();
        Task<T> ShowDialog(Window ownerWindow);
    }

    public class MsBoxStandardWindow : IMsBoxWindow<ButtonResult>
    {
        private readonly Views.MsBoxStandardWindow _window;

        public MsBoxStandardWindow(Views.MsBoxStandardWindow window)
        {
            _window = window;
        }

        public Task<ButtonResult> Show()
        {
            var tcs = new TaskCompletionSource<ButtonResult>();
            // TrySetResult does not throw if Closed is raised more than once. The result is read
            // at close time, so it is whatever the view's ButtonResult holds when the window
            // shuts.
            _window.Closed += (s, e) => tcs.TrySetResult(_window.ButtonResult);
            _window.Show();
            return tcs.Task;
        }

        public async Task<ButtonResult> ShowDialog(Window ownerWindow)
        {
            // A modal dialog needs a visible owner. With a null or hidden owner the box opens
            // non-modally, and the call still waits until it closes.
            if (ownerWindow == null || !ownerWindow.IsVisible)
                return await Show();
            await _window.ShowDialog(ownerWindow);
            return _window.ButtonResult;
        }
    }

    public class MsBoxCustomWindow : IMsBoxWindow<string>
    {
        private readonly Views.MsBoxCustomWindow _window;

        public MsBoxCustomWindow(Views.MsBoxCustomWindow window)
        {
            _window = window;
        }

        public Task<string> Show()
        {
            var tcs = new TaskCompletionSource<string>();
            _window.Closed += (s, e) => tcs.TrySetResult(_window.ButtonResult);
            _window.Show();
            return tcs.Task;
        }

        public async Task<string> ShowDialog(Window ownerWindow)
        {
            if (ownerWindow == null || !ownerWindow.IsVisible)
                return await Show();
            await _window.ShowDialog(ownerWindow);
            return _window.ButtonResult;
        }
    }
}
