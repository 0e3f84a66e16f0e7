/*
 * Choice is zero, so an unset parameter type reads as Choice.
 */
namespace VulcanShared.Model;

public enum ScriptParameterType
{
    Choice,
    Text
}
