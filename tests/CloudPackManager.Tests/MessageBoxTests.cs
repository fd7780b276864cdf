/*
 * Drives both message-box kinds headlessly. A class handler on WindowOpenedEvent records every
 * window as it opens, and the helpers press a visible button by its caption. The test then waits
 * on each Show task and checks which ButtonResult or custom button name it returns.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CloudPackManager.DTO;
using CloudPackManager.Enums;
using CloudPackManager.Models;
using Xunit;

namespace CloudPackManager.Tests
{
    public class MessageBoxTests
    {
        /// <summary>
        /// Takes the newest opened window, so each lookup must follow the Show call whose box it
        /// targets.
        /// </summary>
        static Window Opened(List<Window> opened) => opened.Last();

        static void Click(Window box, string text)
        {
            // Only visible buttons count, so a button hidden for the chosen ButtonEnum can't be
            // pressed; First throws if no visible button has that caption.
            var button = box.GetLogicalDescendants().OfType<Button>().First(b => b.IsVisible && (string)b.Content == text);
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        [AvaloniaFact]
        public void Boxes_return_the_button_pressed()
        {
            var opened = new List<Window>();
            Window.WindowOpenedEvent.AddClassHandler<Window>((w, e) => opened.Add(w));

            var standard = MessageBoxManager.GetMessageBoxStandardWindow("CloudPacks", "Sure?", ButtonEnum.YesNo, Icon.Question).Show();
            // YesNo must leave Ok hidden, so this checks only visible buttons.
            Assert.DoesNotContain(Opened(opened).GetLogicalDescendants().OfType<Button>(), b => b.IsVisible && (string)b.Content == "Ok");
            Click(Opened(opened), "No");
            TestApp.Until(() => standard.IsCompleted);
            Assert.Equal(ButtonResult.No, standard.Result);

            var custom = MessageBoxManager.GetMessageBoxCustomWindow(new MessageBoxCustomParams
            {
                ContentTitle = "CloudPacks",
                ContentMessage = "Which one?",
                ButtonDefinitions = new[] { new ButtonDefinition { Name = "Keep" }, new ButtonDefinition { Name = "Remove" } }
            }).Show();
            Click(Opened(opened), "Remove");
            TestApp.Until(() => custom.IsCompleted);
            Assert.Equal("Remove", custom.Result);
        }
    }
}
