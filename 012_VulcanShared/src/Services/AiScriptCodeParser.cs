using System.Collections.Generic;
using VulcanShared.Model;

namespace VulcanShared.Services
{
    public sealed record AiScriptCodeError(int Line, int Column, string Message);

    public sealed class AiScriptCodeParseResult
    {
        public string? Name { get; set; }
        public bool? WebSearchEnabled { get; set; }
        public bool? ReasoningEnabled { get; set; }
        public List<InstructionBlock> Blocks { get; } = [];
        public List<AiScriptParameter> Parameters { get; } = [];
        public List<AiScriptCodeError> Errors { get; } = [];

        /// <summary>
        /// Valid only when no errors were recorded; a result with no blocks and no errors still
        /// counts as valid.
        /// </summary>
        public bool IsValid => Errors.Count == 0;
    }
}
