/*
 * Opens the event properties dialog for the current Thought, passing Guid.Empty as the event id
 * and the current time. It is enabled only when a thought is available and the brain is writable.
 */
using System;
using System.Threading.Tasks;
using WelreLio.Sys.Logging;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class CreateEventForThoughtCommand : VulcanCommandBaseAsync
    {
        private static readonly ILogger logger = LogManager.GetLogger("WelreLio.Vulcan.CreateEventForThoughtCommand");

        static CreateEventForThoughtCommand()
        {
            Ids[typeof(CreateEventForThoughtCommand)] = "CalendarEvent.CreateEventForThought";
        }

        public CreateEventForThoughtCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public override bool CanExecute()
        {
            return IsThoughtAvailable && IsBrainWriteable;
        }

        protected override async Task ExecuteAsync()
        {
            // DateTime.Now is local time, so the value passed to the dialog follows the device's
            // time zone.
            DateTime? now = DateTime.Now;
            await InteractionManager.InteractionContext.GeneralBrainDialogs?.ShowEventPropertiesDialog(Guid.Empty, now, Thought);
        }
    }
}
