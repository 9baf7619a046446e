/*
 * Describes one watched folder and the filters FolderMonitor applies to file names in it.
 * CreateDefault builds an enabled folder that accepts common document and image extensions and
 * skips names typical of Office lock files, hidden dot files, temporary files and partial
 * downloads.
 */
using PaperPilot.Core.Files;

namespace PaperPilot.Worker.Monitoring;

public sealed record WatchedFolderOptions(
    LocalPath Path,
    bool Recursive,
    bool Enabled,
    IReadOnlySet<string> AllowedExtensions,
    IReadOnlySet<string> IgnoredFileNamePrefixes,
    IReadOnlySet<string> IgnoredFileNameSuffixes)
{
    public static WatchedFolderOptions CreateDefault(
        LocalPath path,
        bool recursive)
    {
        return new WatchedFolderOptions(
            Path: path,
            Recursive: recursive,
            Enabled: true,
            AllowedExtensions: new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".pdf",
                ".png",
                ".jpg",
                ".jpeg",
                ".tif",
                ".tiff",
                ".txt",
                ".docx"
            },
            IgnoredFileNamePrefixes: new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "~$",
                "."
            },
            IgnoredFileNameSuffixes: new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".tmp",
                ".crdownload",
                ".part",
                ".download"
            });
    }
}
