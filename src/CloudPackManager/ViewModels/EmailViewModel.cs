using System.Collections.Generic;
using ReactiveUI;

namespace CloudPackManager.ViewModels
{
    /// <summary>Backs the Contact page's quote mail.</summary>
    public class EmailViewModel : ReactiveObject
    {
        public static EmailViewModel Instance;

        /// <summary>The chosen pack's manufacturer addresses, which the quote also goes to.</summary>
        public List<string> To_Emails { get; set; } = new List<string>();

        public EmailViewModel()
        {
            Instance = this;
        }
    }
}
