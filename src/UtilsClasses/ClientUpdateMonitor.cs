using System;
using System.Threading;
using System.Threading.Tasks;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// Serializes background polling and presents an offer at most once per
    /// successful comparison. The UI thread owns Invalidate and TakeUpdateOffer.
    /// </summary>
    public sealed class ClientUpdateMonitor : IDisposable
    {
        /// <summary>
        /// Polling period for callers. The monitor itself never schedules anything.
        /// </summary>
        public static readonly TimeSpan Interval = TimeSpan.FromHours(2);

        private readonly Func<CancellationToken, Task<PatchManifestSnapshot>> _fetch;
        private readonly Func<PatchManifestSnapshot, bool> _isInstalled;
        private CancellationTokenSource _request;
        private int _generation;
        private bool _disposed;
        private PatchManifestSnapshot _available;

        public ClientUpdateMonitor(
            Func<CancellationToken, Task<PatchManifestSnapshot>> fetch,
            Func<PatchManifestSnapshot, bool> isInstalled)
        {
            _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
            _isInstalled = isInstalled ?? throw new ArgumentNullException(nameof(isInstalled));
        }

        /// <summary>Starts one comparison if none is active.</summary>
        public async Task CheckAsync()
        {
            // Only one request runs at a time. A second call returns at once without waiting for
            // the running one.
            if (_disposed || _request != null)
            {
                return;
            }
            var request = new CancellationTokenSource();
            _request = request;
            // Invalidate bumps the generation, so a result from a check started before the bump is
            // dropped.
            int generation = _generation;
            // Cleared up front so no stale offer can be taken while the fetch is running.
            _available = null;
            try
            {
                PatchManifestSnapshot manifest = await _fetch(request.Token);
                if (!_disposed && !request.IsCancellationRequested && generation == _generation)
                {
                    _available = _isInstalled(manifest) ? null : manifest;
                }
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested)
            {
                // Superseded checks must not report an error or present an offer.
            }
            finally
            {
                _request = null;
                request.Dispose();
            }
        }

        /// <summary>Consumes a result only if the UI has not invalidated it.</summary>
        public bool TakeUpdateOffer()
        {
            PatchManifestSnapshot manifest = _available;
            _available = null;
            // Checks again at take time, because the client may have been updated since the
            // comparison.
            return !_disposed && manifest != null && !_isInstalled(manifest);
        }

        /// <summary>Invalidates a pending or delivered result.</summary>
        public void Invalidate()
        {
            _generation++;
            _available = null;
            _request?.Cancel();
        }

        /// <summary>Stops the monitor and prevents future work.</summary>
        public void Dispose()
        {
            // Set before Invalidate so a check still in flight cannot publish an offer.
            _disposed = true;
            Invalidate();
        }
    }
}
