/*
 * Toggles the AI chat, which appears either as a dialog or in the sidebar tools panel. IsChecked
 * decides whether chat is open. Execute then closes it the way it is shown, or opens it in the
 * user's preferred mode. GetPreferredDisplayMode reads that preference from the user settings.
 */
using System;
using Venus;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;

namespace VulcanShared.Commands
{
    public class ShowAiChatCommand : VulcanCommandBase
    {
        public ShowAiChatCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }
        static ShowAiChatCommand()
        {
            Ids[typeof(ShowAiChatCommand)] = "View.ShowAiChat";
        }

        public override bool CanExecute() => IsVisible();
        public override bool IsVisible() => IsBrainContextAvailable;

        public override bool IsChecked()
        {
            if (InteractionManager.InteractionContext == null)
            {
                return false;
            }

            var context = InteractionManager.InteractionContext;
            // Dialog mode counts as open by itself, whatever the tools panel shows.
            if (context.AiChatDisplayMode == AiChatDisplayMode.Dialog)
            {
                return true;
            }

            // Otherwise chat is open only when the tools panel shows chat and the panel is not
            // hidden.
            return context.ToolsPanelType == ToolsPanelType.AiChat && !context.ToolsPanelHidden;
        }

        protected override void Execute()
        {
            var context = InteractionManager.InteractionContext;
            if (context == null)
            {
                return;
            }

            var preferredMode = GetPreferredDisplayMode();
            // When chat is open, closing follows the current mode: a dialog is asked to hide, a
            // sidebar panel is hidden, and nothing is opened.
            if (IsChecked())
            {
                if (context.AiChatDisplayMode == AiChatDisplayMode.Dialog)
                {
                    context.RequestHideAiChat();
                }
                else
                {
                    context.SetToolsPanelHidden(true);
                }
                return;
            }

            // Opening as a dialog only sets the display mode and leaves the tools panel as it is.
            if (preferredMode == AiChatDisplayMode.Dialog)
            {
                context.SetAiChatDisplayMode(AiChatDisplayMode.Dialog);
                return;
            }

            // The mode is set to Sidebar before the panel is switched to chat.
            context.SetAiChatDisplayMode(AiChatDisplayMode.Sidebar);
            context.SetToolsPanel(ToolsPanelType.AiChat);
        }

        private AiChatDisplayMode GetPreferredDisplayMode()
        {
            var defaultMode = InteractionManager.ClientInfo?.UserSettings?.AiChatDefaultDisplayMode;
            // A missing or unparseable user setting falls back to Sidebar.
            if (!string.IsNullOrEmpty(defaultMode) && Enum.TryParse(defaultMode, out AiChatDisplayMode mode))
            {
                return mode;
            }

            return AiChatDisplayMode.Sidebar;
        }
    }
}
