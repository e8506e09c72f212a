/*
 * Runs an external program, typically a package installer, behind the IExecutionOperation
 * interface. CreateExecution can strip the reboot switch from the arguments, then hands everything
 * to a private ProcessExecution. ProcessExecution starts the process without the shell and raises
 * ExecutionStarted with the live Process. When asked to wait, it records the exit code or kills
 * the program at its timeout.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Execution
{
    public class ExecutionEventArgs : EventArgs
    {
        public Process ExecutionProcess { get; }

        public ExecutionEventArgs(Process executionProcess)
        {
            ExecutionProcess = executionProcess;
        }
    }

    /// <summary>
    /// A program to run, such as a package installer.
    /// </summary>
    public interface IExecutionOperation
    {
        event EventHandler<ExecutionEventArgs> ExecutionStarted;

        /// <summary>
        /// The program's exit code; -1 when it could not run or was ended at its timeout.
        /// </summary>
        int ExitCode { get; }

        void Start();
    }

    public static class ExecutionFactory
    {
        /// <param name="suppressReboot">The program's reboot switch (<c>/r</c>) is left out.</param>
        /// <param name="timeout">Milliseconds the program may run when waited for; -1 for no limit.</param>
        public static IExecutionOperation CreateExecution(string file, string arguments, bool waitForExit, bool noWindow, bool suppressReboot = false, int timeout = -1)
        {
            // The pattern removes a standalone, case-sensitive /r with its leading space: "/s /r
            // /l=x" becomes "/s /l=x", while "/rt" and "/R" stay; null arguments turn into an
            // empty string here.
            return new ProcessExecution(file, suppressReboot ? Regex.Replace(arguments ?? string.Empty, @"(^|\s)/r(?=\s|$)", string.Empty) : arguments,
                waitForExit, noWindow, timeout);
        }

        private sealed class ProcessExecution : IExecutionOperation
        {
            private static readonly ILog _Logger = LogManager.GetLogger(typeof(ExecutionFactory));

            private readonly ProcessStartInfo _StartInfo;
            private readonly bool _WaitForExit;
            private readonly int _Timeout;

            public event EventHandler<ExecutionEventArgs> ExecutionStarted;

            /// <summary>
            /// Stays -1 for runs not waited for, runs killed at the timeout and runs that throw.
            /// </summary>
            public int ExitCode { get; private set; } = -1;

            public ProcessExecution(string file, string arguments, bool waitForExit, bool noWindow, int timeout)
            {
                _StartInfo = new ProcessStartInfo(file, arguments ?? string.Empty) { UseShellExecute = false, CreateNoWindow = noWindow };
                _WaitForExit = waitForExit;
                _Timeout = timeout;
            }

            public void Start()
            {
                try
                {
                    // Disposing frees only the Process object's handle; a program not waited for
                    // keeps running after Start returns.
                    using (var process = Process.Start(_StartInfo))
                    {
                        // Raised before any wait, so subscribers get the process while it runs; an
                        // exception from a handler lands in the catch below and leaves ExitCode at
                        // -1.
                        ExecutionStarted?.Invoke(this, new ExecutionEventArgs(process));
                        if (!_WaitForExit)
                        {
                            return;
                        }

                        // A _Timeout of -1 waits with no limit.
                        if (process.WaitForExit(_Timeout))
                        {
                            ExitCode = process.ExitCode;
                        }
                        else
                        {
                            _Logger.Warn(string.Format("'{0}' ran past {1} ms and is ended", _StartInfo.FileName, _Timeout));
                            process.Kill();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _Logger.Error(string.Format("Unable to run '{0}'", _StartInfo.FileName), ex);
                }
            }
        }
    }
}
