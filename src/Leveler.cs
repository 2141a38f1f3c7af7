using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VoiceLeveler.Discord;

namespace VoiceLeveler
{
    internal enum LevelerState { DiscordClosed, DiscordStarting, NeedsRestart, NotInVoice, Listening, Balancing, Paused }

    /// <summary>What the window shows at one moment; a new one is made for each change, so it is read whole.</summary>
    internal sealed class LevelerSnapshot
    {
        public LevelerSnapshot(LevelerState state, string headline, string detail, bool offersDiscordAction,
            IReadOnlyList<MemberStatus> members)
        {
            State = state;
            Headline = headline;
            Detail = detail;
            OffersDiscordAction = offersDiscordAction;
            Members = members;
        }

        public LevelerState State { get; }
        public string Headline { get; }
        public string Detail { get; }
        public bool OffersDiscordAction { get; }
        public IReadOnlyList<MemberStatus> Members { get; }
    }

    /// <summary>One slider the program moved, for the window's Recent changes.</summary>
    internal sealed class Change
    {
        public Change(DateTime at, string text) { At = at; Text = text; }
        public DateTime At { get; }
        public string Text { get; }
    }

    /// <summary>
    /// Reads your call from Discord on each Refresh, keeps what it has heard of each person, and moves
    /// their User Volume sliders so everyone sounds equally loud.
    /// </summary>
    internal sealed class Leveler
    {
        /// <summary>A slider moves only when it is off by more than this many percent, so nobody is nudged every second.</summary>
        private const double Step = 3;
        /// <summary>MemberList's bar is full at 200%, Discord's top.</summary>
        private const double MaxPercent = 200;
        private const int ChangesKept = 6;
        /// <summary>How long a Discord the program started may take to open its port before the user is asked to restart it.</summary>
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);

        private readonly Settings settings;
        private readonly DebugPort port = new DebugPort();
        private readonly Dictionary<string, MemberStatus> heard = new Dictionary<string, MemberStatus>();
        private readonly List<Change> changes = new List<Change>();
        private DateTime? startedAt;

        public Leveler(Settings settings)
        {
            this.settings = settings;
            Show(LevelerState.DiscordClosed);
        }

        public LevelerSnapshot Current { get; private set; }
        public IReadOnlyList<Change> RecentChanges => changes;
        public bool Paused { get; set; }

        /// <summary>Start Discord, or Restart Discord when it runs without the port: either way it is started with the port.</summary>
        public void DiscordAction()
        {
            if (DiscordApp.IsRunning)
            {
                Log.Write("Ending Discord to start it again with the debug port");
                DiscordApp.EndAll();
            }
            DiscordApp.Start();
            startedAt = DateTime.Now;
            Log.Write("Started Discord with the debug port " + DiscordApp.Port);
            Show(LevelerState.DiscordStarting);
        }

        /// <summary>One reading of the call and, unless paused, one round of levelling.</summary>
        public async Task Refresh()
        {
            CallReading call;
            List<MemberStatus> present = new List<MemberStatus>();
            try
            {
                call = await port.Read();
                // The script lists no members outside a call, so then nothing is heard or levelled.
                foreach (Person person in call.Members)
                {
                    if (!heard.TryGetValue(person.Id, out MemberStatus member))
                        heard[person.Id] = member = new MemberStatus(person.Id);
                    member.Name = person.Name;
                    member.Hear(person.Db, person.Volume);
                    present.Add(member);
                }
                if (!Paused) await Level(present);
            }
            catch (Exception e)
            {
                // A Discord that is gone, still starting, or whose page the script can't read is a
                // state the window explains, not a crash.
                if (startedAt.HasValue && DateTime.Now - startedAt < StartTimeout) Show(LevelerState.DiscordStarting, e);
                else Show(DiscordApp.IsRunning ? LevelerState.NeedsRestart : LevelerState.DiscordClosed, e);
                return;
            }
            startedAt = null;
            LevelerState state = Paused ? LevelerState.Paused
                : call.Channel == null ? LevelerState.NotInVoice
                : present.Any(m => m.HeardEnough) ? LevelerState.Balancing
                : LevelerState.Listening;
            Show(state, null, call.Channel, present);
        }

