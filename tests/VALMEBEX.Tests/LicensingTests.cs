/*
 * Exercises the paid features of the started program through UiStart: the free download limiter
 * and its state kept in settings, the key entry form, the buy offer and its payment link, a stored
 * key that expires, and the invite-a-friend flow. Work on the program's objects runs through
 * UiStart.OnUi, and outcomes that arrive later are polled with UiStart.WaitFor. Each test undoes
 * in a finally block the settings and limiter slots it changed, so later tests start from the same
 * state. AnswerOnceThroughProxy answers the invitation check by pointing the default web proxy at
 * a local listener. RecordedDialogs wraps the context's paid features so that dialog requests
 * become strings in a list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using VALMEBEX.Clock;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.Logic.Enums;
using VALMEBEX.Player.UI;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Licensing;
using VALMEBEX.Player.UI.Licensing.PaidFeatures;
using VALMEBEX.Player.UI.Tools;
using VALMEBEX.Player.UI.ViewModels;
using Xunit;

namespace VALMEBEX.Tests
{
    /// <summary>
    /// The paid features as the started program holds them. Their dialogs are WPF windows, which
    /// cannot load here: the tests drive what the dialogs would call.
    /// </summary>
    [Collection("services")]
    public class LicensingTests
    {
        /// <summary>
        /// Three starts succeed and the fourth is refused. Each used slot holds a wait of about 300
        /// s, counted on DeltaClock rather than the local clock.
        /// </summary>
        [Fact]
        public void FreeLimitStartsThreeTracksAndRefusesTheFourthUntilTheWaitOnTheNtpClockIsOver()
        {
            UiStart.Start();
            var context = UiStart.Context;
            var settings = context.GlobalContext.SystemSettings;
            var limiter = context.PaidFeaturesContext.TracksDownloadLimiter;
            // All four starts run in one call on the UI thread, and their results come back as a
            // bool array.
            var added = UiStart.OnUi(() =>
            {
                // Gives back what earlier downloads hold, as a failed download does.
                while (limiter.TimeToWait > TimeSpan.Zero)
                    limiter.ReleaseTrack();
                // With three free slots, the fourth AddNewTrackDownload returns false instead of
                // throwing.
                return new[] { limiter.AddNewTrackDownload(), limiter.AddNewTrackDownload(), limiter.AddNewTrackDownload(), limiter.AddNewTrackDownload() };
            });
            // The reference time is read after the starts, so the saved update time must fall
            // between ten seconds before it and one second after it.
            var clock = DeltaClock.Instance.GetCurrentDateTime().DateTime;
            var restored = new List<TracksDownloadLimiter>();
            try
            {
                // No licence, so the refused start asks for the limit dialog for one track, which
                // shows the wait until one slot is free again.
                Assert.Equal(new[] { true, true, true, false }, added);
                Assert.False(context.PaidFeaturesContext.LicenseChecker.IsLicenseValid);
                Assert.Equal(0, limiter.TracksAvailableCount);
                // The range allows for the seconds that pass between the refused start and this
                // read, since the wait counts down from 300 s.
                Assert.InRange(UiStart.OnUi(() => limiter.GetHowMuchShouldIWait(PaidFeaturesChecker.TriggerType.DownloadLimitHit)),
                               TimeSpan.FromSeconds(290), TimeSpan.FromSeconds(300));
                // The limiter writes the time of its last change into the settings, and it must
                // match the DeltaClock time read above.
                Assert.InRange(settings.TracksAvailableLastUpdateTime, clock.AddSeconds(-10), clock.AddSeconds(1));

                // A state saved 100 s ago comes back 100 s shorter; one saved ahead of the clock
                // comes back no longer than the three slots' wait.
                settings.SetTracksAvailableInfo(clock.AddSeconds(-100), TimeSpan.FromSeconds(600));
                // A limiter built afresh restores its state from the settings. 600 s saved 100 s
                // ago leaves 500 s, less the moments since, so the range is 490 to 500.
                restored.Add(UiStart.OnUi(() => new TracksDownloadLimiter(context.GlobalContext)));
                Assert.InRange(restored[0].TimeToWait, TimeSpan.FromSeconds(490), TimeSpan.FromSeconds(500));
                // With about 500 s still to wait, out of 900 s for three slots, one slot counts as
                // free.
                Assert.Equal(1, restored[0].TracksAvailableCount);
                // The save time is an hour in the future, so the elapsed time would come out
                // negative; the restored wait must stay at the saved 900 s and not grow.
                settings.SetTracksAvailableInfo(clock.AddHours(1), TimeSpan.FromSeconds(900));
                restored.Add(UiStart.OnUi(() => new TracksDownloadLimiter(context.GlobalContext)));
                Assert.Equal(TimeSpan.FromSeconds(900), restored[1].TimeToWait);
                // With the full 900 s pending, no slot is free, so CanAddNewTrack is false.
                Assert.False(UiStart.OnUi(() => restored[1].CanAddNewTrack()));
            }
            finally
            {
                // Every limiter built here is released along with the context's own, so no pending
                // wait is left for later tests.
                UiStart.OnUi(() =>
                {
                    foreach (var each in restored)
                        while (each.TimeToWait > TimeSpan.Zero)
                            each.ReleaseTrack();
                    while (limiter.TimeToWait > TimeSpan.Zero)
                        limiter.ReleaseTrack();
                    return true;
                });
            }
        }

        /// <summary>
        /// A typed key and an empty key are both reported invalid, and Accept closes each form with
        /// Cancel. No key is stored and the licence stays invalid.
        /// </summary>
        [Fact]
        public void EveryKeyIsRefusedAndTheLicenceStaysInvalid()
        {
            UiStart.Start();
            var context = UiStart.Context;
            var forms = UiStart.OnUi(() =>
            {
                // IsKeyValid is read before Accept, so the check covers the form's own validation
                // and not what Accept does.
                var typed = new EnterKeyViewModel(context) { Key = "7Q2M-KX9D-41PB-ZC6T" };
                var empty = new EnterKeyViewModel(context) { Key = "" };
                var valid = new[] { typed.IsKeyValid, empty.IsKeyValid };
                // Accept on an invalid key ends in Cancel rather than saving the key.
                typed.AcceptCommand.Execute(null);
                empty.AcceptCommand.Execute(null);
                return Tuple.Create(valid, new[] { typed.Result, empty.Result });
            });

            Assert.Equal(new[] { false, false }, forms.Item1);
            Assert.Equal(new[] { EnterKeyViewModel.DialogResult.Cancel, EnterKeyViewModel.DialogResult.Cancel }, forms.Item2);
            // A null key in the settings shows that neither form saved its input.
            Assert.Null(context.GlobalContext.SystemSettings.PaidFeaturesLicenseKey);
            Assert.False(context.PaidFeaturesContext.LicenseChecker.IsLicenseValid);
        }

        /// <summary>
        /// The Buy and Enter key commands only raise their events, in the order they were executed.
        /// </summary>
        [Fact]
        public void TheOffersBuyLeadsToThePaymentPageForTheUserAndVersion()
        {
            UiStart.Start();
            var context = UiStart.Context;
            var requested = UiStart.OnUi(() =>
            {
                var offer = new BuyTracksUnlimitedFeatureViewModel(context);
                var events = new List<string>();
                offer.BuyRequested += (s, e) => events.Add("buy");
                offer.EnterKeyFormRequested += (s, e) => events.Add("key form");
                offer.BuyCommand.Execute(null);
                offer.EnterKeyFormCommand.Execute(null);
                return events;
            });

            // On buy, the purchase flow opens this page in the browser, then the key form.
            var page = new Uri(context.PaidFeaturesContext.FastSpringPaymentLinkGenerator.Generate(string.Empty));
            // The events arrive in command order: buy first, then the key form.
            Assert.Equal(new[] { "buy", "key form" }, requested);
            Assert.Equal("https", page.Scheme);
            // The referrer is the statistics user id in the "N" format: 32 hex digits with no
            // hyphens.
            Assert.Contains("referrer=" + context.StatisticsContext.UserId.ToString("N"), page.Query);
            // The whole version pair is expected percent-encoded, "=" included, so it travels
            // inside another parameter's value rather than as a parameter of its own.
            Assert.Contains(Uri.EscapeDataString("version=" + context.GlobalContext.SystemSettings.AppVersion), page.Query);
        }

        /// <summary>
        /// A key that is still valid at first must be listed as expired once its term runs out.
        /// UpdateLicense must then mark it expired, and the key-expired dialog must be shown
        /// exactly once.
        /// </summary>
        [Fact]
        public void AStoredKeyIsCountedDownFromItsActivationAndItsExpiryIsNoticedOnce()
        {
            UiStart.Start();
            var context = UiStart.Context;
            var settings = context.GlobalContext.SystemSettings;
            // Dialog requests from the expiry notification land in dialogs.Shown, so the test can
            // count them.
            var dialogs = new RecordedDialogs(context.PaidFeaturesContext);
            try
            {
                var parts = UiStart.OnUi(() =>
                {
                    settings.PaidFeaturesLicenseKey = "7Q2M-KX9D-41PB-ZC6T";
                    // Setting the activation ExpirationKeyTerm minus 3 s ago leaves 3 s before
                    // expiry. That is short enough to wait out, and long enough for the first
                    // asserts to see a live key.
                    settings.KeyActivationDate = DateTime.Now - LicenseChecker.ExpirationKeyTerm + TimeSpan.FromSeconds(3);
                    // A separate checker built from the settings changed just above holds this
                    // key, apart from the context's checker.
                    var checker = new LicenseChecker(context.GlobalContext, false);
                    // Only this instance's effect is checked, through the dialog it records in
                    // dialogs.
                    new ExpiratedKeysNotificationController(dialogs, checker);
                    return Tuple.Create(checker, new ExpiratedKeysController(context, checker), new UnlimitedTracksExpirationTimerViewModel(context));
                });
                var licence = parts.Item1;
                Assert.False(licence.IsKeyExpired);
                Assert.Empty(parts.Item2.ExpiredKeys);

                // WaitFor polls until the controller has noticed the expiry on its own, about 3 s
                // after the setup.
                UiStart.WaitFor(() => parts.Item2.ExpiredKeys.Contains("7Q2M-KX9D-41PB-ZC6T"), "the key listed expired");
                UiStart.OnUi(() =>
                {
                    // The checker is refreshed after the expiry has been listed, and the asserts
                    // that follow read that refreshed state.
                    licence.UpdateLicense();
                    return true;
                });
                Assert.True(licence.IsKeyExpired);
                Assert.False(licence.IsLicenseValid);
                // There is one entry only: the expiry is announced once, although both the
                // expired-keys controller and UpdateLicense have seen it.
                Assert.Equal(new[] { "key expired" }, dialogs.Shown);
                // The countdown shows only for a valid key, which no key is.
                Assert.False(parts.Item3.IsTimerEnabled);
            }
            finally
            {
                // Clearing the key and its date keeps later tests from starting with an expired
                // key stored.
                settings.PaidFeaturesLicenseKey = null;
                settings.KeyActivationDate = null;
            }
        }

        /// <summary>
        /// With the free album used up, the invitation link is built from the inviter id. A
        /// not-accepted answer keeps albums locked and posts no licence-status message; an accepted
        /// one unlocks them and posts exactly one.
        /// </summary>
        [Fact]
        public void TheInvitationLinkComesFromTheServiceAndOnlyAnAcceptedInvitationUnlocksAlbums()
        {
            UiStart.Start();
            var context = UiStart.Context;
            var settings = context.GlobalContext.SystemSettings;
            var checker = context.PaidFeaturesContext.LicenseChecker;
            var statusChecks = 0;
            // Counts UpdateLicenseStatus messages on the global mediator, which tells whether an
            // answer changed the licence.
            Mediator<ApplicationGlobalMessage>.Instance.Register(x => statusChecks++, ApplicationGlobalMessage.UpdateLicenseStatus);
            try
            {
                // The free album used up.
                UiStart.OnUi(() =>
                {
                    // Null settings put both values back to their defaults, from which one
                    // decrease is enough to use up the free album.
                    settings.IsInvitationAccepted = null;
                    settings.FreeAlbumsCount = null;
                    checker.DecreaseFreeAlbumsCount();
                    return true;
                });
                Assert.True(checker.IsFreeAlbumDownloadExpired);

                var invite = UiStart.OnUi(() => new InviteFriendViewModel(context));
                // A link or an error both end the wait, so a failed request fails the next assert
                // instead of running out the wait.
                UiStart.WaitFor(() => invite.InvitationLink != null || invite.IsError, "the invitation link");
                Assert.Equal("http://www.music-app.example/invite/?ref=" + settings.InviterId, invite.InvitationLink);

                // The invitation service says not accepted: the albums stay locked.
                UiStart.OnUi(() =>
                {
                    // This first check goes out with the default proxy left as it is, and its
                    // answer must come back as not accepted.
                    context.PaidFeaturesContext.InvitationStatusChecker.Check();
                    return true;
                });
                UiStart.WaitFor(() => settings.IsInvitationAccepted == false, "not accepted");
                Assert.True(checker.IsFreeAlbumDownloadExpired);
                // A not-accepted answer posts no status message.
                Assert.Equal(0, statusChecks);

                // A friend accepted (the test answers for the service): albums unlock.
                var request = AnswerOnceThroughProxy("true", () => UiStart.OnUi(() =>
                {
                    context.PaidFeaturesContext.InvitationStatusChecker.Check();
                    return true;
                }));
                // This time the check went through the local listener, which answered true.
                UiStart.WaitFor(() => settings.IsInvitationAccepted == true, "accepted");
                // A request sent to a proxy carries the absolute URL, so the request line is the
                // method, the full address with the inviter id in its query, then a space before
                // the HTTP version.
                Assert.StartsWith("GET http://www.music-app.example/invite/check.php?inviter_id=" + settings.InviterId + " ", request);
                Assert.False(checker.IsFreeAlbumDownloadExpired);
                // Acceptance posts exactly one UpdateLicenseStatus message.
                Assert.Equal(1, statusChecks);
            }
            finally
            {
                // Setting both back to null restores the defaults this test started from.
                settings.IsInvitationAccepted = null;
                settings.FreeAlbumsCount = null;
            }
        }

        /// <summary>
        /// Answers the next invitation check sent through the proxy setting with body; returns its
        /// request line. Other requests under way meanwhile get 503.
        /// </summary>
        private static string AnswerOnceThroughProxy(string body, Action send)
        {
            // Port 0 lets the operating system pick a free port, which is read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The process-wide default proxy is saved, so the finally block puts it back even when
            // no check arrives.
            var proxy = WebRequest.DefaultWebProxy;
            try
            {
                // Every WebRequest that uses the default proxy now sends its full request to this
                // listener.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                var answer = Task.Run(() =>
                {
                    // Connections are served one at a time until a check arrives. Each connection
                    // carries one request, because every response says Connection: close.
                    while (true)
                    {
                        using (var client = listener.AcceptTcpClient())
                        using (var stream = client.GetStream())
                        {
                            var reader = new StreamReader(stream);
                            var requestLine = reader.ReadLine() ?? "";
                            // Reads and drops header lines up to the blank line that ends them; a
                            // request body, if any, is left unread.
                            while (!string.IsNullOrEmpty(reader.ReadLine()))
                            {
                            }
                            // Only requests to check.php get the body. Anything else gets 503, so
                            // other traffic gets an answer while the loop keeps waiting for the
                            // check.
                            var isCheck = requestLine.Contains("/check.php");
                            // Content-Length takes body.Length, which equals the byte count
                            // because ASCII writes each char as one byte.
                            var response = Encoding.ASCII.GetBytes(isCheck
                                ? "HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body
                                : "HTTP/1.1 503 Service Unavailable\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                            stream.Write(response, 0, response.Length);
                            if (isCheck)
                                return requestLine;
                        }
                    }
                });
                // send runs on the calling thread while the listener task waits for its
                // connection.
                send();
                // The check has up to 15 s to arrive; otherwise the assert fails and the finally
                // block stops the listener.
                Assert.True(answer.Wait(15000));
                return answer.Result;
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                listener.Stop();
            }
        }

        /// <summary>
        /// The context's paid features with their dialogs recorded instead of shown.
        /// </summary>
        private class RecordedDialogs : IPaidFeaturesContext, ITracksLimitDialogController
        {
            /// <summary>
            /// Every member except the limit dialog controller forwards to the wrapped context.
            /// </summary>
            private readonly IPaidFeaturesContext _paid;
            public readonly List<string> Shown = new List<string>();

            public RecordedDialogs(IPaidFeaturesContext paid) { _paid = paid; }

            public InvitationStatusChecker InvitationStatusChecker => _paid.InvitationStatusChecker;
            public InvitationClient InvitationClient => _paid.InvitationClient;
            public ILicenseChecker LicenseChecker => _paid.LicenseChecker;
            public ExpiratedKeysController ExpiratedKeysController => _paid.ExpiratedKeysController;
            public TracksDownloadLimiter TracksDownloadLimiter => _paid.TracksDownloadLimiter;
            public FastSpringPaymentLinkGenerator FastSpringPaymentLinkGenerator => _paid.FastSpringPaymentLinkGenerator;
            public ExpiratedKeysNotificationController ExpiratedKeysNotificationController => _paid.ExpiratedKeysNotificationController;
            public IPaidFeature AlbumDownloadFeature => _paid.AlbumDownloadFeature;
            public ITracksUnlimitedFeature TracksUnlimitedFeature => _paid.TracksUnlimitedFeature;
            /// <summary>
            /// The wrapper returns itself here, so dialogs asked for through this context are
            /// recorded in Shown.
            /// </summary>
            public ITracksLimitDialogController TracksLimitDialogController => this;
            public void NotifyInvitationAccepted() => _paid.NotifyInvitationAccepted();

            /// <summary>
            /// Each dialog request appends one label, and the limit dialog's label keeps the track
            /// count.
            /// </summary>
            public void ShowDialog(int tracksCountToUnock) => Shown.Add("limit " + tracksCountToUnock);
            public void ShowHugeAlbumDialog() => Shown.Add("huge album");
            public void ShowKeyExpiredDialog() => Shown.Add("key expired");
        }
    }
}
