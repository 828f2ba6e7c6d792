namespace StationMap
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The run's progress over station ids 1..15 and the Remains waves it has released.
    /// </summary>
    public sealed class RunState
    {
        private static readonly int[] PursuerThresholds = { 0, 2, 8, 12 };
        private readonly HashSet<int> activated = new HashSet<int>();
        private readonly HashSet<int> acknowledged = new HashSet<int>();

        public int Count => activated.Count;
        public bool Complete => activated.Count == 15;

        public void Reset()
        {
            activated.Clear();
            acknowledged.Clear();
        }

        /// <summary>
        /// True only for an id within 1..15 that was not taken yet.
        /// </summary>
        public bool Activate(int id) => id >= 1 && id <= 15 && activated.Add(id);

        public bool IsActivated(int id) => activated.Contains(id);

        /// <summary>
        /// Wave thresholds, lowest first, that the count has reached and that are not acknowledged yet.
        /// </summary>
        public IEnumerable<int> PendingPursuers() => PursuerThresholds.Where(t => Count >= t && !acknowledged.Contains(t));

        public void AcknowledgePursuer(int threshold) => acknowledged.Add(threshold);
    }
}
