using System;

namespace Torritix.Obviria.Logger
{
    /// <summary>
    /// Writes levelled messages of one logger; a message may be text or an exception.
    /// </summary>
    public interface ILog
    {
        void Debug(object message, Exception exception = null);

        void Info(object message, Exception exception = null);

        void Warn(object message, Exception exception = null);

        void Error(object message, Exception exception = null);
    }
}
