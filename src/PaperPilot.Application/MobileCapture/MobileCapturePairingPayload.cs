namespace PaperPilot.Application.MobileCapture;

/// <summary>
/// What a phone receives when it pairs for mobile capture. Pairing itself is not part of this
/// runtime, so the payload carries no members yet.
/// </summary>
public sealed record MobileCapturePairingPayload();
