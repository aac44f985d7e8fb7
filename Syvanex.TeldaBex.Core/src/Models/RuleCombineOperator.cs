/*
 * Two members, And and Or; And is zero, so a default value is And.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum RuleCombineOperator
{
    And,
    Or
}
