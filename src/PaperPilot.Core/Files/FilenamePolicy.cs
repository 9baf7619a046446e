/*
 * Carries one maximum-length setting, 140 unless given otherwise, with a shared default instance.
 */
namespace PaperPilot.Core.Files;

public sealed record FilenamePolicy(int MaxLength = 140)
{
    public static FilenamePolicy Default { get; } = new();
}
