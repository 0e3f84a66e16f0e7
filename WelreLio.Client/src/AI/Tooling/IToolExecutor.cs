using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelreLio.Client.AI.Tooling
{
    /// <summary>
    /// Interface for executing brain tools.
    /// </summary>
    public interface IToolExecutor
    {
        /// <summary>
        /// Executes a tool with the given parameters.
        /// </summary>
        Task<ToolExecutionResult> ExecuteAsync(
            IBrainTool tool,
            JsonElement parameters,
            BrainContext context,
            Func<string, JsonElement, Task<bool>>? confirmationHandler = null);
    }
}
