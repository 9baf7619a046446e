/*
 * Contract for the local license and edition. It reads the current license state and the
 * capabilities it grants, and activates a license from signed envelope JSON or from an online
 * activation. It also sets an edition directly for development.
 */
using PaperPilot.Core.Licensing;

namespace PaperPilot.Core.Abstractions;

public interface IEditionService
{
    Task<LocalLicenseState> GetLicenseAsync(CancellationToken cancellationToken);
    Task<EditionCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken);
    Task<SignedLicenseActivationResult> ActivateSignedLicenseAsync(string signedLicenseEnvelopeJson, CancellationToken cancellationToken);
    Task<OnlineLicenseActivationResult> ActivateOnlineLicenseAsync(PaperPilotOnlineLicenseActivation activation, CancellationToken cancellationToken);
    Task SetDevelopmentEditionAsync(PaperPilotEdition edition, CancellationToken cancellationToken);
}
