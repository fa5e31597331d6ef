/*
 * Computes each frame's procedural pose from a PoseInput, writing into a caller-owned Pose.
 * Evaluate builds each weighted state pose in a per-thread scratch pose, sums them, renormalises
 * when the weights do not add to 1, adds the talking mouth flap, then eases towards the vomit,
 * stun and death poses in that order, so death overrides stun and stun overrides vomit. The state
 * poses add their own motion on top of the shared Walk cycle, and Noise and Jerk turn time into
 * repeatable hash-based wobble.
 */
using System;
using UnityEngine;

namespace EvilTim
{
    /// <summary>
    /// Procedural poses: the four state poses blended by weight, then the vomit, stun and
    /// death poses laid over them.
    /// </summary>
    public static class TimPose
    {
        private const int L = -1, R = 1;
        /// <summary>
        /// Scratch poses reused on every call; ThreadStatic gives each thread its own pair, created
        /// on the first Evaluate on that thread.
        /// </summary>
        [ThreadStatic] private static Pose _tmp, _tmp2;

        /// <summary>
        /// Blends the state poses by <see cref="PoseInput.StateWeights"/> (normal only when there
        /// are none), adds the talking mouth, then eases towards the vomit, stun and death poses.
        /// </summary>
        public static void Evaluate(in PoseInput i, Pose p)
        {
            if (_tmp == null) { _tmp = new Pose(); _tmp2 = new Pose(); }
            // p must start cleared because the blend below only adds into it.
            p.Clear();

            float total = 0f;
            for (int st = 0; st < 4; st++)
            {
                // A null or short StateWeights array counts as weight 1 for the normal pose and 0
                // for the rest; weights at or below 1e-4 are skipped.
                float w = i.StateWeights != null && st < i.StateWeights.Length
                    ? i.StateWeights[st] : (st == 0 ? 1f : 0f);
                if (w <= 1e-4f) continue;

                _tmp.Clear();
                // Clear zeroed EyeScale, so it is reset to 1; a state pose that does not set it,
                // such as Normal, still contributes a neutral eye scale.
                _tmp.EyeScale = 1f;
                switch (st)
                {
                    case 0: Normal(i, _tmp); break;
                    case 1: Aware(i, _tmp); break;
                    case 2: Aggressive(i, _tmp); break;
                    default: MaxFreak(i, _tmp); break;
                }
                p.AddScaled(_tmp, w);
                total += w;
            }

            // With no usable weight the normal pose is written straight into p, and EyeScale
            // restored because p.Clear set it to 0.
            if (total <= 1e-4f)
            {
                Normal(i, p);
                p.EyeScale = 1f;
            }
            else if (Math.Abs(total - 1f) > 0.001f)
            {
                // Weights of 0.5 and 1.0 total 1.5, so every summed value is scaled by about
                // 0.667; the scaled copy goes through _tmp because AddScaled cannot scale p in
                // place.
                float inv = 1f / total;
                _tmp.Clear(); _tmp.AddScaled(p, inv);
                p.Clear(); p.AddScaled(_tmp, 1f);
            }
            // Talking: an uneven flap of the mouth
            p.X[3] += i.Talk * (5f + 15f * Math.Abs(Sin(i.Time * 17f)) * (0.6f + 0.4f * Sin(i.Time * 5.3f)));

            // Override poses, each eased in by its own weight.
            if (i.Vomit > 0.001f)
            {
                // Vomit keeps the blended eye scale raised by 10 percent; Smooth eases the weight,
                // so Vomit 0.5 blends halfway but 0.25 only about 16 percent.
                _tmp2.Clear(); Vomit(i, _tmp2);
                _tmp2.EyeScale = p.EyeScale * 1.1f;
                p.LerpTo(_tmp2, Smooth(i.Vomit));
            }
            if (i.Stunned > 0.001f)
            {
                // Applied after vomit, so a full stun weight overrides the vomit pose.
                _tmp2.Clear(); Stun(i, _tmp2);
                _tmp2.EyeScale = 1.2f;
                p.LerpTo(_tmp2, Smooth(i.Stunned));
            }
            if (i.Dead > 0.001f)
            {
                // Applied last, so at full weight the death pose replaces everything above.
                float blend = Smooth(i.Dead);
                _tmp2.Clear(); DeadPose(_tmp2);
                _tmp2.EyeScale = 1.25f;
                p.LerpTo(_tmp2, blend);
                // lie down on the spot
                p.RootPitch = -86f * blend;
                // The root offsets are set, not blended: at Dead 1 the body pitches -86 degrees
                // and lifts 0.11, at Dead 0.5 half of each.
                p.RootLift = 0.11f * blend;
            }
        }

