/*
 * Backs a message box whose buttons come from caller-supplied definitions. The constructor takes
 * the window and the definitions from the params, and ButtonClick records the clicked button's
 * name on that window before closing it.
 */
using CloudPackManager.DTO;
using CloudPackManager.Models;
using System.Collections.Generic;
using CloudPackManager.Views;

namespace CloudPackManager.ViewModels
{
    public class MsBoxCustomViewModel : AbstractMsBoxViewModel
    {
        private MsBoxCustomWindow _window;
        public IEnumerable<ButtonDefinition> ButtonDefinitions { get; }

        public MsBoxCustomViewModel(MessageBoxCustomParams @params) : base(@params)
        {
            this._window = @params.Window;
            ButtonDefinitions = @params.ButtonDefinitions;
        }

        public void ButtonClick(string parameter)
        {
            foreach (var def in ButtonDefinitions)
            {
                // The comparison is exact and case-sensitive, and the first match wins. If nothing
                // matches, ButtonResult keeps its earlier value but the window still closes.
                if (parameter.Equals(def.Name))
                {
                    _window.ButtonResult = def.Name;
                    break;
                }
            }
            _window.Close();
        }
    }
}
