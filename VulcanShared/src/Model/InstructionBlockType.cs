/*
 * Text is zero, and If, ElseIf and Else follow in order as 1 to 3.
 */
using WelreLio.Client;
using WelreLio.Core;

namespace VulcanShared.Model;

public enum InstructionBlockType
{
    Text = 0,
    If,
    ElseIf,
    Else
}
