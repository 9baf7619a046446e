/*
 * Product editions; Personal is 0, so it is the default value.
 */
namespace PaperPilot.Core.Licensing;

public enum PaperPilotEdition
{
    Personal,
    Pro,
    Business,
}
