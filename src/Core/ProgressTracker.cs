/*
 * Progress of the running phase for the page, with the speed over the last five seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talnenor.Launcher.Core
{
    public sealed class ProgressTracker
    {
        readonly Func<DateTime> _clock;
        readonly Queue<KeyValuePair<DateTime, long>> _recent = new Queue<KeyValuePair<DateTime, long>>();
        long _done, _total;
        int _errors;

        public ProgressTracker(Func<DateTime> clock) { _clock = clock ?? (() => DateTime.UtcNow); }

        public string Current { get; set; }

        public void Start(long totalBytes)
        {
            lock (_recent) { _total = totalBytes; _done = 0; _errors = 0; Current = null; _recent.Clear(); }
        }

        public void Add(long bytes)
        {
            lock (_recent)
            {
                _done += bytes;
                _recent.Enqueue(new KeyValuePair<DateTime, long>(_clock(), bytes));
                Trim();
            }
        }

        public void AddError()
        {
            lock (_recent) _errors++;
        }

        public ProgressSnapshot Snapshot()
        {
            lock (_recent)
            {
                Trim();
                var speed = Math.Max(0, _recent.Sum(x => x.Value) / 5);
                return new ProgressSnapshot
                {
                    Done = _done, Total = _total, BytesPerSec = speed,
                    EtaSeconds = speed > 0 ? Math.Max(0, _total - _done) / speed : -1,
                    Current = Current, Errors = _errors
                };
            }
        }

        void Trim()
        {
            var from = _clock().AddSeconds(-5);
            while (_recent.Count > 0 && _recent.Peek().Key < from) _recent.Dequeue();
        }
    }

    public sealed class ProgressSnapshot
    {
        public long Done { get; set; }
        public long Total { get; set; }
        public long BytesPerSec { get; set; }
        public long EtaSeconds { get; set; }
        public string Current { get; set; }
        public int Errors { get; set; }
    }
}
