using System.Threading;

namespace CrystalCommand.Platform
{
    /// <summary>
    /// The one request an online client has in flight: <see cref="Begin"/> starts it, <see cref="End"/> says whether its
    /// answer still counts, <see cref="Cancel"/> drops it so that a late answer is ignored.
    /// </summary>
    public sealed class PendingRequest
    {
        private CancellationTokenSource pending;
        private long generation;

        public bool IsBusy { get { return pending != null; } }

        /// <summary>Starts a request, canceled along with <paramref name="cancellation"/>; the ticket goes to <see cref="End"/>.</summary>
        public CancellationToken Begin(CancellationToken cancellation, out long ticket)
        {
            pending = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            ticket = ++generation;
            return pending.Token;
        }

        /// <summary>Ends the request of the ticket; false when it was canceled meanwhile.</summary>
        public bool End(long ticket)
        {
            if (ticket != generation) return false;
            pending.Dispose();
            pending = null;
            return true;
        }

        /// <summary>Drops the request in flight; false when there is none.</summary>
        public bool Cancel()
        {
            if (pending == null) return false;
            generation++;
            pending.Cancel();
            pending.Dispose();
            pending = null;
            return true;
        }
    }
}
