/*
 * Drives a Leveler against a Discord whose call comes from JSON, and reads and writes that call's
 * people through a debug port. Each test builds a Leveler from freshly loaded settings and
 * advances it by calling Refresh directly. The constructor clears Discord and saved settings
 * before every test, and Dispose closes the port. Tests run one at a time because they share these
 * processes, the settings file and the environment variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VoiceLeveler.Discord;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoiceLeveler.Tests
{
    /// <summary>The Leveler against the Discord stand-in, started through the program's own Start path.</summary>
    public sealed class DiscordTests : IDisposable
    {
        // Sam is quiet, Alex loud, Robin in between, Kim silent: the target is their average, -24 dB.
        private const string Call = @"{ ""channel"": ""General"", ""self"": ""me"", ""people"": [
            { ""id"": ""1"", ""name"": ""Sam"", ""db"": -30, ""volume"": 100 },
            { ""id"": ""2"", ""name"": ""Alex"", ""db"": -20, ""volume"": 100 },
            { ""id"": ""3"", ""name"": ""Robin"", ""db"": -22, ""volume"": 100 },
            { ""id"": ""4"", ""name"": ""Kim"", ""db"": null, ""volume"": 100 } ] }";

        private readonly DebugPort port = new DebugPort();

        public DiscordTests()
        {
            // Ends any Discord left from an earlier test, so every test begins with the app
            // closed.
            DiscordApp.EndAll();
            // Settings.Load then starts from defaults; File.Delete does nothing when the file is
            // absent.
            File.Delete(Path.Combine(Log.Folder, "settings.json"));
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Call);
            // A test that clears this variable gets a Discord that is in no voice channel.
            Environment.SetEnvironmentVariable("DISCORD_CALL", file);
        }

        public void Dispose()
        {
            port.Dispose();
            DiscordApp.EndAll();
        }

        [Fact]
        public async Task LevelsSpeakersAndLeavesTheSilentOneAlone()
        {
            Leveler leveler = new Leveler(Settings.Load());
            leveler.DiscordAction();
            // The Leveler has to reach Listening before Balancing, or this first wait fails.
            await Until(leveler, () => leveler.Current.State == LevelerState.Listening);
            await Until(leveler, () => leveler.Current.State == LevelerState.Balancing);

            double[] volumes = await Volumes();
            // Heard level is dB plus slider gain. The target is -24, so the quiet member needs +6
            // dB (about 200%), the loud one -4 dB (about 63%) and the middle one -2 dB (about
            // 79%).
            double[] heard = { -30 + Db(volumes[0]), -20 + Db(volumes[1]), -22 + Db(volumes[2]) };
            Assert.All(heard, db => Assert.InRange(db, -24.2, -23.8));
            // The silent member has no level, so its slider stays at 100% and it adds nothing to
            // the three changes.
            Assert.Equal(100, volumes[3]);
            Assert.Equal(3, leveler.RecentChanges.Count);
            Assert.Equal("Sam 100% → 200%", leveler.RecentChanges.Last().Text);
        }

        [Fact]
        public async Task SliderMovedByHandIsLeftAloneAndLosingThePortIsAState()
        {
            Leveler leveler = await Levelled();
            // Moves the second slider from outside the Leveler; three refreshes show that the
            // hand-set value survives repeated passes.
            await port.Evaluate("call.people[1].volume = 90");
            for (int i = 0; i < 3; i++) await leveler.Refresh();

            Assert.True(leveler.Current.Members.Single(m => m.Name == "Alex").SetByHand);
            Assert.Equal(90, (await Volumes())[1]);

            // Losing Discord under a running Leveler must show up as a state on the next refresh.
            DiscordApp.EndAll();
            await leveler.Refresh();
            Assert.Equal(LevelerState.DiscordClosed, leveler.Current.State);
        }

        [Fact]
        public async Task StartsDiscordAndRestartsOneStartedWithoutThePort()
        {
            Environment.SetEnvironmentVariable("DISCORD_CALL", null);
            Leveler leveler = new Leveler(Settings.Load());
            // With no call file, the Leveler first sees Discord closed and offers to start it.
            await leveler.Refresh();
            Assert.Equal(LevelerState.DiscordClosed, leveler.Current.State);
            Assert.True(leveler.Current.OffersDiscordAction);
            leveler.DiscordAction();
            await leveler.Refresh();
            // One refresh after the action reports DiscordStarting; with no call, Discord then
            // settles on NotInVoice.
            Assert.Equal(LevelerState.DiscordStarting, leveler.Current.State);
            await Until(leveler, () => leveler.Current.State == LevelerState.NotInVoice);

            DiscordApp.EndAll();
            // Started as by hand: the launcher without --process-start-args opens no port.
            Process.Start(new ProcessStartInfo(DiscordApp.UpdateExe, "--processStart Discord.exe") { UseShellExecute = false });
            // A new Leveler that finds a Discord without the port must offer a restart, which
            // brings Discord back with it.
            leveler = new Leveler(Settings.Load());
            await Until(leveler, () => leveler.Current.State == LevelerState.NeedsRestart);
            Assert.True(leveler.Current.OffersDiscordAction);
            leveler.DiscordAction();
            await Until(leveler, () => leveler.Current.State == LevelerState.NotInVoice);
        }

        [Fact]
        public async Task PauseStopsSliderChangesAndResumeLevelsAgain()
        {
            Leveler leveler = await Levelled();
            leveler.Paused = true;
            double[] before = await Volumes();
            // Makes the second member louder, which would otherwise call for a lower slider.
            await port.Evaluate("call.people[1].db = -10");
            for (int i = 0; i < 6; i++) await leveler.Refresh();
            Assert.Equal(LevelerState.Paused, leveler.Current.State);
            Assert.Equal(before, await Volumes());

            leveler.Paused = false;
            await leveler.Refresh();
            // One refresh after resuming is enough to lower the louder member.
            Assert.True((await Volumes())[1] < before[1]);
        }

        [Fact]
        public async Task RestorePutsSlidersBackAfterARestartAndPauses()
        {
            await Levelled();
            Leveler restarted = new Leveler(Settings.Load());
            // A fresh Leveler from the same saved settings puts every slider back at 100% and
            // pauses itself, while still listing the earlier changes.
            await restarted.Restore();

            Assert.Equal(new double[] { 100, 100, 100, 100 }, await Volumes());
            Assert.True(restarted.Paused);
            Assert.Equal(3, restarted.RecentChanges.Count);
        }

        private async Task<Leveler> Levelled()
        {
            Leveler leveler = new Leveler(Settings.Load());
            leveler.DiscordAction();
            // Three changes means every speaker has been set, since the silent member never adds
            // one.
            await Until(leveler, () => leveler.RecentChanges.Count == 3);
            return leveler;
        }

        /// <summary>
        /// Volumes come back in the call's order, so index 3 is the silent member.
        /// </summary>
        private async Task<double[]> Volumes() =>
            (await port.Evaluate("call.people.map(p => p.volume)")).ToObject<double[]>();

        /// <summary>
        /// Turns slider percent into gain: 100% is 0 dB, 200% is about +6.02 dB, and 0% gives
        /// negative infinity.
        /// </summary>
        private static double Db(double percent) => 20 * Math.Log10(percent / 100);

        /// <summary>Reads as the program's timer does, only faster, until the condition holds or ten seconds pass.</summary>
        private static async Task Until(Leveler leveler, Func<bool> done)
        {
            // Checks before each wait, so a condition that already holds costs no delay.
            for (int i = 0; i < 100 && !done(); i++)
            {
                await Task.Delay(100);
                await leveler.Refresh();
            }
            // Checks once more after the loop and puts the last state in the failure message.
            Assert.True(done(), "still " + leveler.Current.State);
        }
    }
}
