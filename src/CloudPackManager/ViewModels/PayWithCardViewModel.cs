using ReactiveUI;

namespace CloudPackManager.ViewModels
{
    /// <summary>Backs the payment window for one pack.</summary>
    public class PayWithCardViewModel : ReactiveObject
    {
        public CPItemViewModel Item { get; }

        public PayWithCardViewModel(CPItemViewModel item)
        {
            Item = item;
        }
    }
}
