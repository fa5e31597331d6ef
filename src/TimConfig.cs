/*
 * Declares every user setting of the mod in the BepInEx config file and keeps the resulting
 * entries. The constructor binds each setting once under a section and key with a default value.
 * Most numeric settings carry an AcceptableValueRange, and the voice-line settings are
 * comma-separated clip names whose description lists the clips found by TimAssets. The static
 * Clamp helper bounds float values and maps NaN to the lower limit.
 */
using System;
using BepInEx.Configuration;

namespace EvilTim
{
    /// <summary>
    /// The entries are built only in the constructor. Readonly keeps the entry references fixed,
    /// while each entry's Value can still change when the file is edited or reloaded.
    /// </summary>
    public sealed class TimConfig
    {
        /// <summary>
        /// Spawning entries are integer weights and a count, with ranges such as 0-1000 for rarity
        /// and 0-20 for the per-round maximum. Plugin.Awake reads the two rarity values when it
        /// logs the load message.
        /// </summary>
        public readonly ConfigEntry<int> IndoorRarity;
        public readonly ConfigEntry<int> OutdoorRarity;
        public readonly ConfigEntry<int> MaxCount;
        public readonly ConfigEntry<float> PowerLevel;

        /// <summary>
        /// Sense ranges and angles are given in metres and in degrees to either side. The timing
        /// entries below are in seconds, with lower limits above zero except the calm period, which
        /// may be 0.
        /// </summary>
        public readonly ConfigEntry<float> HearingDistance;
        public readonly ConfigEntry<float> SightRange;
        public readonly ConfigEntry<float> SightAngle;
        public readonly ConfigEntry<float> AwarenessDuration;
        public readonly ConfigEntry<float> AggressiveDuration;
        public readonly ConfigEntry<float> LoseTargetTimeout;
        public readonly ConfigEntry<float> CalmAfterKill;

        /// <summary>
        /// Speeds are multipliers of the player's walking speed, not absolute speeds. The Maximum
        /// Freak limit of 6 is higher than the limit of 5 for the other states.
        /// </summary>
        public readonly ConfigEntry<float> NormalSpeed;
        public readonly ConfigEntry<float> AwarenessSpeed;
        public readonly ConfigEntry<float> AggressiveSpeed;
        public readonly ConfigEntry<float> MaxFreakSpeed;

        /// <summary>
        /// Damage values are whole points, and the Maximum Freak factor scales the flail damage.
        /// Health counts hits, and 0 is allowed by its 0-1000 range.
        /// </summary>
        public readonly ConfigEntry<int> AttackDamage;
        public readonly ConfigEntry<float> MaxFreakDamageMultiplier;
        public readonly ConfigEntry<int> VomitDamage;
        public readonly ConfigEntry<float> FlailRange;
        public readonly ConfigEntry<float> VomitRange;
        public readonly ConfigEntry<int> Health;

        /// <summary>
        /// Volume is a 0-1 factor. The two gap settings have independent ranges of 1-600 seconds,
        /// and nothing here orders the minimum against the maximum.
        /// </summary>
        public readonly ConfigEntry<float> Volume;
        public readonly ConfigEntry<float> AudioRange;
        public readonly ConfigEntry<float> NormalVoiceMinGap;
        public readonly ConfigEntry<float> NormalVoiceMaxGap;

        /// <summary>
        /// These string entries have no value range. Their text is meant for
        /// TimAssets.ResolveClips, which ignores case, spaces and a .wav or .mp3 ending, and warns
        /// about unknown names instead of rejecting them.
        /// </summary>
        public readonly ConfigEntry<string> NormalLines;
        public readonly ConfigEntry<string> AwarenessLines;
        public readonly ConfigEntry<string> AggressiveLines;
        public readonly ConfigEntry<string> MaxFreakLines;
        public readonly ConfigEntry<string> VomitSounds;
        public readonly ConfigEntry<string> DeathSound;
        public readonly ConfigEntry<string> HurtSound;

        /// <summary>
        /// The description takes 1.0 as a 1.95 m figure, so the default of 1.45 corresponds to
        /// about 2.83 m.
        /// </summary>
        public readonly ConfigEntry<float> ModelScale;

