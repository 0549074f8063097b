namespace CrystalCommand.Presentation
{
    /// <summary>Mixer groups, each with its own volume and mute.</summary>
    public enum AudioGroup
    {
        Master,
        Bgm,
        Voice,
        Sfx,
        Ambient,
    }

    /// <summary>Graphics tiers; Auto picks one from the device.</summary>
    public enum GraphicsQuality
    {
        Auto,
        Low,
        Medium,
        High,
    }
}
