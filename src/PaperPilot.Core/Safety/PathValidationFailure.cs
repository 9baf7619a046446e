/*
 * Reasons a path fails validation; None is 0, the default value, and members are numbered in
 * declaration order.
 */
namespace PaperPilot.Core.Safety;

public enum PathValidationFailure
{
    None,
    BlankPath,
    InvalidPath,
    NetworkPathNotAllowed,
    OutsideApprovedRoot,
    ReservedDeviceName,
    ReparsePoint,
    SourceMissing,
    HiddenOrSystemFile,
    DestinationExists,
}
