/*
 * Tests run a minimal Operation subclass through Run and check three things. The shared
 * service-state monitor must read busy while Main executes and ready after Run returns. Progress
 * edits made inside nested ProgressState.Access scopes must reach ProgressChanged as one report. A
 * cancellation fired from that handler must end the run with a CanceledOperationResult.
 */
using System.Collections.Generic;
using System.Threading;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.Update.Operations.Domain;
using Xunit;

namespace Torritix.Tests.Operations
{
    public class OperationTests
    {
        private sealed class StagedOperation : Operation
        {
            /// <summary>
            /// Read inside Main so the test can compare the monitor's state during the run with its
            /// state after Run returns.
            /// </summary>
            public ServiceStateMonitor.ServiceStates StateWhileRunning;

            public StagedOperation() : base(new OperationRequest(new ApplicationInfo { Name = "Test" }, "Run"))
            {
            }

            protected override OperationResult Main(CancellationToken cancellationToken)
            {
                StateWhileRunning = StateMonitorFactory.GetInstance().CurrentServiceState;
                // The inner Access scope sits inside the outer one, and the first test expects
                // exactly one ProgressChanged report carrying both Download and 0.5, so both edits
                // are reported together rather than once per assignment.
                using (ProgressState.Access())
                {
                    ProgressState.Stage = ProgressStage.Download;
                    using (ProgressState.Access())
                    {
                        ProgressState.Completion = 0.5f;
                    }
                }
                // Checked only after the progress scopes close, so in the canceled test the
                // handler has already canceled the token and this throw is what Run turns into a
                // CanceledOperationResult.
                cancellationToken.ThrowIfCancellationRequested();
                return ExtendedApplicableUpdatesData.CreateEmptyExtendedApplicableUpdatesData();
            }
        }

        [Fact]
        public void RunMarksTheServiceBusyAndReportsEachProgressChange()
        {
            var operation = new StagedOperation();
            var reported = new List<ProgressState>();
            operation.ProgressChanged += (sender, state) => reported.Add(state);

            // Run is expected to return Main's result unchanged when nothing is canceled.
            var result = operation.Run(CancellationToken.None);

            Assert.IsType<ExtendedApplicableUpdatesData>(result);
            Assert.Equal(ServiceStateMonitor.ServiceStates.Operational_Busy, operation.StateWhileRunning);
            // After Run the monitor must be back to ready, not left busy.
            Assert.Equal(ServiceStateMonitor.ServiceStates.Operational_Ready, StateMonitorFactory.GetInstance().CurrentServiceState);
            var progress = Assert.Single(reported);
            Assert.Equal(ProgressStage.Download, progress.Stage);
            Assert.Equal(0.5f, progress.Completion);
            Assert.Equal(ProgressStage.Download, operation.GetProgress().Stage);
        }

        [Fact]
        public void CanceledRunEndsWithACanceledResult()
        {
            var source = new CancellationTokenSource();
            var operation = new StagedOperation();
            // Canceling inside the progress handler signals the token while Main is still running,
            // before its cancellation check.
            operation.ProgressChanged += (sender, state) => source.Cancel();

            Assert.IsType<CanceledOperationResult>(operation.Run(source.Token));
            // The canceled path must also put the monitor back to ready.
            Assert.Equal(ServiceStateMonitor.ServiceStates.Operational_Ready, StateMonitorFactory.GetInstance().CurrentServiceState);
        }
    }
}
