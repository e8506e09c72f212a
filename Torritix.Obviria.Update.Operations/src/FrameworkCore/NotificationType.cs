namespace Torritix.Obviria.FrameworkCore
{
    /// <summary>
    /// What a notification to the client application says.
    /// </summary>
    public enum NotificationType
    {
        None,
        UpdatesInstallComplete,
        SystemRestart,
        SystemRestartCancel,
        SystemRestartPrescribedUpdate,
    }
}
