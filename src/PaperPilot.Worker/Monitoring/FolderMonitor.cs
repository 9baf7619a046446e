/*
 * Watches configured folders for file creations, changes and renames and hands each settled file
 * to the processing queue once. Each event passes a name and extension filter, then stamps its
 * normalized path in a shared map and starts a delayed task. After the debounce window a task
 * enqueues the file only if its stamp is still the latest, so a burst of events on one file yields
 * one detection. Stop or Dispose tears down every watcher, and Start must not be called after
 * Dispose.
 */
using System.Collections.Concurrent;
using PaperPilot.Application.Processing;
using PaperPilot.Core.Files;

namespace PaperPilot.Worker.Monitoring;

public sealed class FolderMonitor : IDisposable
{
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Latest event stamp per normalized path; keys ignore case, so paths differing only in case
    /// share one debounce cycle.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _pendingEvents =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly IProcessingQueue _processingQueue;
    private readonly TimeSpan _debounceWindow;
    private bool _disposed;

    public FolderMonitor(IProcessingQueue processingQueue, TimeSpan? debounceWindow = null)
    {
        _processingQueue = processingQueue;
        // With no window given, events are settled after 750 ms of quiet.
        _debounceWindow = debounceWindow ?? TimeSpan.FromMilliseconds(750);
    }

    public void Start(IEnumerable<WatchedFolderOptions> watchedFolders, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // Disabled folders and folders whose directory is missing at start are skipped without
        // error, so they are never watched until Start runs again.
        foreach (var folder in watchedFolders.Where(folder => folder.Enabled))
        {
            if (!Directory.Exists(folder.Path.FullPath))
            {
                continue;
            }

            var watcher = new FileSystemWatcher(folder.Path.FullPath)
            {
                IncludeSubdirectories = folder.Recursive,
                NotifyFilter = NotifyFilters.FileName
                    | NotifyFilters.Size
                    | NotifyFilters.LastWrite
                    | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };

            // All three events share one debounce path; a rename is keyed by its new path.
            watcher.Created += (_, args) => QueueDebounced(args.FullPath, folder, cancellationToken);
            watcher.Changed += (_, args) => QueueDebounced(args.FullPath, folder, cancellationToken);
            watcher.Renamed += (_, args) => QueueDebounced(args.FullPath, folder, cancellationToken);

            _watchers.Add(watcher);
        }
    }

    public void Stop()
    {
        foreach (var watcher in _watchers)
        {
            // Events are switched off before disposal so no handler runs on a watcher being torn
            // down; after Clear, Start can attach fresh watchers.
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }

        _watchers.Clear();
    }

    public void Dispose()
    {
        // Repeat calls do nothing.
        if (_disposed)
        {
            return;
        }

        Stop();
        _disposed = true;
    }

    private void QueueDebounced(
        string fullPath,
        WatchedFolderOptions folder,
        CancellationToken cancellationToken)
    {
        if (ShouldIgnore(fullPath, folder))
        {
            return;
        }

        var normalizedPath = Path.GetFullPath(fullPath);
        var eventTime = DateTimeOffset.UtcNow;
        // Each event overwrites the stamp, so the newest event owns the path.
        _pendingEvents[normalizedPath] = eventTime;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(_debounceWindow, cancellationToken).ConfigureAwait(false);

                // Example with a 750 ms window: events at 0 and 300 ms; the first task wakes at
                // 750, finds stamp 300, and returns; the second wakes at 1050 and enqueues once.
                if (!_pendingEvents.TryGetValue(normalizedPath, out var latestEventTime)
                    || latestEventTime != eventTime)
                {
                    return;
                }

                // Removed before enqueueing so an event arriving during the enqueue starts a fresh
                // debounce cycle rather than being dropped. The removal holds only while the stamp is
                // still this task's own; an event arriving since the check keeps its stamp and its task.
                if (!_pendingEvents.TryRemove(KeyValuePair.Create(normalizedPath, eventTime)))
                {
                    return;
                }

                // The detection time is taken at enqueue, not at the original event.
                await _processingQueue
                    .EnqueueAsync(
                        new DocumentDetection(LocalPath.From(normalizedPath), DateTimeOffset.UtcNow),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }, cancellationToken);
    }

    private static bool ShouldIgnore(string fullPath, WatchedFolderOptions folder)
    {
        // A path ending in a separator has an empty name and is dropped.
        var fileName = Path.GetFileName(fullPath);

        if (string.IsNullOrWhiteSpace(fileName))
        {
            return true;
        }

        if (folder.IgnoredFileNamePrefixes.Any(prefix =>
            fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (folder.IgnoredFileNameSuffixes.Any(suffix =>
            fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // The extension keeps its leading dot, so "scan.PDF" gives ".PDF"; a name without an
        // extension gives an empty string and is dropped unless the allowed set holds it.
        var extension = Path.GetExtension(fileName);
        return !folder.AllowedExtensions.Contains(extension);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(FolderMonitor));
        }
    }
}
