/*
 * Keeps live pipeline counters that any thread may update or read, using Interlocked for every
 * access so 64-bit values never tear. Produced, consumed and cache figures grow one event at a
 * time, while the dropped total and the decode latency are overwritten with the latest value.
 */
using System;
using System.Threading;

namespace WelvoVan
{
    /// <summary>Live counters for the native pipeline.</summary>
    public sealed class NativeStats
    {
        private long produced;
        private long consumed;
        private long dropped;
        private long cacheLookups;
        private long cacheHits;
        private long lastDecodeLatencyMicros;

        public long Produced => Interlocked.Read(ref this.produced);
        public long Consumed => Interlocked.Read(ref this.consumed);
        public long Dropped => Interlocked.Read(ref this.dropped);
        /// <summary>
        /// Reports 100 before any lookup, otherwise hits over lookups, so 3 hits in 8 lookups gives
        /// 37.5. Lookups are read before hits, so a lookup recorded in between can make hits exceed
        /// total for a moment, and the clamp caps that at 100.
        /// </summary>
        public double CacheHitRatePercent
        {
            get
            {
                long total = Interlocked.Read(ref this.cacheLookups);
                if (total <= 0L)
                {
                    return 100.0;
                }
                long hits = Interlocked.Read(ref this.cacheHits);
                double ratio = hits * 100.0 / total;
                return Math.Round(Math.Clamp(ratio, 0.0, 100.0), 1);
            }
        }
        public double LastDecodeLatencyMs => Interlocked.Read(ref this.lastDecodeLatencyMicros) / 1000.0;

        internal void RecordProduced() => Interlocked.Increment(ref this.produced);
        internal void RecordConsumed() => Interlocked.Increment(ref this.consumed);
        internal void SetDropped(long total) => Interlocked.Exchange(ref this.dropped, total);
        internal void RecordCacheLookup(bool hit)
        {
            Interlocked.Increment(ref this.cacheLookups);
            if (hit)
            {
                Interlocked.Increment(ref this.cacheHits);
            }
        }
        /// <summary>
        /// Stores milliseconds as rounded whole microseconds so a long can be swapped atomically;
        /// 1.2345 ms is kept as 1235 and reads back as 1.235.
        /// </summary>
        internal void SetLastDecodeLatency(double ms) => Interlocked.Exchange(ref this.lastDecodeLatencyMicros, (long)Math.Round(ms * 1000.0));
    }
}
