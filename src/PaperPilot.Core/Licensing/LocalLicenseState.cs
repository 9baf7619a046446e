/*
 * Plain records describe a signed license document, the outcomes of signed and online activation,
 * and the local license state that either path produces. Both result types pair a success flag and
 * status with errors and a LocalLicenseState, and their factory methods set the flag.
 */
namespace PaperPilot.Core.Licensing;

public sealed record PaperPilotLicenseDocument(
    int SchemaVersion,
    string LicenseId,
    string CustomerName,
    PaperPilotEdition Edition,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset? ExpiresAtUtc,
    string LicenseKeySha256,
    IReadOnlyList<string> EntitledModelPackIds);

public sealed record SignedLicenseActivationResult(
    bool Success,
    string Status,
    IReadOnlyList<string> Errors,
    LocalLicenseState License)
{
    /// <summary>
    /// A failed result still carries a LocalLicenseState, so callers get a license state along with
    /// the errors.
    /// </summary>
    public static SignedLicenseActivationResult Failed(string status, IReadOnlyList<string> errors, LocalLicenseState license)
    {
        return new SignedLicenseActivationResult(false, status, errors, license);
    }

    public static SignedLicenseActivationResult Succeeded(string status, LocalLicenseState license)
    {
        // The success path uses an empty array, so Errors is non-null and empty whenever Success
        // is true.
        return new SignedLicenseActivationResult(true, status, Array.Empty<string>(), license);
    }
}

/// <summary>
/// The license expiry is optional, but the activation expiry is always required, so the two can end
/// at different times.
/// </summary>
public sealed record PaperPilotOnlineLicenseActivation(
    string LicenseId,
    string LicenseLabel,
    string Plan,
    DateTimeOffset? LicenseExpiresAtUtc,
    DateTimeOffset ActivationExpiresAtUtc,
    string LicenseKeySha256,
    string ActivationToken);

public sealed record OnlineLicenseActivationResult(
    bool Success,
    string Status,
    IReadOnlyList<string> Errors,
    LocalLicenseState License)
{
    public static OnlineLicenseActivationResult Failed(string status, IReadOnlyList<string> errors, LocalLicenseState license)
    {
        return new OnlineLicenseActivationResult(false, status, errors, license);
    }

    public static OnlineLicenseActivationResult Succeeded(string status, LocalLicenseState license)
    {
        return new OnlineLicenseActivationResult(true, status, Array.Empty<string>(), license);
    }
}

/// <summary>
/// LicenseId and ExpiresAt are nullable, so a state may lack either one while still naming an
/// edition and a source.
/// </summary>
public sealed record LocalLicenseState(
    PaperPilotEdition Edition,
    LocalLicenseSource Source,
    string Status,
    string? LicenseId,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// Local model packs and automatic processing come with Pro and Business only.
/// </summary>
public sealed record EditionCapabilities(PaperPilotEdition Edition, bool LocalModelPacks, bool AutomaticProcessing);
