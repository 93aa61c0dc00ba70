internal static class BuildMetadata
{
    /// <summary>
    /// Being const, this value is copied into every assembly that references it.
    /// </summary>
    public const string Version = "1.0.38";
}
