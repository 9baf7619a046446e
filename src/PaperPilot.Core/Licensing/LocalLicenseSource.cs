/*
 * Sources of the local license; None is 0, the default value.
 */
namespace PaperPilot.Core.Licensing;

public enum LocalLicenseSource
{
    None,
    Trial,
    Development,
    Online,
    Signed,
}
