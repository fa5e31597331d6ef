/*
 * Holds one pose as per-joint X, Y and Z angle arrays sized by Joint.Count, plus whole-body
 * offsets, with helpers to zero it, add a weighted copy of another pose and ease towards another
 * pose.
 */
using System;

namespace EvilTim
{
    /// <summary>
    /// Joint angles per axis for the 18 joints, plus whole-body offsets.
    /// </summary>
    public sealed class Pose
    {
        public readonly float[] X = new float[(int)Joint.Count];
        public readonly float[] Y = new float[(int)Joint.Count];
        public readonly float[] Z = new float[(int)Joint.Count];
        public float HipsDrop;
        public float RootPitch;
        public float RootLift;
        public float EyeScale = 1f;

        public void Clear()
        {
            Array.Clear(X, 0, X.Length);
            Array.Clear(Y, 0, Y.Length);
            Array.Clear(Z, 0, Z.Length);
            HipsDrop = 0f;
            RootPitch = 0f;
            RootLift = 0f;
            // Clear zeroes EyeScale too, unlike its initial value of 1, so code that builds a pose
            // from scratch must set EyeScale itself.
            EyeScale = 0f;
        }

        /// <summary>
        /// RootPitch and RootLift are not accumulated here.
        /// </summary>
        public void AddScaled(Pose other, float w)
        {
            for (int i = 0; i < X.Length; i++)
            {
                X[i] += other.X[i] * w;
                Y[i] += other.Y[i] * w;
                Z[i] += other.Z[i] * w;
            }
            HipsDrop += other.HipsDrop * w;
            EyeScale += other.EyeScale * w;
        }

        public void LerpTo(Pose other, float w)
        {
            // A weight of zero or less leaves the pose unchanged; a weight of 1 copies other's
            // angles, HipsDrop and EyeScale.
            if (w <= 0f) return;
            for (int i = 0; i < X.Length; i++)
            {
                X[i] += (other.X[i] - X[i]) * w;
                Y[i] += (other.Y[i] - Y[i]) * w;
                Z[i] += (other.Z[i] - Z[i]) * w;
            }
            HipsDrop += (other.HipsDrop - HipsDrop) * w;
            EyeScale += (other.EyeScale - EyeScale) * w;
        }
    }
}
