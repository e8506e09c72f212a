namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// What an operation's Main returns.
    /// </summary>
    public abstract class OperationResult
    {
    }
}