        // ------------------------------------------------------------- normal

        private static void Normal(in PoseInput i, Pose p)
        {
            // Walk amplitudes scale with Move clamped to 0..1, so at Move 0 there is no stride.
            float t = i.Time, move = Clamp01(i.Move);
            Walk(p, i.WalkPhase, 23f * move, 40f * move, 9f * move, 0.025f * move);
            p.X[1] += 1.5f + 0.8f * Sin(t * 1.3f);

            // arms hang by his sides and sway a little while standing
            p.Z[6] += -3f; p.Z[9] += 3f;
            // The idle sway fades out as move rises, and the second arm is 1.7 radians out of
            // phase so the arms do not sway in step.
            p.X[6] += 2.5f * Sin(t * 1.1f) * (1f - move);
            p.X[9] += 2.5f * Sin(t * 1.1f + 1.7f) * (1f - move);

            // Indices 7 and 10 get a base -4 degrees and bend up to 5 more on opposite halves of
            // the stride; Math.Max drops the other half instead of reversing it.
            p.X[7] += -4f - 5f * move * Math.Max(0f, Sin(i.WalkPhase + 0.6f));
            p.X[10] += -4f - 5f * move * Math.Max(0f, -Sin(i.WalkPhase + 0.6f));

            // his head drifts slowly
            p.Y[2] += 10f * Noise(t * 0.25f, 3f);
            p.X[2] += 3f * Noise(t * 0.3f, 4f);
            // looking around: a slow swing of head and torso
            float look = Smooth(i.LookAround);
            // Smooth clamps and eases LookAround; the torso swing trails the head by 0.5 radians,
            // at most 62 degrees of head yaw and 16 of torso yaw.
            if (look > 0f)
            {
                float swing = Sin(i.LookAroundTime * 1.7f);
                p.Y[2] += look * 62f * swing;
                p.Y[1] += look * 16f * Sin(i.LookAroundTime * 1.7f - 0.5f);
                p.X[2] += look * -4f;
            }
        }

        // ------------------------------------------------------------- aware

