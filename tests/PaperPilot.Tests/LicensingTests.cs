/*
 * Exercises the local edition service over a freshly migrated SQLite settings store. A new service
 * reports Personal with neither capability. Signed licence files are refused when malformed, or
 * when no public key is configured. Online activations are refused when stale or when the token is
 * blank. An expired home trial falls back to Personal, and the development edition switch throws.
 * Each test builds its own service through ServiceAsync, so no licence state carries from one test
 * to the next.
 */
using System.Text;
using PaperPilot.Application.Licensing;
using PaperPilot.Core.Licensing;
using PaperPilot.Infrastructure.Database;

namespace PaperPilot.Tests;

public sealed class LicensingTests
{
    /// <summary>
    /// Builds the service with an empty options list and a false flag; with these options the
    /// second test sees SetDevelopmentEditionAsync throw.
    /// </summary>
    private static async Task<LocalEditionService> ServiceAsync(TempFolder temp) =>
        new(new SqliteUserSettingStore(await temp.DatabaseAsync()), new LocalEditionServiceOptions([], false));

    [Fact]
    public async Task StartsPersonalAndRefusesSignedLicencesThatCannotBeChecked()
    {
        using var temp = new TempFolder();
        var service = await ServiceAsync(temp);
        Assert.Equal(new EditionCapabilities(PaperPilotEdition.Personal, false, false), await service.GetCapabilitiesAsync(default));

        // The payload here is a JSON number, where a well-formed envelope (see below) holds a
        // base64 string. Activation stops with the malformed status, and the licence stays not
        // activated.
        var malformed = await service.ActivateSignedLicenseAsync("{\"payload\": 42}", default);
        Assert.Equal((false, "The licence file is malformed.", "Not activated"), (malformed.Success, malformed.Status, malformed.License.Status));

        var document = """{"schemaVersion":1,"licenseId":"L1","customerName":"C","edition":"Pro","issuedAtUtc":"2026-01-01T00:00:00Z","licenseKeySha256":"x","entitledModelPackIds":[]}""";
        // In a $$ raw string, single braces stay literal JSON and {{...}} interpolates. The
        // payload is the base64 of the UTF-8 Pro licence document, and the signature is 64 bytes
        // base64-encoded. The refusal status reports that no public key is configured, and the
        // edition stays Personal.
        var envelope = $$"""{"payload":"{{Convert.ToBase64String(Encoding.UTF8.GetBytes(document))}}","signature":"{{Convert.ToBase64String(new byte[64])}}"}""";
        var refused = await service.ActivateSignedLicenseAsync(envelope, default);
        Assert.Equal((false, "No licence public key is configured.", PaperPilotEdition.Personal), (refused.Success, refused.Status, refused.License.Edition));
    }

    [Fact]
    public async Task RefusesStaleOnlineActivationsExpiresTrialsAndGuardsTheDevelopmentSwitch()
    {
        using var temp = new TempFolder();
        var service = await ServiceAsync(temp);
        var activation = new PaperPilotOnlineLicenseActivation("L1", "Pro", "paperpilot-pro", null, DateTimeOffset.UtcNow.AddMinutes(-1), "k", "token");
        Assert.Equal("The activation has expired.", (await service.ActivateOnlineLicenseAsync(activation, default)).Status);
        // A future expiry alone is not enough: a whitespace-only activation token still fails.
        Assert.False((await service.ActivateOnlineLicenseAsync(activation with { ActivationExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(1), ActivationToken = " " }, default)).Success);

        // Recording the trial activation one hour in the past leaves a licence sourced from Trial
        // but Expired, at Personal edition and without local model packs.
        await service.RecordHomeTrialActivationAsync(DateTimeOffset.UtcNow.AddHours(-1), default);
        var trial = await service.GetLicenseAsync(default);
        Assert.Equal((LocalLicenseSource.Trial, "Expired", PaperPilotEdition.Personal), (trial.Source, trial.Status, trial.Edition));
        Assert.False((await service.GetCapabilitiesAsync(default)).LocalModelPacks);

        // The switch throws, and the read after it shows the failed call left the edition at
        // Personal.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetDevelopmentEditionAsync(PaperPilotEdition.Business, default));
        Assert.Equal(PaperPilotEdition.Personal, (await service.GetLicenseAsync(default)).Edition);
    }
}
