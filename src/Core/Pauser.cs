/*
 * Holds the update's transfers between two chunks while the user has paused it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Talnenor.Launcher.Core
{
    public sealed class Pauser
    {
        volatile bool _paused;

        public bool IsPaused { get { return _paused; } }

        public void Pause() { _paused = true; }

        public void Resume() { _paused = false; }

        public async Task WaitAsync(CancellationToken ct)
        {
            while (_paused) await Task.Delay(100, ct);
        }
    }
}
