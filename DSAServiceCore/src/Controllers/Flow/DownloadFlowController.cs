/*
 * DownloadDrivers registers a status and a cancellation source for each package and starts one
 * task per package. Each task waits for a semaphore slot, which caps how many downloads run at
 * once, then streams the file through DownloadController. Statuses are updated in place, so anyone
 * polling DownloadProgressByRecordId sees progress live. CancelDownload signals the stored tokens.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DSAServiceCore.Models;
using DSASharedCore;
using DSASharedCore.Controllers;
using DSASharedCore.Controllers.Network;

namespace DSAServiceCore.Controllers.Flow
{
    /// <summary>
    /// Downloads a session's packages in the background, at most concurrentDownloads at once, each checked for size and hash.
    /// </summary>
    public class DownloadFlowController : LoggingBaseClass
    {
        private readonly SemaphoreSlim _slots;
        private readonly ConcurrentDictionary<int, CancellationTokenSource> _cancellations = new ConcurrentDictionary<int, CancellationTokenSource>();

        public DownloadFlowController(int concurrentDownloads)
        {
            // A limit of zero or less becomes 1; for example, 0 gives one download at a time.
            _slots = new SemaphoreSlim(Math.Max(1, concurrentDownloads));
        }

        public ConcurrentDictionary<int, DownloadStatus> DownloadProgressByRecordId { get; } = new ConcurrentDictionary<int, DownloadStatus>();

        public void DownloadDrivers(List<AvailableSoftware> availableSoftware, string downloadDirectory)
        {
            TraceMethodStart($"{availableSoftware.Count} packages to {downloadDirectory}");
            Directory.CreateDirectory(downloadDirectory);
            foreach (var software in availableSoftware)
            {
                // Status and token are registered before the task starts, so progress readers and
                // CancelDownload see the package at once.
                var status = new DownloadStatus { Size = software.FileSize, Status = DownloadState.Queued };
                var cancellation = new CancellationTokenSource();
                // A record id queued again replaces its entries here, while the earlier task keeps
                // running with its own status and token.
                DownloadProgressByRecordId[software.RecordId] = status;
                _cancellations[software.RecordId] = cancellation;
                // Not awaited; the method returns once every package is queued.
                Task.Run(() => Download(software, Path.Combine(downloadDirectory, software.FileName), status, cancellation.Token));
            }
            TraceMethodEnd();
        }

        /// <summary>
        /// Cancels one download, or all with -1; a cancelled download leaves no file.
        /// </summary>
        public void CancelDownload(int recordId)
        {
            TraceMethodStart($"recordId: {recordId}");
            // Sources are never removed, so cancelling a download that already finished changes
            // nothing.
            foreach (var cancellation in _cancellations)
            {
                if (recordId == -1 || cancellation.Key == recordId)
                {
                    cancellation.Value.Cancel();
                }
            }
            TraceMethodEnd();
        }

        private async Task Download(AvailableSoftware software, string file, DownloadStatus status, CancellationToken token)
        {
            var holdsSlot = false;
            try
            {
                // The wait honours the token: a download cancelled while still queued ends as
                // Cancelled without ever taking a slot.
                await _slots.WaitAsync(token);
                // Release only when a slot was taken; SemaphoreSlim has no maximum here, so
                // releasing an untaken slot would raise the limit.
                holdsSlot = true;
                status.Status = DownloadState.Downloading;
                await DownloadController.GetInstance().DownloadToFile(new Uri(software.DownloadUrl), file, software.FileSize, software.FileHash,
                    bytes => status.BytesDownloaded = bytes, token);
                status.Status = DownloadState.Complete;
            }
            catch (OperationCanceledException)
            {
                status.Status = DownloadState.Cancelled;
            }
            catch (Exception ex)
            {
                // Any other error that follows a cancel request, such as an aborted stream, is
                // reported as Cancelled rather than Failed.
                status.Status = token.IsCancellationRequested ? DownloadState.Cancelled : DownloadState.Failed;
                DsaSharedCore.Logging.TraceError($"Download of {software.RecordId} failed", ex, GetType());
            }
            finally
            {
                if (holdsSlot)
                {
                    _slots.Release();
                }
            }
        }
    }
}