        private static void Aware(in PoseInput i, Pose p)
        {
            float t = i.Time, move = Clamp01(i.Move);
            // At zero Awareness the twitching still runs at 30 percent strength.
            float awake = 0.3f + 0.7f * Clamp01(i.Awareness);   // how disturbed he is

            Walk(p, i.WalkPhase, 17f * move, 30f * move, 3f * move, 0.02f * move);

            p.X[1] += 9f + 5f * awake;                          // leaning forward
            p.Z[0] += 2f * awake * Sin(t * 31f);

            // the head follows the look target and twitches
            p.Y[2] += Clamp(i.LookYaw, -75f, 75f);
            // With awake 1 the torso leans 14 degrees and the head gets 6 - 14 = -8 before the
            // clamped look pitch.
            p.X[2] += 6f - (9f + 5f * awake) + Clamp(i.LookPitch, -35f, 35f); // cancels the lean
            // Each Jerk has its own seed and rate, so the twitches are uncorrelated and do not
            // snap together.
            p.Z[2] += 16f * awake * Jerk(t, 1f, 3.5f);

            p.Z[6] += -(10f + 8f * awake) + 14f * awake * Jerk(t, 2f, 5f);
            p.Z[9] += 10f + 8f * awake + 14f * awake * Jerk(t, 3f, 5.5f);
            p.X[6] += 22f * awake * Jerk(t, 4f, 6f);
            p.X[9] += -8f * awake + 22f * awake * Jerk(t, 5f, 6.5f);

            // 0.5 + 0.5 * Jerk maps the twitch into 0..1, so the bend stays on one side of the
            // base angle.
            p.X[7] += 10f + 40f * awake * (0.5f + 0.5f * Jerk(t, 6f, 4f));
            p.Z[7] += 30f * awake * Jerk(t, 7f, 7f);
            p.X[10] += -18f - 45f * awake * (0.5f + 0.5f * Jerk(t, 8f, 4.5f));
            p.Z[10] += 30f * awake * Jerk(t, 9f, 7.5f);

            p.X[8] += 50f * awake * Jerk(t, 10f, 9f);
            p.Y[8] += 70f * awake * Jerk(t, 11f, 8f);
            p.X[11] += 50f * awake * Jerk(t, 12f, 8.5f);
            p.Y[11] += 70f * awake * Jerk(t, 13f, 9.5f);

            p.X[3] += 4f * awake;
            // Assigned rather than added, so the eye scale runs from 1.09 to 1.3 with awake.
            p.EyeScale = 1f + 0.3f * awake;
        }

        // ----------------------------------------------------------- frantic

        private static void Aggressive(in PoseInput i, Pose p)
        {
            float t = i.Time, move = Clamp01(i.Move);
            // The arm term is 0 because the arms are driven directly below.
            Walk(p, i.WalkPhase, 30f * move, 50f * move, 0f, 0.03f * move);
            // This bounce ignores Move, so he bobs even when standing.
            p.HipsDrop += 0.03f * Math.Abs(Sin(t * 9f));

            // torso and head rocking about
            p.X[1] += 12f + 8f * Sin(t * 7.1f);
            p.Y[1] += 24f * Sin(t * 5.3f);
            p.Z[1] += 10f * Sin(t * 8.7f);
            p.Y[2] += 28f * Sin(t * 13f);
            p.Z[2] += 16f * Sin(t * 9.4f);
            p.X[2] += -6f + 8f * Sin(t * 11f);

            // flailing arms
            p.X[6] += -95f + 85f * Sin(t * 10.5f) + 25f * Noise(t * 3f, 21f);
            p.Z[6] += -(45f + 35f * Sin(t * 7.3f + 1f));
            p.X[9] += -95f + 85f * Sin(t * 9.1f + 2.1f) + 25f * Noise(t * 3f, 22f);
            p.Z[9] += 45f + 35f * Sin(t * 6.7f + 0.4f);

            p.X[7] += -35f + 65f * Sin(t * 14f + 0.7f);
            p.Z[7] += 40f * Sin(t * 11f);
            p.X[10] += -35f + 65f * Sin(t * 12.7f + 2.9f);
            p.Z[10] += 40f * Sin(t * 10.3f + 1f);

            p.X[8] += 40f * Sin(t * 17f);
            p.X[11] += 40f * Sin(t * 16f + 1.3f);

            p.X[3] += 16f;        // mouth open
            p.EyeScale = 1.5f;
        }

        // ---------------------------------------------------------- max freak

