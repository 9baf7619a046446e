using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using PaperPilot.Core.Safety;
using PaperPilot.Infrastructure.Database;
using PaperPilot.Infrastructure.Files;

namespace PaperPilot.Tests;

public sealed class FileSafetyTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly ApprovedRoot _root;
    private readonly ReloadableApprovedPathPolicy _policy;
    private readonly SqliteFileActionStore _actions;
    private readonly ControlledFileActionService _service;

    public FileSafetyTests()
    {
        // A constructor cannot await, so the database setup is waited on synchronously.
        var factory = _temp.DatabaseAsync().GetAwaiter().GetResult();
        _root = new ApprovedRoot(Guid.NewGuid(), LocalPath.From(Path.Combine(_temp.Root, "archive")), "Archive");
        _policy = new ReloadableApprovedPathPolicy([]);
        _policy.ReplaceRoots([_root]);
        _actions = new SqliteFileActionStore(factory);
        _service = new ControlledFileActionService(_policy, new FileSystemHashService(), _actions, new SqliteAuditLog(factory));
    }

    public void Dispose() => _temp.Dispose();

    private Task<FileActionResult> MoveAsync(string source, string destination, Guid? rootId = null) =>
        _service.MoveOrRenameAsync(new ControlledFileActionCommand(Guid.NewGuid(), FileActionType.Move, new LocalPath(source),
            new LocalPath(Path.Combine(_root.Path.FullPath, destination)), rootId ?? _root.Id, FileActionTrigger.UserApproval), default);

    [Fact]
    public async Task MoveIntoTheRootCanBeUndoneOnce()
    {
        var source = _temp.Write("inbox/bill.txt", "bill");
        var moved = await MoveAsync(source, "Bills/bill.txt");
        Assert.True(moved.Success, moved.ErrorMessage);
        Assert.True(File.Exists(moved.Action!.NewPath.FullPath) && !File.Exists(source));
        // The hash taken before the move must match the file at its new place. Undo later compares
        // against this hash.
        Assert.Equal(moved.Action.PreActionHash, await new FileSystemHashService().ComputeSha256Async(moved.Action.NewPath, default));

        var undo = await _service.UndoAsync(moved.Action.Id, default);
        Assert.True(undo.Success, undo.ErrorMessage);
        Assert.Equal("bill", File.ReadAllText(source));
        Assert.NotNull((await _actions.GetAsync(moved.Action.Id, default))!.UndoneAt);
        var latest = await _actions.GetLatestForDocumentAsync(moved.Action.DocumentId, default);
        Assert.Equal((FileActionTrigger.Undo, false), (latest!.Trigger, latest.UndoAvailable));
        // An undo is itself recorded as an action that cannot be undone, and the original can be
        // undone only once.
        Assert.Equal("undo_not_available", (await _service.UndoAsync(moved.Action.Id, default)).ErrorCode);
    }

    [Fact]
    public async Task TakenNameGetsANumberAndAChangedFileIsNotUndone()
    {
        var taken = _temp.Write("archive/a.txt", "old");
        var moved = await MoveAsync(_temp.Write("inbox/a.txt", "new"), "a.txt");
        Assert.Equal(Path.Combine(_root.Path.FullPath, "a (2).txt"), moved.Action!.NewPath.FullPath);
        Assert.Contains("TriedPaths", moved.Action.CollisionHandlingJson);
        // ResolveCollision lists the paths it tried, in order. The taken name comes first, then
        // the numbered name the move actually used.
        Assert.Equal([taken, moved.Action.NewPath.FullPath], _policy.ResolveCollision(new LocalPath(taken)).TriedPaths.Take(2));

        // Appending changes the hash, so undo refuses to move back a file that differs from what
        // was moved.
        File.AppendAllText(moved.Action.NewPath.FullPath, " edited");
        Assert.Equal("file_changed", (await _service.UndoAsync(moved.Action.Id, default)).ErrorCode);
    }

    [Fact]
    public async Task PolicyRefusesUnsafeSourcesAndDestinations()
    {
        var plain = _temp.Write("inbox/plain.txt", "x");
        var hidden = _temp.Write("inbox/.hidden.txt", "x");
        var link = Path.Combine(_temp.Root, "inbox", "link.txt");
        File.CreateSymbolicLink(link, plain);
        var other = new ApprovedRoot(Guid.NewGuid(), LocalPath.From(Path.Combine(_temp.Root, "other")), "Other");
        // A second root exists so the next moves can name a real root id that does not contain the
        // destination.
        _policy.ReplaceRoots([_root, other]);

        Assert.Equal(nameof(PathValidationFailure.OutsideApprovedRoot), (await MoveAsync(plain, "../outside.txt")).ErrorCode);
        Assert.Equal(nameof(PathValidationFailure.OutsideApprovedRoot), (await MoveAsync(plain, "a.txt", other.Id)).ErrorCode);
        Assert.Equal(nameof(PathValidationFailure.ReservedDeviceName), (await MoveAsync(plain, "CON.txt")).ErrorCode);
        // A share path fails as a network path rather than as missing, so that check comes before
        // the existence check.
        Assert.Equal(nameof(PathValidationFailure.NetworkPathNotAllowed), (await MoveAsync("//server/share/a.txt", "a.txt")).ErrorCode);
        Assert.Equal(nameof(PathValidationFailure.SourceMissing), (await MoveAsync(plain + ".gone", "a.txt")).ErrorCode);
        Assert.Equal(nameof(PathValidationFailure.HiddenOrSystemFile), (await MoveAsync(hidden, "a.txt")).ErrorCode);
        // A symbolic link is refused even though its target is a plain file that passes on its
        // own.
        Assert.Equal(nameof(PathValidationFailure.ReparsePoint), (await MoveAsync(link, "a.txt")).ErrorCode);
        // Called directly, ValidateDestination reports an existing destination as a failure. A
        // move instead steps to a numbered name, as the collision test shows.
        Assert.Equal(PathValidationFailure.DestinationExists, _policy.ValidateDestination(new LocalPath(_temp.Write("archive/x.txt", "x")), _root.Id).Failure);
        Assert.True(File.Exists(plain));
    }

    [Fact]
    public async Task TypeIsDetectedByContent()
    {
        var cases = new (string Name, byte[] Bytes, DocumentFileType Type)[]
        {
            ("a.bin", "%PDF-1.7"u8.ToArray(), DocumentFileType.Pdf),
            ("a.bin", [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A], DocumentFileType.Png),
            ("a.bin", [0xFF, 0xD8, 0xFF, 0xE0], DocumentFileType.Jpeg),
            ("a.bin", [0x49, 0x49, 0x2A, 0x00], DocumentFileType.Tiff),
            ("a.bin", [0x4D, 0x4D, 0x00, 0x2A], DocumentFileType.Tiff),
            ("a.docx", [0x50, 0x4B, 0x03, 0x04], DocumentFileType.WordDocument),
            ("a.zip", [0x50, 0x4B, 0x03, 0x04], DocumentFileType.Unknown),
            ("a.txt", "hello"u8.ToArray(), DocumentFileType.PlainText),
            ("a.pdf", "hello"u8.ToArray(), DocumentFileType.Unknown),
        };
        foreach (var (name, bytes, type) in cases)
        {
            var path = Path.Combine(_temp.Root, name);
            File.WriteAllBytes(path, bytes);
            Assert.Equal(type, await new FileTypeDetector().DetectAsync(new LocalPath(path), default));
        }
    }

    [Fact]
    public async Task StabilityWaitsForQuietAndGivesUpOnMissingOrGrowingFiles()
    {
        var detector = new DefaultFileStabilityDetector();
        var policy = new FileStabilityPolicy(TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(600));
        var path = _temp.Write("grow.txt", "x");

        Assert.True((await detector.WaitUntilStableAsync(new LocalPath(path), policy, default)).IsStable);
        // A missing file yields a not-stable result rather than an exception.
        Assert.False((await detector.WaitUntilStableAsync(new LocalPath(path + ".gone"), policy, default)).IsStable);

        using var stop = new CancellationTokenSource();
        // A thread of its own, so a busy thread pool cannot pause the writes long enough to look stable.
        var writer = new Thread(() =>
        {
            while (!stop.IsCancellationRequested)
            {
                // Writing every 20 ms is faster than any of the policy's intervals, so the file
                // never stays quiet long enough to count as stable.
                File.AppendAllText(path, "more");
                Thread.Sleep(20);
            }
        });
        writer.Start();
        var growing = await detector.WaitUntilStableAsync(new LocalPath(path), policy, default);
        // Stop and join before asserting, so the writer cannot keep appending into a folder that
        // Dispose deletes.
        stop.Cancel();
        writer.Join();
        Assert.False(growing.IsStable);
        Assert.Contains("still changing", growing.Reason);
    }
}
