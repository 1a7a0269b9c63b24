/*
 * Plays a two-second tone made by ffmpeg through SleeperPlayer and checks its duration, pausing,
 * playing to the end, the events raised on the way, and the error for a missing file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using VALMEBEX.Player.Logic.History;
using VALMEBEX.Player.Playback;
using Xunit;

namespace VALMEBEX.Tests
{
    public class PlaybackTests
    {
        [Fact]
        public void SleeperPlayerPlaysLocalFileToTheEnd()
        {
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, "tone.m4a");
            // Needs ffmpeg on the PATH; waiting for it to exit makes sure the file is complete
            // before Initialize reads it.
            Process.Start(new ProcessStartInfo("ffmpeg", "-v error -nostdin -f lavfi -i sine=frequency=440:duration=2 \"" + file + "\"") { UseShellExecute = false }).WaitForExit();

            using (var player = new SleeperPlayer())
            {
                var changes = new List<string>();
                var finished = new ManualResetEventSlim();
                var started = false;
                Exception error = null;
                player.PropertyChanged += (s, e) =>
                {
                    // Locked because the handler may run on the player's thread while the test
                    // thread reads the list.
                    lock (changes)
                        changes.Add(e.PropertyName);
                    if (e.PropertyName == "IsFinished" && player.IsFinished)
                        finished.Set();
                };
                player.TrackStarted += () => started = true;
                player.ErrorOccured += e => error = e;

                player.Initialize(new LocalContentInfo { Path = file });
                Assert.True(player.IsInitialized);
                // The range allows for the encoder adding or trimming a few frames around two
                // seconds.
                Assert.InRange(player.Duration.TotalSeconds, 1.95, 2.1);

                player.Play();
                Thread.Sleep(700);
                player.Pause();
                var paused = player.Position;
                // About 0.7 s of playing; the wide range absorbs start-up delay.
                Assert.InRange(paused.TotalSeconds, 0.3, 1.5);
                Thread.Sleep(400);
                // An unchanged position after 400 ms shows the clock stops while paused.
                Assert.Equal(paused, player.Position);

                player.Play();
                Assert.True(finished.Wait(5000));
                Assert.Equal(player.Duration, player.Position);
                Assert.False(player.IsPlayed);
                Assert.True(started);
                Assert.Null(error);
                // Subset(superset, subset): all four names must be among those raised, and others
                // may appear too.
                Assert.Subset(new HashSet<string>(changes), new HashSet<string> { "IsInitialized", "Duration", "Position", "IsFinished" });

                player.Initialize(new LocalContentInfo { Path = Path.Combine(directory, "missing.mp3") });
                Assert.NotNull(error);
                Assert.False(player.IsInitialized);
            }
            Directory.Delete(directory, true);
        }
    }
}
