using System;

namespace VoiceLeveler.Discord
{
    /// <summary>One person in your voice channel, as far as the program has heard them so far.</summary>
    internal sealed class MemberStatus
    {
        /// <summary>Readings with speech before a person's average is trusted: about five seconds of talk.</summary>
        public const int HeardEnoughReadings = 5;

        private double sumDb;
        private int readings;

        public MemberStatus(string id) { Id = id; }

        public string Id { get; }
        public string Name { get; set; }

        /// <summary>The average of every level heard from them; null until they have spoken.</summary>
        public double? SpeechDb => readings > 0 ? sumDb / readings : null;

        public double SliderPercent { get; set; }
        public bool HeardEnough => readings >= HeardEnoughReadings;

        /// <summary>The user moved this slider in Discord, so the program leaves it alone from then on.</summary>
        public bool SetByHand { get; private set; }

        /// <summary>What the program last set the slider to; null while it never has.</summary>
        public double? LastSet { get; set; }

        /// <summary>Takes one reading: their level at this moment (null while silent) and the slider as Discord has it.</summary>
        public void Hear(double? db, double slider)
        {
            if (db.HasValue)
            {
                sumDb += db.Value;
                readings++;
            }
            // A slider that no longer shows what the program set was moved by someone else: the user.
            if (LastSet.HasValue && Math.Abs(slider - LastSet.Value) > 0.5) SetByHand = true;
            SliderPercent = slider;
        }
    }
}
