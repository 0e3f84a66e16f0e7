/*
 * Base for commands whose work is asynchronous. The synchronous Execute starts ExecuteAsync on the
 * thread pool and returns without waiting, so a state that a toggle changes may not be visible yet
 * when Execute returns.
 */
using WelreLio.Client;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys.Logging;
using Venus;
using VulcanShared.Pages;
using VulcanShared.Services;
using System;
using System.Threading.Tasks;
using static WelreLio.Sys.Extensions;

namespace VulcanShared.Commands {
    /// <summary>
    /// Standardizes operations that are asynchronous.
    /// </summary>
    public abstract class VulcanCommandBaseAsync : VulcanCommandBase {
        protected VulcanCommandBaseAsync(VulcanInteractionManager interactionManager) : base(interactionManager) { }

        /// <summary>
        /// Executes the command.
        /// </summary>
        protected sealed override void Execute() {
            // The started task is passed to EnableExceptionLogging with a label that ends in the
            // command's Id.
            Task.Run(async () => { await ExecuteAsync(); }).EnableExceptionLogging("VulcanCommandBaseAsync.Execute." + this.Id);
        }

        protected abstract Task ExecuteAsync();
    }
}