        private static void MaxFreak(in PoseInput i, Pose p)
        {
            // Move is floored at 0.35, so he keeps striding even when barely moving; at that floor
            // the leg swing is 46 * 0.35 = 16.1 degrees.
            float t = i.Time, move = Math.Max(Clamp01(i.Move), 0.35f);
            Walk(p, i.WalkPhase, 46f * move, 85f * move, 0f, 0.06f * move);
            p.X[1] += 20f + 4f * Sin(i.WalkPhase * 2f);
            // Y[1] holds only the torso turn Walk just added, so this makes that twist 50 percent
            // stronger.
            p.Y[1] *= 1.5f;
            p.Z[1] += 8f * Sin(t * 6.3f);

            p.X[2] += -14f + 6f * Sin(t * 15f);
            p.Z[2] += 20f * Sin(t * 10.7f);
            p.Y[2] += 14f * Sin(t * 13.3f);

            // arms raised above the head
            p.X[6] += -165f + 45f * Sin(t * 12f);
            p.Z[6] += -(18f + 30f * Sin(t * 8.3f));
            p.X[9] += -165f + 45f * Sin(t * 11.1f + 1.7f);
            p.Z[9] += 18f + 30f * Sin(t * 7.7f + 2f);

            p.X[7] += -25f + 55f * Sin(t * 16f + 1f);
            p.Z[7] += 35f * Sin(t * 13f);
            p.X[10] += -25f + 55f * Sin(t * 14.6f + 2.4f);
            p.Z[10] += 35f * Sin(t * 12.2f + 0.8f);

            p.X[8] += 45f * Sin(t * 19f);
            p.X[11] += 45f * Sin(t * 18f + 0.9f);

            // mouth wide open
            p.X[3] += 24f;
            p.EyeScale = 1.75f;
        }

        // ------------------------------------------------------------ vomit

        private static void Vomit(in PoseInput i, Pose p)
        {
            // Vomit, Stun and DeadPose assign absolute values into a freshly cleared pose because
            // Evaluate eases towards them with LerpTo; joints they leave alone are pulled towards
            // 0.
            float t = i.Time;
            p.X[0] = 14f;                                  // bent forward
            p.X[1] = 40f + 5f * Sin(t * 19f);
            p.X[2] = -30f + 3f * Sin(t * 23f);
            p.X[3] = 34f;                                  // mouth open
            p.X[6] = 30f; p.Z[6] = -28f;  p.X[9] = 30f; p.Z[9] = 28f;  // arms down and out
            p.X[7] = -15f; p.X[10] = -15f;
            p.Y[8] = 40f * Sin(t * 21f);   p.Y[11] = 40f * Sin(t * 20f + 1f);
            p.Z[12] = -8f; p.Z[15] = 8f;                   // feet apart
            p.X[12] = -28f; p.X[13] = 22f; p.X[14] = -8f;  // legs bracing
            p.X[15] = -28f; p.X[16] = 22f; p.X[17] = -8f;
            // LerpTo blends HipsDrop, so this crouch eases in with the vomit weight.
            p.HipsDrop = 0.05f;
        }

        // ----------------------------------------------------------- stunned

        private static void Stun(in PoseInput i, Pose p)
        {
            // a fast shudder
            float fast = 2.5f * Sin(i.Time * 41f);
            // The same 2.5 degree shudder at 41 radians per second shakes torso, head roll and
            // both arms, mirrored on the arms.
            p.X[1] = 22f + fast;
            p.X[2] = 26f; p.Z[2] = 10f + fast;
            p.Z[6] = -6f + fast;  p.Z[9] = 6f - fast;
            p.X[7] = -8f; p.X[10] = -8f;
            // knees bent
            p.X[12] = -10f; p.X[13] = 18f; p.X[14] = -8f;
            p.X[15] = -10f; p.X[16] = 18f; p.X[17] = -8f;
            p.X[3] = 10f;
            p.HipsDrop = 0.03f;
        }

        // -------------------------------------------------------------- dead

        private static void DeadPose(Pose p)
        {
            // Takes no input, so the corpse holds still once blended in; Evaluate sets RootPitch
            // and RootLift itself.
            p.Z[6] = -58f; p.X[6] = -12f;
            p.Z[9] = 44f;  p.X[9] = -6f;
            p.X[7] = -28f; p.X[10] = -12f;
            // legs splayed
            p.Z[12] = -11f; p.Z[15] = 14f;
            p.X[15] = -18f; p.X[16] = 34f;
            p.Y[2] = 32f;  
            p.X[2] = -6f;
            p.X[3] = 14f;
        }

