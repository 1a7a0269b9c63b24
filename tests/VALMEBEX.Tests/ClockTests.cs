using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using VALMEBEX.Clock;
using VALMEBEX.Player.UI.Contexts.Default;
using Xunit;

namespace VALMEBEX.Tests
{
    [Collection("services")]
    public class ClockTests
    {
        [Fact]
        public void StartsFromTheLastGoodNtpServerAndKeepsItsDelta()
        {
            // The program's own settings key: the clock runs once a process, whichever test starts it.
            var settings = Registry.CurrentUser.CreateSubKey(DefaultGlobalContext.RegistryPathSystemSettings);
            settings.CreateSubKey("DeltaClock").SetValue("LastNtpServer", "127.0.0.1");

            // The last good server, this machine's responder (start.sh checks that it answers), is asked
            // first; the timeout bounds the start.
            DeltaClock.Start(settings, 4000);
            for (var i = 0; i < 100 && !DeltaClock.Instance.IsInitializationCompleted; i++)
                Thread.Sleep(50);

            var now = DeltaClock.Instance.GetCurrentDateTime();
            Assert.Equal(DeltaClockType.NtpExact, now.Type);
            Assert.InRange(now.DateTime - DateTime.UtcNow, TimeSpan.FromSeconds(-2), TimeSpan.FromSeconds(2));
            var saved = settings.OpenSubKey("DeltaClock");
            Assert.Equal("127.0.0.1", saved.GetValue("LastNtpServer"));
            Assert.InRange(new DateTime((long)saved.GetValue("LastSynchronizationClock")), Process.GetCurrentProcess().StartTime.ToUniversalTime(), DateTime.UtcNow);
            Assert.NotNull(saved.GetValue("DeltaClock"));
            Assert.InRange(DeltaClock.Instance.LastSynchronization, Process.GetCurrentProcess().StartTime.ToUniversalTime(), DateTime.UtcNow);
        }
    }
}
