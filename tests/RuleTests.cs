/*
 * Holds xUnit facts for the finer rules the jobs rest on: config clamping, clip-name matching, WAV
 * decoding, the shared spawn cap, hit timing and damage, the vomit cone, kill attribution, the
 * unkillable setting and pose blending. The timed tests step Round.Wait one Frame at a time and
 * compare Local.health before and after each step, recording when damage landed and how much.
 * Helper methods build a small WAV file in memory and call TimPose.Evaluate directly with fixed
 * inputs. Shared config values that a test changes are restored in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EvilTim.Tests
{
    /// <summary>
    /// The rules the jobs rest on, each test failing when its rule breaks.
    /// </summary>
    public class RuleTests : RoundTest
    {
        /// <summary>
        /// One frame at the example round's frame rate. Stepping by it lets Hits and VomitHits time
        /// each damage event to within a frame.
        /// </summary>
        private const float Frame = 1f / Example.Round.FrameRate;

        /// <summary>Out-of-range values in the config file read back clamped into their ranges.</summary>
        [Fact]
        public void SettingsReadFromTheFileAreClamped()
        {
            // A new GUID per run gives each test its own config file.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
            try
            {
                File.WriteAllText(path, "[Spawning]\nIndoor spawn rarity = 5000\n[Combat]\nHealth = -3\n");
                var cfg = new TimConfig(new ConfigFile(path, true));
                // 5000 is clamped down to the top of its range, 1000, and -3 is clamped up to 0.
                Assert.Equal(1000, cfg.IndoorRarity.Value);
                Assert.Equal(0, cfg.Health.Value);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>Clip lists match names loosely, warn about and drop unknown ones, keep duplicates.</summary>
        [Fact]
        public void ClipListsResolveByName()
        {
            var warnings = new List<string>();
            // Collects only warning-level entries, so the single unknown name must produce exactly
            // one warning.
            Action<LogLevel, object> listen = (level, data) => { if (level == LogLevel.Warning) warnings.Add(data.ToString()); };
            Plugin.Log.Logged += listen;
            try
            {
                // Spaces, case and a file extension are ignored, the empty entry is skipped
                // without a warning, 'foo' is dropped with one, and the repeated barf is kept,
                // giving barf, ohmygod, barf.
                var ids = TimAssets.ResolveClips("Barf.WAV, ,  OhMyGod.mp3 ,foo,barf", "Test");
                Assert.Equal(new[] { "barf", "ohmygod", "barf" }, ids.Select(i => TimAssets.ClipNames[i]));
                Assert.Contains("'foo'", Assert.Single(warnings));
            }
            finally
            {
                Plugin.Log.Logged -= listen;
            }
        }

        /// <summary>Stereo 16-bit PCM decodes past other chunks; anything else, or no samples, throws.</summary>
        [Fact]
        public void WavParseDecodesStereoPcmAndRejectsOtherData()
        {
            // Four samples over two channels make two frames, and at a rate of 2 that is 1 s. Each
            // short is divided by 32768: 16384 gives 0.5 and -32768 gives -1.
            var wav = WavData.Parse(Wav(1, 16, 16384, -16384, 0, -32768));
            Assert.Equal(2, wav.Channels);
            Assert.Equal(2, wav.Rate);
            Assert.Equal(new[] { 0.5f, -0.5f, 0f, -1f }, wav.Samples);
            Assert.Equal(1f, wav.Length);
            Assert.Throws<InvalidDataException>(() => WavData.Parse(System.Text.Encoding.ASCII.GetBytes("not a wave file at all")));
            // These must fail: 8-bit samples, format code 3, and a data chunk that holds no
            // samples.
            Assert.Throws<InvalidDataException>(() => WavData.Parse(Wav(1, 8, 0, 0)));
            Assert.Throws<InvalidDataException>(() => WavData.Parse(Wav(3, 16, 0, 0)));
            Assert.Throws<InvalidDataException>(() => WavData.Parse(Wav(1, 16)));
        }

        /// <summary>Live Tims of either type count against one cap that both types share.</summary>
        [Fact]
        public void SpawnCapIsSharedByBothTypes()
        {
            var ai = Spawn();
            Round.Wait(Frame);
            Assert.Equal(0, TimContent.OutsideType.MaxCount);
            // With one inside enemy alive and the default cap of 1, an outside spawn returns null.
            Assert.Null(Round.Spawn(true, new Vector3(200f, 0f, 0f)));
            Object.Destroy(ai.gameObject);
            Assert.Equal(1, TimContent.InsideType.MaxCount);
            Assert.Equal(1, TimContent.OutsideType.MaxCount);
            var cap = Plugin.Cfg.MaxCount.Value;
            // Under a cap of 3, two inside spawns and one outside spawn must all succeed. The cap
            // is restored in finally.
            Plugin.Cfg.MaxCount.Value = 3;
            try
            {
                Assert.NotNull(Spawn());
                Round.Wait(Frame);
                Assert.NotNull(Spawn(5f));
                Round.Wait(Frame);
                Assert.NotNull(Round.Spawn(true, new Vector3(200f, 0f, 0f)));
                Round.Wait(Frame);
                Assert.Equal(2, TimContent.InsideType.MaxCount);
                Assert.Equal(1, TimContent.OutsideType.MaxCount);
            }
            finally
            {
                Plugin.Cfg.MaxCount.Value = cap;
            }
        }

        /// <summary>A player in flail range is hit once per 1 s for 20, in Maximum Freak per 0.7 s for 40.</summary>
        [Fact]
        public void FlailHitsOncePerCooldownAndFreakMultipliesDamage()
        {
            var duration = Plugin.Cfg.AggressiveDuration.Value;
            try
            {
                var ai = Spawn();
                // Local stands 0.5 in front of the spawn point, so every flail reaches it. The
                // high health keeps Local alive through all the hits.
                Local.transform.position = new Vector3(0f, 0f, 0.5f);
                Local.health = 1000;
                Round.Wait(0.1f);
                ai.HitEnemy(1, Local, true);
                var hits = Hits(2.5f);
                // A 1 s cooldown allows three hits in 2.5 s, near 0, 1 and 2 s, each worth 20.
                Assert.Equal(3, hits.Count);
                Assert.All(hits, h => Assert.Equal(20, h.Damage));
                Gaps(hits, 1f);
                Plugin.Cfg.AggressiveDuration.Value = 0.5f;
                // Steps one frame at a time, for at most 30 frames, until the short duration has
                // moved him into freak.
                for (var i = 0; i < 30 && ai.currentBehaviourStateIndex != EvilTimAI.StateMaxFreak; i++) Round.Wait(Frame);
                Assert.Equal(EvilTimAI.StateMaxFreak, ai.currentBehaviourStateIndex);
                hits = Hits(2.2f);
                // In 2.2 s with 0.7 s gaps, at least three hits of 40 must land.
                Assert.True(hits.Count >= 3);
                Assert.All(hits, h => Assert.Equal(40, h.Damage));
                Gaps(hits, 0.7f);
            }
            finally
            {
                Plugin.Cfg.AggressiveDuration.Value = duration;
            }
        }

        /// <summary>Vomit hits in front at 0.45, 0.95 and 1.45 s, none in the act's tail, none behind.</summary>
        [Fact]
        public void VomitHitsOnlyInItsConeAndAtMostThreeTimes()
        {
            var sounds = Plugin.Cfg.VomitSounds.Value;
            var duration = Plugin.Cfg.AggressiveDuration.Value;
            // The vomit sound list is set to one clip whose length, as Load asserts, is 2.2, and
            // the act's duration must match it. The long aggressive duration keeps him out of
            // freak during the test.
            Plugin.Cfg.VomitSounds.Value = "timdeathscream";
            Plugin.Cfg.AggressiveDuration.Value = 60f;
            try
            {
                var ai = Spawn();
                Round.Wait(0.1f);
                ai.HitEnemy(1, Local, true);
                // Each frame, Local is kept 3 units in front of him until he starts to vomit.
                UntilVomit(ai, (p, f) => Local.transform.position = p + f * 3f);
                Assert.Equal(2.2f, ai.actDuration, 3);
                var ticks = VomitHits(ai);
                Assert.Equal(3, ticks.Count);
                // Hit k must land between 0.45 + 0.5k and 0.6 + 0.5k seconds after the act starts:
                // 0.45–0.6, 0.95–1.1 and 1.45–1.6.
                for (var k = 0; k < 3; k++) Assert.InRange(ticks[k], 0.45f + 0.5f * k, 0.6f + 0.5f * k);
                // On the second vomit, Local stands 5 units behind him and player 1 in front, so
                // Local must take no vomit damage.
                UntilVomit(ai, (p, f) =>
                {
                    Local.transform.position = p - f * 5f;
                    Round.Players[1].transform.position = p + f * 3f;
                });
                Assert.Empty(VomitHits(ai));
            }
            finally
            {
                Plugin.Cfg.VomitSounds.Value = sounds;
                Plugin.Cfg.AggressiveDuration.Value = duration;
            }
        }

        /// <summary>Only a death within 5 s of his last hurt counts as his kill and calms him.</summary>
        [Fact]
        public void OnlyADeathSoonAfterHisHurtCountsAsHisKill()
        {
            var ai = Spawn();
            Round.Wait(0.1f);
            ai.HitEnemy(1, Local, true);
            // A death 5.5 s after his last hurt does not count as his kill, so he stays
            // aggressive. A death 1 s after does count, so he calms.
            HurtThenDie(ai, 5.5f);
            Assert.Equal(EvilTimAI.StateAggressive, ai.currentBehaviourStateIndex);
            // Local is revived by hand so the second HurtThenDie can hurt Local again.
            Local.isPlayerDead = false;
            Local.health = 100;
            HurtThenDie(ai, 1f);
            Assert.Equal(EvilTimAI.StateNormal, ai.currentBehaviourStateIndex);
        }

        /// <summary>Health 0 in the settings: hits still provoke him and play the hurt sound, but never kill.</summary>
        [Fact]
        public void ZeroHealthSettingMakesHimUnkillable()
        {
            var health = Plugin.Cfg.Health.Value;
            Plugin.Cfg.Health.Value = 0;
            try
            {
                var ai = Spawn();
                Round.Wait(0.1f);
                for (var i = 0; i < 12; i++)
                {
                    ai.HitEnemy(1, Local, true);
                    Round.Wait(0.1f);
                }
                Assert.False(ai.isEnemyDead);
                Assert.Equal(EvilTimAI.StateAggressive, ai.currentBehaviourStateIndex);
                // Every one of the 12 hits plays the hurt voice, even though none of them kills.
                Assert.Equal(12, Lines.Count(l => l.EndsWith("voice: EvilTim_ohmygod")));
            }
            finally
            {
                Plugin.Cfg.Health.Value = health;
            }
        }

        /// <summary>State weights are rescaled to sum 1; vomit, stun and death override in that order.</summary>
        [Fact]
        public void PoseNormalisesWeightsAndLaysOverridesInOrder()
        {
            // Weights of 0.6/0.4 and 0.3/0.2 have the same ratio, so after rescaling they must
            // give the same pose. Null weights must pose exactly like full weight on the first
            // state.
            Same(Evaluate(new[] { 0.6f, 0.4f, 0f, 0f }), Evaluate(new[] { 0.3f, 0.2f, 0f, 0f }));
            Same(Evaluate(new[] { 1f, 0f, 0f, 0f }), Evaluate(null));
            var dead = Evaluate(null, dead: 1f);
            // Death outranks vomit and stun, so full death alone must equal a pose with every
            // override at 1, whatever the state weights.
            Same(dead, Evaluate(new[] { 0f, 0f, 1f, 0f }, 1f, 1f, 1f));
            Assert.Equal(1.25f, dead.EyeScale, 3);
            Assert.Equal(-86f, dead.RootPitch, 3);
            // Stun outranks vomit, so vomit 1 plus stun 1 must equal stun alone.
            var stunned = Evaluate(null, 1f, 1f);
            Same(Evaluate(null, stunned: 1f), stunned);
            Assert.Equal(1.2f, stunned.EyeScale, 3);
        }

        private static byte[] Wav(short format, short bits, params short[] samples)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // The header carries a zero RIFF size, then a LIST chunk of size 3 padded with one
            // byte, so the parser has to skip an odd-sized chunk before it reaches fmt.
            w.Write("RIFF\0\0\0\0WAVELIST\x03\0\0\0abc\0fmt \x10\0\0\0".Select(c => (byte)c).ToArray());
            // The fmt fields are written in order: format, 2 channels, sample rate 2, byte rate 8,
            // block align 4, then bits per sample.
            w.Write(format);
            w.Write((short)2);
            w.Write(2);
            w.Write(8);
            w.Write((short)4);
            w.Write(bits);
            w.Write("data".Select(c => (byte)c).ToArray());
            // The data size is two bytes per sample.
            w.Write(samples.Length * 2);
            foreach (var s in samples) w.Write(s);
            return stream.ToArray();
        }

        private List<(float Time, int Damage)> Hits(float seconds)
        {
            var hits = new List<(float, int)>();
            // Steps one frame at a time for the given number of seconds, recording the time and
            // size of each drop in Local's health.
            for (var i = 0; i < seconds / Frame; i++)
            {
                var health = Local.health;
                Round.Wait(Frame);
                if (Local.health != health) hits.Add((Round.Now, health - Local.health));
            }
            return hits;
        }

        private static void Gaps(List<(float Time, int Damage)> hits, float cooldown)
        {
            // Each gap must be at least the cooldown, less 0.01 for frame rounding, and at most
            // 0.2 more than it.
            for (var i = 1; i < hits.Count; i++) Assert.InRange(hits[i].Time - hits[i - 1].Time, cooldown - 0.01f, cooldown + 0.2f);
        }

        private void UntilVomit(EvilTimAI ai, Action<Vector3, Vector3> place)
        {
            // For up to 300 frames, place positions the players each frame relative to his current
            // position and facing.
            for (var i = 0; i < 300 && ai.act != EvilTimAI.ActVomit; i++)
            {
                place(ai.transform.position, ai.transform.forward);
                Round.Wait(Frame);
            }
            Assert.Equal(EvilTimAI.ActVomit, ai.act);
        }

        private List<float> VomitHits(EvilTimAI ai)
        {
            // Times are measured from actStartTime, so they line up with the 0.45 s offsets
            // checked above.
            var start = ai.actStartTime;
            var hits = new List<float>();
            while (ai.act == EvilTimAI.ActVomit)
            {
                var health = Local.health;
                Round.Wait(Frame);
                if (Local.health == health) continue;
                // Every vomit hit must take exactly 10.
                Assert.Equal(10, health - Local.health);
                hits.Add(Time.time - start);
            }
            return hits;
        }

        private void HurtThenDie(EvilTimAI ai, float after)
        {
            var health = Local.health;
            Local.transform.position = ai.transform.position;
            // Local is placed on top of him, then the loop waits up to 30 frames for his first
            // hurt.
            for (var i = 0; i < 30 && Local.health == health; i++) Round.Wait(Frame);
            Assert.True(Local.health < health);
            // Local is then moved far away, so no further hurt can come from him.
            Local.transform.position = new Vector3(0f, 0f, -150f);
            Round.Wait(after);
            // The death comes from another cause, so only its timing relative to his last hurt
            // decides whether it counts as his kill.
            Local.DamagePlayer(100, true, true, CauseOfDeath.Crushing);
            Round.Wait(0.2f);
        }

        private static Pose Evaluate(float[] weights, float vomit = 0f, float stunned = 0f, float dead = 0f)
        {
            // Every input is fixed except the weights and overrides, so differences between poses
            // come from those alone.
            var input = new PoseInput
            {
                StateWeights = weights, Time = 1.3f, Move = 0.5f, WalkPhase = 1f, Awareness = 0.5f,
                LookYaw = 20f, Vomit = vomit, Stunned = stunned, Dead = dead,
            };
            var pose = new Pose();
            TimPose.Evaluate(in input, pose);
            return pose;
        }

        private static void Same(Pose expected, Pose actual)
        {
            // Compares every joint angle, plus hips drop and eye scale, to three decimals.
            float[] Fields(Pose p) => p.X.Concat(p.Y).Concat(p.Z).Append(p.HipsDrop).Append(p.EyeScale).ToArray();
            Assert.All(Fields(expected).Zip(Fields(actual)), f => Assert.Equal(f.First, f.Second, 3));
        }
    }
}
