/*
 * Comparison operators take values 0 to 1 and logical combinators take 100 to 101, so the two
 * groups stay apart.
 */
namespace VulcanShared.Model;

public enum ConditionOperator
{
    Equals = 0,
    NotEquals = 1,
    And = 100,
    Or = 101
}
