using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// Evaluates agent group rules against a device to determine group membership.
/// Pure logic — no cross-repo dependencies.
/// </summary>
/// <remarks>
/// - Platform (OS Type) normalisation: values containing "win" → "Windows",
///   "linux" → "Linux", "mac" / "darwin" / "osx" → "macOS".
/// - Server/desktop classification uses device.IsServerOs.
///   OsTypeWindowsServer: IsServerOs == true; OsTypeWindowsDesktop: IsServerOs == false.
/// - IpAddress: uses the device's last reported IP address.
/// </remarks>
public sealed class AgentGroupRuleEngine
{
    /// <summary>Intune v1.0 platform value for Windows server SKUs</summary>
    public const string OsTypeWindowsServer = "Windows Server";

    /// <summary>Intune v1.0 platform value for Windows desktop SKUs</summary>
    public const string OsTypeWindowsDesktop = "Windows Desktop";

    /// <summary>
    /// Evaluates a device against groups with rules. Returns the first
    /// matching group, or null if none match. Groups are pre-sorted by SortOrder.
    /// Each group's rules are combined strictly left to right, with no
    /// operator precedence.
    /// </summary>
    /// <param name="groupsWithRules">Active agent groups with their rules eagerly loaded.</param>
    /// <param name="device">The heartbeating device to evaluate.</param>
    /// <returns>The first matching agent group, or null if none match.</returns>
    public AgentGroup? Evaluate(IReadOnlyList<AgentGroup> groupsWithRules, Device device)
    {
        foreach (var group in groupsWithRules)
        {
            if (GroupMatches(group, device))
            {
                return group;
            }
        }

        return null;
    }

    private static bool GroupMatches(AgentGroup group, Device device)
    {
        var rules = group.Rules.OrderBy(r => r.SortOrder).ToList();
        if (rules.Count == 0)
        {
            return false;
        }

        // Evaluate rules in order, combining with the preceding rule's operator
        var result = EvaluateRule(rules[0], device);

        for (var i = 1; i < rules.Count; i++)
        {
            var prevOperator = rules[i - 1].CombineWith;
            var ruleResult = EvaluateRule(rules[i], device);

            result = prevOperator switch
            {
                RuleCombineOperator.And => result && ruleResult,
                RuleCombineOperator.Or => result || ruleResult,
                _ => result && ruleResult
            };
        }

        return result;
    }

    private static bool EvaluateRule(AgentGroupRule rule, Device device)
    {
        var fieldValue = rule.Field switch
        {
            GroupRuleField.Hostname => device.Fqdn,
            GroupRuleField.IpAddress => device.LastIpAddress,
            GroupRuleField.Domain => device.Domain,
            GroupRuleField.OsType => NormaliseOsType(device.Platform),
            _ => null
        };

        // OsType uses exact equality against the full normalised platform,
        // except for the desktop/server distinction which keys off isServerOs.
        if (rule.Field == GroupRuleField.OsType)
        {
            if (string.Equals(rule.Value, OsTypeWindowsServer, StringComparison.OrdinalIgnoreCase))
            {
                return fieldValue == "Windows" && device.IsServerOs == true;
            }
            if (string.Equals(rule.Value, OsTypeWindowsDesktop, StringComparison.OrdinalIgnoreCase))
            {
                return fieldValue == "Windows" && device.IsServerOs == false;
            }
            return string.Equals(fieldValue, rule.Value, StringComparison.OrdinalIgnoreCase);
        }

        // Standard operators against a normalised, non-null value
        if (fieldValue is null)
        {
            return false;
        }

        return rule.Operator switch
        {
            GroupRuleOperator.Equals => string.Equals(fieldValue, rule.Value,
                StringComparison.OrdinalIgnoreCase),
            GroupRuleOperator.NotEquals => !string.Equals(fieldValue, rule.Value,
                StringComparison.OrdinalIgnoreCase),
            GroupRuleOperator.Contains => fieldValue.Contains(rule.Value,
                StringComparison.OrdinalIgnoreCase),
            GroupRuleOperator.NotContains => !fieldValue.Contains(rule.Value,
                StringComparison.OrdinalIgnoreCase),
            GroupRuleOperator.StartsWith => fieldValue.StartsWith(rule.Value,
                StringComparison.OrdinalIgnoreCase),
            GroupRuleOperator.EndsWith => fieldValue.EndsWith(rule.Value,
                StringComparison.OrdinalIgnoreCase),
            GroupRuleOperator.Regex => EvaluateRegex(fieldValue, rule.Value),
            _ => false
        };
    }

    /// <summary>
    /// Normalises an Intune v1.0 platform string into the expected OS type
    /// category for rule matching.
    /// </summary>
    /// <param name="platform">The raw platform string from Intune v1.0.</param>
    /// <returns>Normalised OS type string, or the original value for un-mapped platforms.</returns>
    private static string? NormaliseOsType(string? platform)
    {
        if (string.IsNullOrWhiteSpace(platform))
        {
            return null;
        }

        // Lower-case before normalisation
        var normalised = platform.ToLowerInvariant();

        // Windows: all Windows SKUs map to "Windows" as a single token
        // (Windows Server vs Desktop are distinguished by IsServerOs in rule evaluation)
        if (normalised.Contains("win") && !normalised.Contains("darwin"))
        {
            return "Windows";
        }

        // Linux: all Linux distros map to "Linux"
        if (normalised.Contains("linux"))
        {
            return "Linux";
        }

        // macOS / Darwin: all Darwin-* and macOS* variants map to "macOS"
        if (normalised.Contains("mac") || normalised.Contains("darwin") || normalised.Contains("osx"))
        {
            return "macOS";
        }

        return platform;
    }

    /// <summary>
    /// Evaluates a regex pattern against a value with a timeout guard
    /// against catastrophic backtracking.
    /// </summary>
    /// <param name="fieldValue">The value to test.</param>
    /// <param name="pattern">The regex pattern.</param>
    /// <returns>True if the pattern matches; false on timeout, invalid regex, or no match.</returns>
    private static bool EvaluateRegex(string fieldValue, string pattern)
    {
        try
        {
            return System.Text.RegularExpressions.Regex.IsMatch(
                fieldValue,
                pattern,
                System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase,
                TimeSpan.FromMilliseconds(200));
        }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
