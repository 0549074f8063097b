namespace CrystalCommand.UI
{
    /// <summary>Menu width classes, narrowest first.</summary>
    public enum MenuBreakpoint { Narrow, Compact, Medium, Wide }

    /// <summary>Supported UI languages.</summary>
    public enum UiLocale { En, Ro }
}
