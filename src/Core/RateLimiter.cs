/*
 * Keeps the sum of all download workers at the speed limit: each chunk books the next free slot of
 * time on one shared clock and waits until its slot begins.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Talnenor.Launcher.Core
{
    public sealed class RateLimiter
    {
        readonly Stopwatch _clock = Stopwatch.StartNew();
        double _next;

        public RateLimiter(long bytesPerSecond) { BytesPerSecond = bytesPerSecond; }

        public long BytesPerSecond { get; set; }

        public Task WaitAsync(int bytes, CancellationToken ct)
        {
            var rate = BytesPerSecond;
            if (rate <= 0) return Task.FromResult(0);
            double wait;
            lock (_clock)
            {
                var now = _clock.Elapsed.TotalSeconds;
                var start = Math.Max(_next, now);
                _next = start + (double)bytes / rate;
                wait = start - now;
            }
            return wait > 0.001 ? Task.Delay(TimeSpan.FromSeconds(wait), ct) : Task.FromResult(0);
        }
    }
}