        /// <summary>
        /// Bind returns the value already stored in the file when the section and key exist, and
        /// otherwise writes the default. Renaming a key or section therefore drops a user's saved
        /// value for it.
        /// </summary>
        public TimConfig(ConfigFile cfg)
        {
            // AcceptableValueRange makes BepInEx keep the stored value inside the given bounds, so
            // an out-of-range edit in the file is brought back to the nearest limit.
            IndoorRarity = cfg.Bind("Spawning", "Indoor spawn rarity", 30, new ConfigDescription(
                "Spawn weight inside facilities on every moon. 0 = never spawns indoors. For comparison, common vanilla enemies sit around 30-80 and rare ones below 10.",
                new AcceptableValueRange<int>(0, 1000)));
            OutdoorRarity = cfg.Bind("Spawning", "Outdoor spawn rarity", 15, new ConfigDescription(
                "Spawn weight outside on the moon surface. 0 = never spawns outdoors.",
                new AcceptableValueRange<int>(0, 1000)));
            MaxCount = cfg.Bind("Spawning", "Maximum Evil Tims", 1, new ConfigDescription(
                "Most Evil Tims that can spawn in one round, indoors and outdoors combined.",
                new AcceptableValueRange<int>(0, 20)));
            PowerLevel = cfg.Bind("Spawning", "Power level", 2f, new ConfigDescription(
                "How much of a moon's enemy power budget one Evil Tim uses.",
                new AcceptableValueRange<float>(0f, 10f)));

            HearingDistance = cfg.Bind("Senses", "Hearing distance", 20f, new ConfigDescription(
                "Metres. Player noises (footsteps, voice, dropped items) closer than this make him walk over to investigate. Hearing never makes him aggressive. The game itself limits how far each noise carries (walking about 17 m, sprinting about 22 m).",
                new AcceptableValueRange<float>(0f, 100f)));
            SightRange = cfg.Bind("Senses", "Sight range", 30f, new ConfigDescription(
                "Metres. How far away he can spot a player in a clear line of sight.",
                new AcceptableValueRange<float>(2f, 150f)));
            SightAngle = cfg.Bind("Senses", "Sight angle", 70f, new ConfigDescription(
                "Degrees to either side of where he faces in which he can first spot a player.",
                new AcceptableValueRange<float>(10f, 180f)));
            AwarenessDuration = cfg.Bind("Behaviour", "Awareness duration", 10f, new ConfigDescription(
                "Seconds he must keep a player in sight before he turns aggressive.",
                new AcceptableValueRange<float>(0.5f, 120f)));
            AggressiveDuration = cfg.Bind("Behaviour", "Aggressive duration", 7f, new ConfigDescription(
                "Seconds of flailing and vomiting before he enters Maximum Freak.",
                new AcceptableValueRange<float>(0.5f, 120f)));
            LoseTargetTimeout = cfg.Bind("Behaviour", "Maximum Freak lose-target timeout", 12f, new ConfigDescription(
                "Seconds without seeing or being near any player before Maximum Freak ends and he calms down.",
                new AcceptableValueRange<float>(1f, 300f)));
            CalmAfterKill = cfg.Bind("Behaviour", "Calm period after a kill", 8f, new ConfigDescription(
                "Seconds after a kill during which he ignores everyone and just strolls off. Hitting him still provokes him.",
                new AcceptableValueRange<float>(0f, 120f)));

            NormalSpeed = cfg.Bind("Speed", "Normal speed multiplier", 0.6f, new ConfigDescription(
                "Multiple of the player's walking speed while wandering.",
                new AcceptableValueRange<float>(0.05f, 5f)));
            AwarenessSpeed = cfg.Bind("Speed", "Awareness speed multiplier", 0.8f, new ConfigDescription(
                "Multiple of the player's walking speed while approaching a player he can see.",
                new AcceptableValueRange<float>(0.05f, 5f)));
            AggressiveSpeed = cfg.Bind("Speed", "Aggressive speed multiplier", 1f, new ConfigDescription(
                "Multiple of the player's walking speed while flailing and vomiting.",
                new AcceptableValueRange<float>(0.05f, 5f)));
            MaxFreakSpeed = cfg.Bind("Speed", "Maximum Freak speed multiplier", 1.9f, new ConfigDescription(
                "Multiple of the player's walking speed while running you down. Players sprint at about 2.25.",
                new AcceptableValueRange<float>(0.05f, 6f)));

            AttackDamage = cfg.Bind("Combat", "Attack damage", 20, new ConfigDescription(
                "Damage of one arm-flail hit in the aggressive state. Players have 100 health.",
                new AcceptableValueRange<int>(0, 1000)));
            MaxFreakDamageMultiplier = cfg.Bind("Combat", "Maximum Freak damage multiplier", 2f, new ConfigDescription(
                "Arm-flail damage is multiplied by this during Maximum Freak.",
                new AcceptableValueRange<float>(0f, 50f)));
            VomitDamage = cfg.Bind("Combat", "Vomit damage", 10, new ConfigDescription(
                "Damage each time the vomit stream catches a player (about twice a second while it lasts).",
                new AcceptableValueRange<int>(0, 1000)));
            FlailRange = cfg.Bind("Combat", "Arm flail range", 2.6f, new ConfigDescription(
                "Metres. How close a player must be to get hit by the flailing arms.",
                new AcceptableValueRange<float>(0.5f, 10f)));
            VomitRange = cfg.Bind("Combat", "Vomit range", 6f, new ConfigDescription(
                "Metres. Reach of the vomit attack.",
                new AcceptableValueRange<float>(1f, 20f)));
            Health = cfg.Bind("Combat", "Health", 8, new ConfigDescription(
                "Shovel hits needed to kill him. 0 = cannot be killed.",
                new AcceptableValueRange<int>(0, 1000)));

            Volume = cfg.Bind("Audio", "Volume", 1f, new ConfigDescription(
                "Volume of his voice and vomiting sounds on your own game (0-1).",
                new AcceptableValueRange<float>(0f, 1f)));
            AudioRange = cfg.Bind("Audio", "Audible range", 30f, new ConfigDescription(
                "Metres at which his voice fades out completely.",
                new AcceptableValueRange<float>(5f, 150f)));
            NormalVoiceMinGap = cfg.Bind("Audio", "Wandering line minimum gap", 12f, new ConfigDescription(
                "Shortest pause in seconds between voice lines while he wanders.",
                new AcceptableValueRange<float>(1f, 600f)));
            NormalVoiceMaxGap = cfg.Bind("Audio", "Wandering line maximum gap", 28f, new ConfigDescription(
                "Longest pause in seconds between voice lines while he wanders.",
                new AcceptableValueRange<float>(1f, 600f)));

            // ClipNames is read here at construction time, so TimAssets.LoadEmbedded must already
            // have run. If no clips were loaded, the list in the text is empty.
            string available = "Available clips: " + string.Join(", ", TimAssets.ClipNames) + ". Comma-separated; leave empty for none.";
            // Defaults such as "whatthehell, ohmygod" include spaces after commas, which
            // ResolveClips trims away.
            NormalLines = cfg.Bind("Audio", "Wandering voice lines", "yeahbaby", "Voice lines used while wandering. " + available);
            AwarenessLines = cfg.Bind("Audio", "Awareness voice lines", "whatthehell, ohmygod", "Threats used while he stares at a player. " + available);
            AggressiveLines = cfg.Bind("Audio", "Aggressive voice lines", "time_to_die, whatthehell", "Voice lines used while flailing. " + available);
            MaxFreakLines = cfg.Bind("Audio", "Maximum Freak voice lines", "timdeathscream, time_to_die", "Screams and threats used during Maximum Freak. " + available);
            VomitSounds = cfg.Bind("Audio", "Vomiting sounds", "barf", "Sounds used for the vomit attack. " + available);
            DeathSound = cfg.Bind("Audio", "Death sound", "timdeathscream", "Played when he is killed. " + available);
            HurtSound = cfg.Bind("Audio", "Hurt sound", "ohmygod", "Played when he is hit. " + available);

            ModelScale = cfg.Bind("Visual", "Model scale", 1.45f, new ConfigDescription(
                "Size of the model on your own game. 1.0 is a 1.95 m man; the default makes him tower over players.",
                new AcceptableValueRange<float>(0.5f, 3f)));
        }

        /// <summary>
        /// Bounds a float without any config range. For example, Clamp(7, 0, 5) gives 5 and
        /// Clamp(-1, 0, 5) gives 0. NaN returns min, and if min is above max the result is min.
        /// </summary>
        public static float Clamp(float v, float min, float max)
        {
            if (float.IsNaN(v)) return min;
            return Math.Max(min, Math.Min(max, v));
        }
    }
}
