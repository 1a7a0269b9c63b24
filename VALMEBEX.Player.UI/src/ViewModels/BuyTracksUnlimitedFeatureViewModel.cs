/*
 * The unlimited-tracks offer: its buy command and its "already bought" link each raise the event
 * the purchase flow waits for.
 */
using System;
using System.Windows.Input;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Licensing.PaidFeatures;
using VALMEBEX.Player.UI.Tools;

namespace VALMEBEX.Player.UI.ViewModels
{
    public class BuyTracksUnlimitedFeatureViewModel : UiSyncedViewModel, ITracksUnlimitedUnlocker
    {
        public BuyTracksUnlimitedFeatureViewModel(IApplicationContext applicationContext)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            // Raised with this view model as sender and empty arguments; the command does no
            // purchase work itself, leaving that to the event's subscribers.
            BuyCommand = new DelegateCommand(() => EventsHelper.Raise(BuyRequested, this, EventArgs.Empty));
            // Likewise only raises EnterKeyFormRequested, so which form opens is decided by its
            // handler.
            EnterKeyFormCommand = new DelegateCommand(() => EventsHelper.Raise(EnterKeyFormRequested, this, EventArgs.Empty));
        }

        public event EventHandler BuyRequested;

        public event EventHandler EnterKeyFormRequested;

        /// <summary>
        /// Set once in the constructor and never replaced, so a view bound to it needs no change
        /// notification.
        /// </summary>
        public ICommand BuyCommand { get; private set; }

        public ICommand EnterKeyFormCommand { get; private set; }
    }
}
