namespace DRADEREX.Eclipse.Services
{
    /// <summary>
    /// Represents a workload that is paused pending a user action.
    /// </summary>
    public class PendingUserAction
    {
        public string WorkloadId { get; init; } = "";

        public string ActionType { get; init; } = "";

        public string Message { get; init; } = "";

        public DateTime RequestedAt { get; init; } = DateTime.UtcNow;
    }

    /// <summary>
    /// The workloads that wait for a user action, one pending action each.
    /// </summary>
    public interface IUserActionRequiredTracker
    {
        void Set(PendingUserAction action);

        void Clear(string workloadId);

        IReadOnlyList<PendingUserAction> GetAll();
    }

    /// <summary>
    /// Tracks all workloads currently awaiting a user action.
    /// </summary>
    public class UserActionRequiredTracker : IUserActionRequiredTracker
    {
        private readonly object _lock = new();
        /// <summary>
        /// Workload ids differing only by letter case map to the same entry.
        /// </summary>
        private readonly Dictionary<string, PendingUserAction> _pending =
            new(StringComparer.OrdinalIgnoreCase);

        public void Set(PendingUserAction action)
        {
            lock (_lock)
            {
                // Setting an id that already has an entry replaces it, so each workload holds at
                // most one pending action.
                _pending[action.WorkloadId] = action;
            }
        }

        public void Clear(string workloadId)
        {
            lock (_lock)
            {
                // Clearing an id with no entry does nothing.
                _pending.Remove(workloadId);
            }
        }

        public IReadOnlyList<PendingUserAction> GetAll()
        {
            lock (_lock)
            {
                // Returns a copy taken under the lock, oldest request first, so callers can
                // enumerate it while other threads set or clear.
                return _pending.Values.OrderBy(a => a.RequestedAt).ToList();
            }
        }
    }
}
