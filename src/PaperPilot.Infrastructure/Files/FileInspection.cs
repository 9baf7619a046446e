using System.Diagnostics;
using System.Security.Cryptography;
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using PaperPilot.Core.Safety;

namespace PaperPilot.Infrastructure.Files;

public sealed class FileSystemHashService : IHashService
{
    public async Task<FileHash> ComputeSha256Async(LocalPath path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path.FullPath);
        return new FileHash(Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)));
    }
}

/// <summary>
/// Decides by the leading bytes; a zip counts as Word only with a .docx name, and text only by its
/// .txt extension.
/// </summary>
public sealed class FileTypeDetector : IDocumentTypeDetector
{
    public async Task<DocumentFileType> DetectAsync(LocalPath path, CancellationToken cancellationToken)
    {
        var head = new byte[8];
        await using (var stream = File.OpenRead(path.FullPath))
            await stream.ReadAtLeastAsync(head, head.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);

        var extension = Path.GetExtension(path.FullPath).ToLowerInvariant();
        return head switch
        {
            [0x25, 0x50, 0x44, 0x46, ..] => DocumentFileType.Pdf,
            [0x89, 0x50, 0x4E, 0x47, ..] => DocumentFileType.Png,
            [0xFF, 0xD8, 0xFF, ..] => DocumentFileType.Jpeg,
            [0x49, 0x49, 0x2A, 0x00, ..] or [0x4D, 0x4D, 0x00, 0x2A, ..] => DocumentFileType.Tiff,
            [0x50, 0x4B, 0x03, 0x04, ..] when extension == ".docx" => DocumentFileType.WordDocument,
            _ when extension == ".txt" => DocumentFileType.PlainText,
            _ => DocumentFileType.Unknown,
        };
    }
}

/// <summary>
/// Samples length and last write time; the file is stable once both stay the same for the
/// policy's StableDuration.
/// </summary>
public sealed class DefaultFileStabilityDetector : IFileStabilityDetector
{
    public async Task<FileStabilityResult> WaitUntilStableAsync(LocalPath path, FileStabilityPolicy policy, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        (long Length, DateTime Written)? last = null;
        var unchangedSince = TimeSpan.Zero;
        while (true)
        {
            var file = new FileInfo(path.FullPath);
            if (!file.Exists)
                return new FileStabilityResult(false, "The file does not exist.", null, null);

            var sample = (file.Length, file.LastWriteTimeUtc);
            if (sample != last)
            {
                last = sample;
                unchangedSince = clock.Elapsed;
            }
            else if (clock.Elapsed - unchangedSince >= policy.StableDuration)
                return new FileStabilityResult(true, "The file is stable.", sample.Length, file.LastWriteTimeUtc);

            if (clock.Elapsed >= policy.Timeout)
                return new FileStabilityResult(false, $"The file was still changing after {policy.Timeout.TotalSeconds:0.#} s.", sample.Length, file.LastWriteTimeUtc);

            await Task.Delay(policy.SampleInterval, cancellationToken).ConfigureAwait(false);
        }
    }
}
