/*
 * Parts of a group rule condition: which device field to test and which comparison to apply, for
 * example Hostname StartsWith a prefix.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>The device field a <see cref="DeviceGroup"/> auto-assignment rule condition tests.</summary>
public enum GroupRuleField
{
    Hostname,
    IpAddress,
    OsType,
    Domain
}

/// <summary>The comparison applied between a rule's field and its value.</summary>
public enum GroupRuleOperator
{
    Equals,
    NotEquals,
    Contains,
    NotContains,
    StartsWith,
    EndsWith,
    Regex
}
