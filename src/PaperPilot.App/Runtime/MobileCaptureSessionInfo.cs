/*
 * Immutable record grouping a mobile capture pairing payload with its deep link, manual pair code,
 * emulator address, inbox directory and start time.
 */
using PaperPilot.Application.MobileCapture;

namespace PaperPilot.App.Runtime;

public sealed record MobileCaptureSessionInfo(
    MobileCapturePairingPayload Payload,
    string DeepLink,
    string ManualPairCode,
    Uri EmulatorPairAddress,
    string InboxDirectory,
    DateTimeOffset StartedAt);
