/*
 * Drives the invite-a-friend way of unlocking the album feature. If system settings already record
 * an accepted invitation, the constructor only sets IsInvitationAccepted; otherwise it ensures a
 * persistent inviter id and takes the link from the shared invitation client, requesting it when
 * the client has none. While the request runs, IsBusy is set, and the client's update or error
 * event clears it, either publishing the link or setting IsError. The share commands open Twitter
 * and Facebook share addresses built around the link, and the exit and back commands raise the
 * unlocker events for the host.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Licensing;
using VALMEBEX.Player.UI.Licensing.PaidFeatures;
using VALMEBEX.Player.UI.Settings;
using VALMEBEX.Player.UI.Tools;

namespace VALMEBEX.Player.UI.ViewModels
{
    public class InviteFriendViewModel : UiSyncedViewModel, IAlbumFeatureUnlocker
    {
        #region private fields

        private IApplicationContext _applicationContext;

        private string _invitationLink;
        private Boolean _isInvitationAccepted;
        private Boolean _isBusy;
        private Boolean _isError;
        private InvitationClient _invitationClient;

        private DelegateCommand _shareTwitter;
        private DelegateCommand _shareFacebook;
        private DelegateCommand _exitCommand;
        private DelegateCommand _backToBuyCommand;

        /// <summary>
        /// Share address templates; their numbered placeholders are filled by String.Format in the
        /// share commands, in the order given there.
        /// </summary>
        private const String _twitterUrlShare = "http://twitter.com/share?url={0}&text={1}&via={2}";
        private const String _facebookUrlShare = "http://www.facebook.com/sharer.php?s=100&p[url]={0}&p[images][0]={1}&p[title]={2}&p[summary]={3}";
        private const String _defaultImageForSharing = "http://www.musicapp.example/share/defaultAlbumCoverImage.png";

        #endregion

        #region constructor

        public InviteFriendViewModel(IApplicationContext applicationContext)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            _applicationContext = applicationContext;
            // An accepted invitation needs no link, so the client is never touched and
            // _invitationClient stays null, which Deinitialize allows for.
            if (_applicationContext.GlobalContext.SystemSettings.IsInvitationAccepted == true)
            {
                IsInvitationAccepted = true;
                return;
            }

            // The inviter id must exist before the request below, because it is the argument
            // passed to UpdateInvitationLink.
            CheckAndSetupInviterId();
            _invitationClient = applicationContext.PaidFeaturesContext.InvitationClient;
            if (String.IsNullOrEmpty(_invitationClient.InvitationLink))
            {
                IsBusy = true;
                // Handlers are attached before the request is made, so a result or error raised
                // during the call itself is still handled.
                _invitationClient.PropertyUpdated += OnInvitationClientPropertyUpdated;
                _invitationClient.ErrorOccurred += OnInvitationClientErrorOccurred;
                _invitationClient.UpdateInvitationLink(_applicationContext.GlobalContext.SystemSettings.InviterId);
            }
            else
            {
                InvitationLink = _invitationClient.InvitationLink;
            }
        }

        public String InvitationLink
        {
            get { return _invitationLink; }
            private set
            {
                if (value == _invitationLink) return;
                _invitationLink = value;
                NotifyPropertyChanged("InvitationLink");
            }
        }

        public Boolean IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (value == _isBusy) return;
                _isBusy = value;
                NotifyPropertyChanged("IsBusy");
            }
        }

        public Boolean IsInvitationAccepted
        {
            get { return _isInvitationAccepted; }
            set
            {
                if (value == _isInvitationAccepted) return;
                _isInvitationAccepted = value;
                NotifyPropertyChanged("IsInvitationAccepted");
            }
        }

        public Boolean IsError
        {
            get { return _isError; }
            set
            {
                if (value == _isError) return;
                _isError = value;
                NotifyPropertyChanged("IsError");
            }
        }

        #endregion

        #region IAlbumFeatureUnlocker implementation

        /// <summary>
        /// Detaches from the client's events; the null check covers the early return taken when the
        /// invitation was already accepted.
        /// </summary>
        public void Deinitialize()
        {
            if (_invitationClient != null)
            {
                _invitationClient.PropertyUpdated -= OnInvitationClientPropertyUpdated;
                _invitationClient.ErrorOccurred -= OnInvitationClientErrorOccurred;
            }
        }

        public event EventHandler ExitRequested;

        public event EventHandler ChangeAlternativeRequested;

        /// <summary>
        /// This unlocker offers no key waiting: adding or removing a handler throws
        /// NotSupportedException, so hosts must not subscribe to it here.
        /// </summary>
        public event EventHandler SwitchKeyWaitingRequested
        {
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
        }

        #endregion

        #region commands

        /// <summary>
        /// Each command is created on first read and the same instance is returned afterwards, so
        /// bindings always see one object.
        /// </summary>
        public ICommand ShareTwitter
        {
            get
            {
                if (_shareTwitter == null)
                {
                    _shareTwitter = new DelegateCommand(ShareTwitterExecute);
                }
                return _shareTwitter;
            }
        }

        public ICommand ShareFacebook
        {
            get
            {
                if (_shareFacebook == null)
                {
                    _shareFacebook = new DelegateCommand(ShareFacebookExecute);
                }
                return _shareFacebook;
            }
        }

        public ICommand ExitCommand
        {
            get
            {
                if (_exitCommand == null)
                {
                    _exitCommand = new DelegateCommand(ExitCommandExecute);
                }
                return _exitCommand;
            }
        }

        public ICommand BackToBuyCommand
        {
            get
            {
                if (_backToBuyCommand == null)
                {
                    _backToBuyCommand = new DelegateCommand(BackToBuyExecute);
                }
                return _backToBuyCommand;
            }
        }

        #endregion

        #region event handlers

        /// <summary>
        /// Only a change of InvitationLink ends the busy state; other client updates are ignored.
        /// </summary>
        private void OnInvitationClientPropertyUpdated(Object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName != "InvitationLink")
            {
                return;
            }
            InvitationLink = _invitationClient.InvitationLink;
            IsBusy = false;
        }

        /// <summary>
        /// A failed request ends the busy state and sets IsError.
        /// </summary>
        private void OnInvitationClientErrorOccurred(Object sender, ErrorEventArgs args)
        {
            IsBusy = false;
            IsError = true;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Creates the inviter id once: a non-empty id already in system settings is kept;
        /// otherwise a new random GUID string is stored there.
        /// </summary>
        private void CheckAndSetupInviterId()
        {
            SystemSettings settings = _applicationContext.GlobalContext.SystemSettings;
            if (!String.IsNullOrEmpty(settings.InviterId))
            {
                return;
            }
            settings.InviterId = Guid.NewGuid().ToString();
        }

        private void ShareTwitterExecute()
        {
            // Translate returns an object that is cast to String, so a non-string translation
            // throws InvalidCastException; the link is appended directly after the translated
            // text.
            String textToInvite =
                (String) _applicationContext.GlobalContext.TranslationManager.Translate("twitterInviteText")
                + InvitationLink;
            String twitterHandle = "ExampleMusicApp";
            String url = "www.musicapp.example";
            // Process.Start with a URL hands it to the system's default handler; the template
            // receives the site address, the invitation text and the handle.
            Process.Start(String.Format(_twitterUrlShare, url, textToInvite, twitterHandle));
        }

        private void ShareFacebookExecute()
        {
            String link = InvitationLink;
            String title = (String) _applicationContext.GlobalContext.TranslationManager.Translate("facebookInviteHeader");
            String description = (String) _applicationContext.GlobalContext.TranslationManager.Translate("facebookInviteText");
            // The Facebook template receives the invitation link, the default share image, the
            // translated header and the translated text, in that order.
            Process.Start(String.Format(_facebookUrlShare, link, _defaultImageForSharing, title, description));
        }

        /// <summary>
        /// Exit and back-to-buy only raise their events through EventsHelper; closing the view or
        /// switching alternatives is up to the subscriber.
        /// </summary>
        private void ExitCommandExecute()
        {
            EventsHelper.Raise(ExitRequested, this, EventArgs.Empty);
        }

        private void BackToBuyExecute()
        {
            EventsHelper.Raise(ChangeAlternativeRequested, this, EventArgs.Empty);
        }

        #endregion
    }
}
