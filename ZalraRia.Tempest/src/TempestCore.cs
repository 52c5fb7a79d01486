namespace ZalraRia.Tempest;

/// <summary>
/// Constants shared by the Tempest builds.
/// </summary>
public static class TempestCore
{
    public const string PluginGuid = "com.cyribex.tempest";
    public const string ProductName = "Tempest";
    public const string ProductVersion = "0.1.15";

    public const string Family = "Runestone";
    public const string TokenNamespace = "tempest";
    /// <summary>
    /// Gives "cyribex_tempest_", built from the namespace so the two stay in step.
    /// </summary>
    public const string TokenPrefix =
        "cyribex_" + TokenNamespace + "_";

    /// <summary>World-save key of the current event.</summary>
    public const string WorldKey = "mw.tempest.event";

    /// <summary>
    /// Separate key from WorldKey, written for the dry storm kind.
    /// </summary>
    public const string DryWorldKey = "mw.tempest.lightningstorm";

    /// <summary>
    /// Also separate from WorldKey.
    /// </summary>
    public const string ExtendedWorldKey = "mw.tempest.extended";

    /// <summary>World data key written by earlier builds.</summary>
    public const string LegacyWorldKey = "tempest.event";

    /// <summary>Game version this build is checked against, as
    /// "major.minor.patch".</summary>
    public const string SupportedGameVersion = "1.0.17";
}