        // ---------------------------------------------------------- shared

        private static void Walk(Pose p, float phase, float swing, float knee, float arm, float bob)
        {
            // Walk adds onto p so callers can layer offsets on it; indices 12 and 15 use opposite
            // signs of the same sine, half a cycle apart.
            float s = Sin(phase), c = Cos(phase);

            // legs swing and knees bend on the forward stroke
            p.X[12] += -swing * s - knee * 0.25f * Math.Max(0f, c);
            // Each knee bends only while the cosine is on its side, index 13 when c > 0 and index
            // 16 when c < 0, and the hip tucks by a quarter of that bend.
            p.X[13] += knee * Math.Max(0f, c);
            p.X[15] += swing * s - knee * 0.25f * Math.Max(0f, -c);
            p.X[16] += knee * Math.Max(0f, -c);

            // feet partly counter the leg angle
            p.X[14] += -0.35f * (p.X[12] + p.X[13]);
            p.X[17] += -0.35f * (p.X[15] + p.X[16]);

            // arms swing against the legs
            p.X[6] += arm * s;
            p.X[9] += -arm * s;

            // turning with the stride; a little roll
            p.Y[0] += swing * 0.16f * s;
            p.Y[1] += -swing * 0.22f * s;
            p.Z[0] += swing * 0.06f * c;
            // Math.Abs makes the bob peak twice per stride cycle.
            p.HipsDrop += bob * Math.Abs(s);
        }

        private static float Sin(float x) { return (float)Math.Sin(x); }
        private static float Cos(float x) { return (float)Math.Cos(x); }
        private static float Clamp01(float x) { return x < 0f ? 0f : x > 1f ? 1f : x; }
        private static float Clamp(float x, float a, float b) { return x < a ? a : x > b ? b : x; }
        /// <summary>
        /// Smoothstep on the clamped input: 0.25 gives 0.15625, 0.5 gives 0.5, and inputs outside
        /// 0..1 give 0 or 1.
        /// </summary>
        private static float Smooth(float x) { x = Clamp01(x); return x * x * (3f - 2f * x); }

        /// <summary>Hash based noise in [-1, 1].</summary>
        private static float Hash(int n, float seed)
        {
            // The fractional part of a scaled sine lies in [0, 1) and is mapped to [-1, 1); the
            // same n and seed always give the same value.
            double v = Math.Sin(n * 127.1 + seed * 311.7) * 43758.5453;
            return (float)(v - Math.Floor(v)) * 2f - 1f;
        }

        private static float Noise(float t, float seed)
        {
            // Smoothstep between the hashes at the integers around t, so t = 2.5 lands halfway
            // between Hash(2) and Hash(3).
            int i = (int)Math.Floor(t);
            float f = t - i;
            return Hash(i, seed) + (Hash(i + 1, seed) - Hash(i, seed)) * Smooth(f);
        }

        /// <summary>
        /// Random value in [-1, 1] that jumps to a new target <paramref name="rate"/> times per second,
        /// easing over the first 0.22 of each interval and holding after that.
        /// </summary>
        private static float Jerk(float t, float seed, float rate)
        {
            float k = t * rate;
            int i = (int)Math.Floor(k);
            const float hold = 0.22f;
            // f reaches 1 after 0.22 of each interval and Smooth clamps it there, so the value
            // eases from Hash(i - 1) to Hash(i) and then holds; with rate 4 and t = 1.03, k = 4.12
            // and f is about 0.55.
            float f = (k - i) / hold;
            return Hash(i - 1, seed) + (Hash(i, seed) - Hash(i - 1, seed)) * Smooth(f);
        }
    }
}
