namespace EvilTim
{
    /// <summary>
    /// Everything TimPose needs for one frame, gathered in one value so the pose stays a pure
    /// function of it and can be evaluated without a live enemy.
    /// </summary>
    public struct PoseInput
    {
        /// <summary>Weights of Normal, Awareness, Aggressive, MaxFreak (float[4]); rescaled to sum 1, null or short means Normal alone.</summary>
        public float[] StateWeights;
        /// <summary>Seconds; the clock of every sway, twitch, flail and mouth flap.</summary>
        public float Time;
        /// <summary>0..1 (clamped), how much he walks: scales stride, knee bend and bob (Maximum Freak strides at least 0.35).</summary>
        public float Move;
        /// <summary>Radians of the stride cycle; the legs swap every π, so 2π is two steps.</summary>
        public float WalkPhase;
        /// <summary>0..1 weight (smoothstepped) of the slow head and torso swing while Normal.</summary>
        public float LookAround;
        /// <summary>Seconds since he began looking around; the clock of that swing (there and back in about 3.7 s).</summary>
        public float LookAroundTime;
        /// <summary>0..1 (clamped), how disturbed the Awareness pose is: more lean, twitching and eye size.</summary>
        public float Awareness;
        /// <summary>Degrees the head turns towards the watched player while aware, clamped to ±75; positive turns right.</summary>
        public float LookYaw;
        /// <summary>Degrees the head tilts towards the watched player while aware, clamped to ±35; positive looks down.</summary>
        public float LookPitch;
        /// <summary>0..1, how much the mouth flaps while he speaks (up to about 20 degrees of jaw).</summary>
        public float Talk;
        /// <summary>0..1 ease weight (smoothstepped) of the bent-over vomit pose, laid over the state poses.</summary>
        public float Vomit;
        /// <summary>0..1 ease weight (smoothstepped) of the shuddering stun pose, laid over vomit.</summary>
        public float Stunned;
        /// <summary>0..1 ease weight (smoothstepped) of the death pose; at 1 he lies tipped over on the spot.</summary>
        public float Dead;
    }
}
