/*
 * Holds xUnit facts that each drive one job of the enemy plugin end to end through the RoundTest
 * base. Spawn creates an enemy, Round.Move places a player (the last argument marks outside),
 * Round.Wait lets the round run, and Lines holds the printed output, which Said searches. Most
 * tests push the enemy between its behaviour states by moving players or calling HitEnemy, then
 * assert the state index, player health or the voice lines printed. Client-side tests call the
 * ClientRpc methods directly and check what each one mirrors. Tests that change a shared
 * Plugin.Cfg value restore it in finally.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using LethalLib.Modules;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EvilTim.Tests
{
    /// <summary>
    /// One test for each job the plugin must do, through the plugin as the example joins it.
    /// </summary>
    public class JobTests : RoundTest
    {
        /// <summary>
        /// This is where the plugin's config is expected, under BepInEx/config in the current
        /// directory. Load reads it to check that the defaults were written.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", "EvilTim.cfg");

        /// <summary>
        /// Matches anywhere in everything printed so far, so a voice line from earlier in the same
        /// test also counts.
        /// </summary>
        private bool Said(string text) => Lines.Any(l => l.Contains(text));

        /// <summary>
        /// Both players step outside, out of his reach: he keeps his state until his timeout runs
        /// out, then calms down.
        /// </summary>
        private void CalmsWhenPlayersLeave(EvilTimAI ai, float keeps, float calmsWithin)
        {
            // The state is recorded before the players leave, so the first wait can check that it
            // has not changed.
            int state = ai.currentBehaviourStateIndex;
            Round.Move(0, new Vector3(0f, 0f, 4f), true);
            Round.Move(1, new Vector3(0f, 0f, 4f), true);
            // Callers choose keeps shorter than the timeout and keeps plus calmsWithin longer than
            // it, so the two asserts bracket the moment he calms down.
            Round.Wait(keeps);
            Assert.Equal(state, ai.currentBehaviourStateIndex);
            Round.Wait(calmsWithin);
            Assert.Equal(EvilTimAI.StateNormal, ai.currentBehaviourStateIndex);
        }

        /// <summary>Job 1: assets parsed, settings written, both types registered on one bestiary entry.</summary>
        [Fact]
        public void Load()
        {
            // Single also fails the test if either spawn type has been registered twice.
            var inside = Enemies.spawnableEnemies.Single(e => e.spawnType == Enemies.SpawnType.Default);
            var outside = Enemies.spawnableEnemies.Single(e => e.spawnType == Enemies.SpawnType.Outside);
            Assert.Equal(("EvilTim", 30, false), (inside.enemy.name, inside.rarity, inside.enemy.isOutsideEnemy));
            Assert.Equal(("EvilTimOutside", 15, true), (outside.enemy.name, outside.rarity, outside.enemy.isOutsideEnemy));
            // Assert.Same requires the two types to share one terminal node object, not merely two
            // equal ones.
            Assert.Same(inside.terminalNode, outside.terminalNode);
            Assert.Equal(0, inside.terminalNode.creatureFileID);

            Assert.Equal(new[] { "barf", "ohmygod", "timdeathscream", "time_to_die", "whatthehell", "yeahbaby" }, TimAssets.ClipNames);
            // Lengths are rounded to three decimals before the comparison, so float noise in the
            // decoded durations cannot fail the test. The order follows ClipNames.
            Assert.Equal(new[] { 1.8f, 0.7f, 2.2f, 1.5f, 0.9f, 1.2f }, Enumerable.Range(0, 6).Select(i => (float)Math.Round(TimAssets.ClipLength(i), 3)));
            Assert.Equal(20, TimAssets.Parts.Count);
            Assert.Contains("Indoor spawn rarity = 30", File.ReadAllText(ConfigPath));
        }

        /// <summary>Job 2: a player's edits are read back at the next start.</summary>
        [Fact]
        public void Configure()
        {
            string path = Path.GetTempFileName();
            try
            {
                // The file holds one edited value and a clip list that mixes case, includes a file
                // extension and names an unknown clip, so only time_to_die should resolve.
                File.WriteAllText(path, "[Combat]\nAttack damage = 35\n[Audio]\nAggressive voice lines = Time_To_Die.wav, nosuch\n");
                // The second argument of BepInEx's ConfigFile saves the file when it is created,
                // which is why the file is read back below.
                var cfg = new TimConfig(new ConfigFile(path, true));
                Assert.Equal(35, cfg.AttackDamage.Value);
                Assert.Equal(new[] { Clip("time_to_die") }, TimAssets.ResolveClips(cfg.AggressiveLines.Value, "Aggressive voice lines"));
                // The edited value must survive that save instead of being reset to its default.
                Assert.Contains("Attack damage = 35", File.ReadAllText(path));
            }
            finally { File.Delete(path); }
        }

        /// <summary>Job 3: runtime assets on first use, side by nearest nodes, hurt sound, radar dot, scan node, cap.</summary>
        [Fact]
        public void SpawnBuildsRuntimeParts()
        {
            var ai = Spawn();
            // A short wait lets the spawned enemy run before its runtime parts are checked.
            Round.Wait(0.1f);
            Assert.NotNull(TimAssets.BodyMaterial);
            Assert.All(ai.visual.bodyRenderers, r => Assert.Same(TimAssets.BodyMaterial, r.sharedMaterial));
            Assert.Equal("EvilTim_ohmygod", TimContent.InsideType.hitEnemyVoiceSFX.name);
            // Both enemy types must reference the same hurt clip object.
            Assert.Same(TimContent.InsideType.hitEnemyVoiceSFX, TimContent.OutsideType.hitEnemyVoiceSFX);
            Assert.True(ai.mapDot != null && ai.mapDot.enabled);
            Assert.Equal(TimContent.InfoNode.creatureFileID, ai.scanNode.creatureScanID);
            Assert.False(ai.isOutside);
            // With one inside enemy alive, the outside type's MaxCount is already 0, which shows
            // that a single cap covers both types.
            Assert.Equal(0, TimContent.OutsideType.MaxCount);

            // Destroying the first enemy frees the shared cap, so the outside spawn below can
            // succeed.
            Object.Destroy(ai.gameObject);
            var outside = Spawn(205f, 0f);
            Round.Wait(0.1f);
            Assert.True(outside.isOutside);
            Assert.All(outside.allAINodes, n => Assert.Equal("OutsideAINode", n.tag));
        }

        /// <summary>Job 4: he roams, mutters, looks around, and walks over to a player's noise within hearing.</summary>
        [Fact]
        public void WanderAndInvestigate()
        {
            var ai = Spawn();
            Round.Wait(25f);
            Assert.NotEqual(Vector3.zero, ai.transform.position);
            Assert.True(Said("voice: EvilTim_yeahbaby"));
            Assert.True(Said("looks around"));

            // A noise 25 units to his right is expected to be out of hearing, so his destination
            // must not change to it.
            Vector3 far = ai.transform.position + ai.transform.right * 25f;
            Round.Move(0, far, false);
            Round.Noise(far);
            Assert.NotEqual(far, ai.destination);

            // A noise 10 units behind him is within hearing, so he must head there even though he
            // faces away from it.
            Vector3 near = ai.transform.position - ai.transform.forward * 10f;
            Round.Move(0, near, false);
            Round.Noise(near);
            // The player is moved far off at once, so from here on he can only be following the
            // noise, not the player.
            Round.Move(0, new Vector3(0f, 0f, -200f), false);
            Assert.Equal(near, ai.destination);
            // Arrival shows up as the look-around act within 6 s, with his position less than 2.5
            // from the noise.
            Assert.True(WaitUntil(() => ai.act == EvilTimAI.ActLookAround, 6f));
            Assert.True(Vector3.Distance(ai.transform.position, near) < 2.5f);
        }

        /// <summary>Job 5: sight makes him aware and approach; lost sight sends him to the last known place; time in sight makes him aggressive.</summary>
        [Fact]
        public void NoticeAndStare()
        {
            var ai = Spawn();
            Round.Move(0, new Vector3(0f, 0f, 20f), false);
            Round.Wait(1f);
            Assert.Equal(EvilTimAI.StateAwareness, ai.currentBehaviourStateIndex);
            Assert.Equal(0, ai.watchedPlayerId);
            // A z above 1 shows that he has moved toward the player, who stands at z 20.
            Assert.True(ai.transform.position.z > 1f);
            Assert.True(Said("voice: EvilTim_ohmygod") || Said("voice: EvilTim_whatthehell"));

            // Moving the player far off breaks sight. Within 1.5 s he is back to normal, heading
            // for the last place he saw the player, (0, 0, 20).
            Round.Move(0, new Vector3(0f, 0f, -200f), false);
            Round.Wait(1.5f);
            Assert.Equal(EvilTimAI.StateNormal, ai.currentBehaviourStateIndex);
            Assert.Equal(new Vector3(0f, 0f, 20f), ai.destination);

            // With the player kept in sight, he is still only aware after 9 s and aggressive after
            // 11 s, so the threshold lies between the two waits.
            Round.Move(0, new Vector3(0f, 0f, 25f), false);
            Round.Wait(9f);
            Assert.Equal(EvilTimAI.StateAwareness, ai.currentBehaviourStateIndex);
            Round.Wait(2f);
            Assert.Equal(EvilTimAI.StateAggressive, ai.currentBehaviourStateIndex);
        }

        /// <summary>Job 6: aggressive, he flails and vomits at the nearest player with his lines, and calms without a target.</summary>
        [Fact]
        public void Aggressive()
        {
            var ai = Spawn();
            Round.Move(0, new Vector3(0f, 0f, 2f), false);
            Round.Wait(0.1f);
            // Being hit, with player 1 as the attacker, makes him aggressive at once.
            ai.HitEnemy(1, Round.Players[1], true);
            Assert.Equal(EvilTimAI.StateAggressive, ai.currentBehaviourStateIndex);
            Round.Wait(1.5f);
            // Local, player 0, stands 2 units away, so within 1.5 s at least one flail hit of 20
            // lands (100 down to 80 or lower).
            Assert.True(Local.health <= 80);
            // Four units in front of him puts Local in vomit range rather than flail range.
            Round.Move(0, ai.transform.position + ai.transform.forward * 4f, false);
            Round.Wait(0.5f);
            Assert.True(Said("vomits"));
            Assert.Same(Local, ai.targetPlayer);
            Assert.True(Said("voice: EvilTim_time_to_die") || Said("voice: EvilTim_whatthehell"));

            // He must keep his state for 2.5 s after the players leave, then calm down within
            // another 2 s.
            CalmsWhenPlayersLeave(ai, 2.5f, 2f);
        }

        /// <summary>Job 7: after the aggressive duration he runs the nearest player down for double damage, until the timeout calms him.</summary>
        [Fact]
        public void MaximumFreak()
        {
            var ai = Spawn();
            Round.Move(0, new Vector3(0f, 0f, 12f), false);
            Round.Wait(0.1f);
            // The shared setting is saved and set to 0.5 so the freak state comes quickly. The
            // finally block restores it even if the wait fails.
            float aggressive = Plugin.Cfg.AggressiveDuration.Value;
            try
            {
                Plugin.Cfg.AggressiveDuration.Value = 0.5f;
                ai.HitEnemy(1, Local, true);
                Assert.True(WaitUntil(() => ai.currentBehaviourStateIndex == EvilTimAI.StateMaxFreak, 1f));
            }
            finally { Plugin.Cfg.AggressiveDuration.Value = aggressive; }
            // The expected speed is 4.6 × 1.9 = 8.74, compared to three decimals.
            Assert.Equal(4.6f * 1.9f, ai.agent.speed, 3);
            Assert.True(WaitUntil(() => Local.health < 100, 3f));
            // One hit takes 100 down to 60. That is 40, twice the flail's 20.
            Assert.Equal(60, Local.health);

            // Freak holds on longer: his state is unchanged 11 s after the players leave, and he
            // calms within 1.5 s more.
            CalmsWhenPlayersLeave(ai, 11f, 1.5f);
        }

        /// <summary>Job 8: a kill calms him, and he ignores players in sight for the calm period.</summary>
        [Fact]
        public void Kill()
        {
            var ai = Spawn();
            Round.Move(0, new Vector3(0f, 0f, 2f), false);
            Round.Wait(0.1f);
            ai.HitEnemy(1, Local, true);
            // Allows up to 20 s of repeated hits to kill Local.
            Assert.True(WaitUntil(() => Local.isPlayerDead, 20f));
            Round.Wait(0.1f);
            Assert.Equal(EvilTimAI.StateNormal, ai.currentBehaviourStateIndex);
            // A watchedPlayerId of -1 means no player is being watched.
            Assert.Equal(-1, ai.watchedPlayerId);

            // For 7 s, player 1 is placed 5 units in front of him each second, yet he stays
            // normal, which shows the calm period at work.
            for (int i = 0; i < 7; i++)
            {
                Round.Move(1, ai.transform.position + ai.transform.forward * 5f, false);
                Round.Wait(1f);
                Assert.Equal(EvilTimAI.StateNormal, ai.currentBehaviourStateIndex);
            }
            // After about 8.6 s in total the calm period has ended, so the same placement makes
            // him aware again.
            Round.Wait(1.5f);
            Round.Move(1, ai.transform.position + ai.transform.forward * 5f, false);
            Round.Wait(0.5f);
            Assert.Equal(EvilTimAI.StateAwareness, ai.currentBehaviourStateIndex);
        }

        /// <summary>Job 9: each hit plays the hurt sound, costs health and provokes him; the last one kills him.</summary>
        [Fact]
        public void HitAndDeath()
        {
            var ai = Spawn();
            Round.Wait(0.1f);
            Round.Hit(1);
            Assert.True(Said("voice: EvilTim_ohmygod"));
            // One hit leaves 7, so the seven further hits below bring him down to his death.
            Assert.Equal(7, ai.enemyHP);
            Assert.Equal(EvilTimAI.StateAggressive, ai.currentBehaviourStateIndex);
            for (int i = 0; i < 7; i++) Round.Hit(1);
            Assert.True(ai.isEnemyDead);
            // On death, the death scream plays on creatureVoice and the radar dot is switched off.
            Assert.True(ai.creatureVoice.isPlaying);
            Assert.Equal("EvilTim_timdeathscream", ai.creatureVoice.clip.name);
            Assert.False(ai.mapDot.enabled);
        }

        /// <summary>Job 10: every frame poses him from his state and keeps his body visible to a local player on his side.</summary>
        [Fact]
        public void Animate()
        {
            var ai = Spawn();
            Round.Wait(0.5f);
            // Comparing a thigh joint's rotation 0.2 s apart shows that the walk animation is
            // moving his limbs.
            Transform thigh = ai.visual.joints[(int)Joint.ThighL];
            Quaternion before = thigh.localRotation;
            Round.Wait(0.2f);
            Assert.True(Quaternion.Angle(before, thigh.localRotation) > 1f);

            Round.Move(0, ai.transform.position + ai.transform.forward * 10f, false);
            Round.Wait(1f);
            Assert.Equal(EvilTimAI.StateAwareness, ai.currentBehaviourStateIndex);
            Round.Move(0, ai.transform.position + ai.transform.right * 2.5f, false);
            Round.Wait(0.1f);
            Quaternion head = ai.visual.joints[(int)Joint.Head].localRotation;
            // With the player 2.5 units to his right, the head's forward axis must gain an x
            // component above 0.3, meaning the head has turned that way.
            Assert.True((head * Vector3.forward).x > 0.3f);

            MeshRenderer body = ai.visual.bodyRenderers[0];
            // The body renderer is hidden by hand; within 0.6 s the per-frame update must have
            // enabled it again.
            body.enabled = false;
            Round.Wait(0.6f);
            Assert.True(body.enabled);
        }

        /// <summary>Job 10 on a client, where only the RPCs move him: freak arms, vomit blobs, the death pose.</summary>
        [Fact]
        public void AnimateFreakVomitAndDeath()
        {
            var ai = Spawn();
            Round.Wait(0.1f);
            // Disabling the AI component stops its own updates, so only the RPC calls below change
            // him, as on a client.
            ai.enabled = false;
            Transform arm = ai.visual.joints[(int)Joint.UpperArmR];
            // At rest, the upper arm's down axis points almost straight down (y < -0.9). In freak
            // it must swing up past 0.2.
            Assert.True((arm.localRotation * Vector3.down).y < -0.9f);
            ai.SetStateClientRpc(EvilTimAI.StateMaxFreak);
            Round.Wait(1f);
            Assert.True((arm.localRotation * Vector3.down).y > 0.2f);

            // Counts the scene objects drawing the shared blob mesh, which are the live vomit
            // blobs.
            Func<int> blobs = () => Object.FindObjectsOfType<MeshFilter>().Count(f => f.sharedMesh == TimAssets.BlobMesh);
            ai.SetActClientRpc(EvilTimAI.ActVomit, 1.8f, Clip("barf"));
            Round.Wait(1f);
            Assert.True(blobs() > 2);
            Round.Wait(2f);
            // After 3 s in total, well past the 1.8 s act, every blob must be gone.
            Assert.Equal(0, blobs());

            ai.KillEnemyOnOwnerClient();
            Round.Wait(3f);
            // The death pose tips the pose root to about 274° in eulerAngles' 0..360 form, which
            // is about -86°, the RootPitch the pose rule test expects.
            Assert.InRange(ai.visual.poseRoot.localRotation.eulerAngles.x, 273f, 275f);
        }

        /// <summary>Job 11: RPCs mirror state, voice, acts, watched player and calm-down; damage lands on the hurt player's own client only.</summary>
        [Fact]
        public void MirrorToClients()
        {
            var ai = Spawn();
            Round.Wait(0.1f);
            // Damage aimed at player 1 must leave that player's health untouched, because this
            // client's Local is player 0.
            ai.HurtPlayerClientRpc(1, 30, Vector3.zero, 0);
            Assert.Equal(100, Round.Players[1].health);
            ai.HurtPlayerClientRpc(0, 30, Vector3.zero, 1);
            Assert.Equal(70, Local.health);
            // A 30-damage hurt also sets Local's fear level to 0.6.
            Assert.Equal(0.6f, Local.fearLevel);
            ai.HurtPlayerClientRpc(0, 80, Vector3.zero, 1);
            // A hurt of 80 on the 70 health left kills Local, and the cause is recorded as
            // Suffocation.
            Assert.Equal(CauseOfDeath.Suffocation, Local.causeOfDeath);

            ai.SetStateClientRpc(9);
            Assert.Equal(EvilTimAI.StateMaxFreak, ai.currentBehaviourStateIndex);
            ai.SetWatchedPlayerClientRpc(1, 4f);
            Assert.Equal((1, 4f), (ai.watchedPlayerId, ai.awarenessDuration));
            ai.PlayVoiceClientRpc(Clip("yeahbaby"));
            Assert.Equal("EvilTim_yeahbaby", ai.creatureVoice.clip.name);
            ai.SetActClientRpc(EvilTimAI.ActVomit, 2f, Clip("barf"));
            Assert.Equal(EvilTimAI.ActVomit, ai.act);
            // Starting the vomit act stops the voice and puts the barf clip on creatureSFX.
            Assert.False(ai.creatureVoice.isPlaying);
            Assert.Equal("EvilTim_barf", ai.creatureSFX.clip.name);
            ai.CalmDownClientRpc();
            // Calming down clears the act and the watched player, and stops the effect sound.
            Assert.Equal((EvilTimAI.ActNone, -1), (ai.act, ai.watchedPlayerId));
            Assert.False(ai.creatureSFX.isPlaying);
        }
    }
}
