using System;

namespace Torritix.Obviria.InstantRestore
{
    /// <summary>
    /// Makes an instant restore point through the callback it is given (e.g. <c>LocalSystem.CreateSystemRestore</c>).
    /// </summary>
    public class InstantRestoreInterface
    {
        private readonly Func<string, bool> _CreateRestorePoint;

        public InstantRestoreInterface(Func<string, bool> createRestorePoint)
        {
            _CreateRestorePoint = createRestorePoint;
        }

        public bool CreateInstantRestorePoint(string name) => _CreateRestorePoint(name);
    }
}
