namespace Torritix.Obviria.ServiceShell.Logger.Constants
{
    /// <summary>
    /// Operation names that activity entries carry.
    /// </summary>
    public static class ActivityOperation
    {
        public const string Download = "Download";
    }
}
