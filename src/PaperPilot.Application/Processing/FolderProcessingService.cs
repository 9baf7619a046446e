using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Files;

namespace PaperPilot.Application.Processing;

/// <summary>
/// Queues the files of the watched folders that are not yet documents, and works the queue empty.
/// </summary>
public sealed class FolderProcessingService(
    IWatchedFolderStore watchedFolderStore,
    IDocumentStore documentStore,
    IProcessingQueue queue,
    DocumentProcessingPipeline pipeline)
{
    public async Task<int> EnqueueNewFilesAsync(CancellationToken cancellationToken)
    {
        var queued = 0;
        foreach (var folder in await watchedFolderStore.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!folder.Enabled || !Directory.Exists(folder.Path.FullPath))
                continue;
            foreach (var file in Directory.EnumerateFiles(folder.Path.FullPath, "*", folder.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                var path = LocalPath.From(file);
                if (await documentStore.FindByCurrentPathAsync(path, cancellationToken).ConfigureAwait(false) is not null)
                    continue;
                await queue.EnqueueAsync(new DocumentDetection(path, DateTimeOffset.UtcNow), cancellationToken).ConfigureAwait(false);
                queued++;
            }
        }

        return queued;
    }

    public async Task<IReadOnlyList<DocumentProcessingResult>> ProcessQueueAsync(string workerId, CancellationToken cancellationToken)
    {
        var results = new List<DocumentProcessingResult>();
        while (await queue.LeaseNextAsync(workerId, TimeSpan.FromMinutes(5), cancellationToken).ConfigureAwait(false) is { } job)
            results.Add(await pipeline.ProcessAsync(job, DocumentProcessingPipelineOptions.Default, cancellationToken).ConfigureAwait(false));
        return results;
    }
}
