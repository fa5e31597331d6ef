namespace EvilTim
{
    /// <summary>
    /// The 18 joint slots of Pose, in its order. The names are the model's part names, so a part
    /// finds its slot by parsing its name; Count is the number of slots, not a part.
    /// </summary>
    public enum Joint
    {
        Hips,
        Spine,
        Head,
        Jaw,
        EyeL,
        EyeR,
        UpperArmL,
        ForearmL,
        HandL,
        UpperArmR,
        ForearmR,
        HandR,
        ThighL,
        ShinL,
        FootL,
        ThighR,
        ShinR,
        FootR,
        Count
    }
}
