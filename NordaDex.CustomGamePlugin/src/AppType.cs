namespace NordaDex.CustomGamePlugin
{
    /// <summary>
    /// How a local program is started: a Win32 executable or a store (UWP) package.
    /// </summary>
    public enum AppType
    {
        Win32,
        UWP
    }
}
