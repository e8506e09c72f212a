namespace Torritix.Obviria.ServiceShell.Configuration
{
    /// <summary>
    /// Where the automatic update cycle stands.
    /// </summary>
    public enum AutoUpdateState
    {
        Default,
        Scanning,
        Downloading,
        Installing,
    }

    /// <summary>
    /// How long a user may postpone the restart of a prescribed update, in minutes.
    /// </summary>
    public enum PrescribedRemindMeLaterInterval
    {
        FiveMinutes = 5,
        FifteenMinutes = 15,
        OneHour = 60,
    }
}
