/*
 * Opens the event properties dialog with Guid.Empty as the event id and the interaction manager's
 * selected date. It is enabled only while the brain is writable.
 */
using System;
using System.Threading.Tasks;
using Venus;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class CreateCalendarEventCommand : VulcanCommandBaseAsync
    {
        static CreateCalendarEventCommand()
        {
            Ids[typeof(CreateCalendarEventCommand)] = "CalendarEvent.CreateEvent";
        }

        public CreateCalendarEventCommand(VulcanInteractionManager interactionManager)
            : base(interactionManager)
        {
        }

        public override bool CanExecute()
        {
            return IsBrainWriteable;
        }

        protected override async Task ExecuteAsync()
        {
            var date = InteractionManager.SelectedDate;
            await InteractionManager.InteractionContext.GeneralBrainDialogs.ShowEventPropertiesDialog(Guid.Empty, date);
        }
    }
}
