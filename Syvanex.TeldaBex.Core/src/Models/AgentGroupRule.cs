/*
 * One condition in an agent group's rule set: a field, an operator and a value, joined to
 * neighbouring rules by CombineWith and ordered by SortOrder.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed class AgentGroupRule
{
    public Guid Id      { get; init; } = Guid.NewGuid();
    public Guid GroupId { get; set; }
    public AgentGroup Group { get; set; } = null!;

    public GroupRuleField     Field        { get; set; }
    public GroupRuleOperator  Operator     { get; set; }
    public required string    Value        { get; set; }
    public RuleCombineOperator CombineWith { get; set; }
    public int                SortOrder    { get; set; }
}
