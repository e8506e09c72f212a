namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// What the service does when an update of a registered application's component is found.
    /// </summary>
    public enum UpdateAction
    {
        Notify = 0,
        SilentInstall = 1,
    }
}
