using System;
using System.Threading;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// The stages of an operation. Members that name one stage share its value.
    /// </summary>
    public enum ProgressStage
    {
        None = 0,
        Initialize = 1,
        CatalogRetrieval = Initialize,
        Inventory = 2,
        InventoryRetrieval = 3,
        Analyze = 4,
        ApplicabilityChecking = Analyze,
        Validate = 5,
        Download = 6,
        RestorePoint = 7,
        Apply = 8,
    }

    /// <summary>
    /// The progress of an operation. Change it inside <c>using (Access())</c>; leaving the block reports the change.
    /// </summary>
    public sealed class ProgressState
    {
        private readonly object _Lock = new object();
        private int _Depth;

        public ProgressStage Stage { get; set; }
        public string ItemName { get; set; } = string.Empty;
        public string ItemId { get; set; } = string.Empty;
        public int CurrentItem { get; set; }
        public int TotalItem { get; set; }
        public float StageCompletion { get; set; }
        public float Completion { get; set; }
        public long BytesDownloaded { get; set; }
        public long TotalBytesToDownload { get; set; }

        /// <summary>
        /// Raised with a copy of the state each time an outermost <see cref="Access"/> block ends.
        /// </summary>
        public event EventHandler<ProgressState> Changed;

        public IDisposable Access()
        {
            Monitor.Enter(_Lock);
            _Depth++;
            return new Releaser(this);
        }

        /// <summary>
        /// A copy of the current state.
        /// </summary>
        public ProgressState Snapshot()
        {
            lock (_Lock)
            {
                return (ProgressState)MemberwiseClone();
            }
        }

        private void Release()
        {
            var isOutermost = --_Depth == 0;
            var snapshot = isOutermost ? (ProgressState)MemberwiseClone() : null;
            Monitor.Exit(_Lock);
            if (isOutermost)
            {
                Changed?.Invoke(this, snapshot);
            }
        }

        private sealed class Releaser : IDisposable
        {
            private ProgressState _State;

            public Releaser(ProgressState state)
            {
                _State = state;
            }

            public void Dispose()
            {
                _State?.Release();
                _State = null;
            }
        }
    }
}
