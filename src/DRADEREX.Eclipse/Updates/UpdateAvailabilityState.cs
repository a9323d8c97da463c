using System;

namespace DRADEREX.Eclipse.Updates
{
    /// <summary>
    /// Process-global published state for "how many workloads have an update waiting".
    /// Raises <see cref="Changed"/> whenever the count changes.
    /// </summary>
    public class UpdateAvailabilityState : IUpdateAvailabilityState
    {
        /// <summary>
        /// The count is stored without locking or Interlocked, so concurrent SetCount calls are not
        /// synchronized.
        /// </summary>
        private int _availableCount;

        public int AvailableCount => _availableCount;

        public event Action? Changed;

        public void SetCount(int count)
        {
            // An unchanged count raises no event, so subscribers only react to real changes.
            if (_availableCount == count)
                return;

            _availableCount = count;
            Changed?.Invoke();
        }
    }
}
