/*
 * Names the hardware tiers that analysis can target, declared from RulesOnly up to Performance.
 */
namespace PaperPilot.Contracts.Analysis;

public enum HardwareProfile
{
    RulesOnly,
    Lightweight,
    Balanced,
    Performance
}