        /// <summary>Puts back every slider the program moved, and pauses so they aren't levelled again at once.</summary>
        public async Task Restore()
        {
            Paused = true;
            try
            {
                foreach (KeyValuePair<string, OriginalVolume> original in settings.Originals.ToList())
                {
                    await Move(original.Key, original.Value.Percent,
                        original.Value.Name + " back to " + original.Value.Percent.ToString("0") + "%");
                    settings.Originals.Remove(original.Key);
                    settings.Save();
                }
            }
            catch (Exception e)
            {
                // What wasn't put back stays in the settings for the next Restore.
                Log.Write("Restore stopped: " + e.Message);
            }
        }

        private async Task Level(List<MemberStatus> present)
        {
            List<MemberStatus> measured = present.Where(m => m.HeardEnough).ToList();
            if (measured.Count == 0) return;
            // Everyone is brought to the average of those heard enough, so the call as a whole keeps its loudness.
            double target = measured.Average(m => m.SpeechDb.Value);
            foreach (MemberStatus member in measured.Where(m => !m.SetByHand))
            {
                double wanted = Math.Max(0, Math.Min(MaxPercent,
                    Math.Round(100 * Math.Pow(10, (target - member.SpeechDb.Value) / 20))));
                if (Math.Abs(wanted - member.SliderPercent) <= Step) continue;
                if (!settings.Originals.ContainsKey(member.Id))
                {
                    settings.Originals[member.Id] = new OriginalVolume { Name = member.Name, Percent = member.SliderPercent };
                    settings.Save();
                }
                await Move(member.Id, wanted,
                    string.Format("{0} {1:0}% → {2:0}%", member.Name, member.SliderPercent, wanted));
            }
        }

        private async Task Move(string id, double percent, string text)
        {
            await port.SetVolume(id, percent);
            if (heard.TryGetValue(id, out MemberStatus member))
            {
                member.LastSet = percent;
                member.SliderPercent = percent;
            }
            changes.Insert(0, new Change(DateTime.Now, text));
            if (changes.Count > ChangesKept) changes.RemoveAt(ChangesKept);
            Log.Write(text);
        }

        private void Show(LevelerState state, Exception error = null, string channel = null,
            IReadOnlyList<MemberStatus> members = null)
        {
            string headline, detail;
            switch (state)
            {
                case LevelerState.DiscordStarting:
                    headline = "Connecting to Discord…";
                    detail = "Voice Leveler started Discord with its debug port and waits for it to answer.";
                    break;
                case LevelerState.NeedsRestart:
                    headline = "Discord was started without the debug port";
                    detail = "Restart it from here, so Voice Leveler can read your call. Discord closes and opens again.";
                    break;
                case LevelerState.NotInVoice:
                    headline = "Ready";
                    detail = "Connected to Discord. Join a voice channel and Voice Leveler starts listening.";
                    break;
                case LevelerState.Listening:
                    headline = "Listening in " + channel;
                    detail = "Voice Leveler is measuring how loud each person speaks. Sliders move once it has heard them for a few seconds.";
                    break;
                case LevelerState.Balancing:
                    headline = "Levelling " + channel;
                    detail = "Everyone heard enough is set to sound equally loud. A slider you move in Discord is left alone.";
                    break;
                case LevelerState.Paused:
                    headline = "Paused";
                    detail = "No slider is moved until you resume.";
                    break;
                default:
                    headline = "Discord isn't running";
                    detail = "Start it from here: Voice Leveler starts Discord with the debug port it reads your call through.";
                    break;
            }
            if (Current == null || Current.State != state)
                Log.Write(headline + (error == null ? "" : " (" + error.Message + ")"));
            Current = new LevelerSnapshot(state, headline, detail,
                state == LevelerState.DiscordClosed || state == LevelerState.NeedsRestart,
                members ?? new MemberStatus[0]);
        }
    }
}
