/*
 * Changes the Plex font size through one abstract base and six commands: one cycles through the
 * presets, and five jump to a fixed preset. The base's ExecuteAsync picks the target preset and
 * looks up its scale percent. It saves both as brain settings in one update, then adjusts the Plex
 * layout and refreshes command status. The fixed-preset commands decide their checkmark by
 * comparing the stored scale percent with their preset's percent, so a scale matching no preset
 * leaves all of them unchecked.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using WelreLio.Core;
using WelreLio.Core.Model;
using VulcanShared.Pages;
using Venus.Model;

namespace VulcanShared.Commands
{
    public abstract class PlexFontSizeCommandBase : VulcanCommandBaseAsync
    {
        /// <summary>
        /// Returns the preset to apply, or null to step from the current preset to the next one.
        /// </summary>
        protected abstract PlexFontSize? GetTargetSize();

        public PlexFontSizeCommandBase(VulcanInteractionManager interactionManager) : base(interactionManager) { }
        public override bool IsAllowedOnToolbar => false;

        public override bool IsVisible()
        {
            // Shown only with a brain context, outside the user meta brain, and when the
            // navigation is shown.
            return IsBrainContextAvailable && !BrainContext.IsUserMetaBrain && BrainSettings.ShowNav;
        }

        public override bool CanExecute() => IsVisible();

        protected override async Task ExecuteAsync()
        {
            // The switch binds tighter than ??, so it runs only when GetTargetSize returns null.
            // It cycles the current preset: Medium gives Large, ExtraLarge wraps round to
            // ExtraSmall, and any other value is kept as it is.
            PlexFontSize size = GetTargetSize() ?? InteractionManager.InteractionContext.BrainSettings.PlexFontSize switch
            {
                PlexFontSize.ExtraSmall => PlexFontSize.Small,
                PlexFontSize.Small => PlexFontSize.Medium,
                PlexFontSize.Medium => PlexFontSize.Large,
                PlexFontSize.Large => PlexFontSize.ExtraLarge,
                PlexFontSize.ExtraLarge => PlexFontSize.ExtraSmall,
                var current => current
            };
            // The percent comes from the chosen preset, so any custom scale already stored is
            // replaced by the preset's own value.
            int scalePercent = BrainSettings.GetPlexFontScalePercentForPreset(size);

            // Size and scale are sent in one call so they are saved together. The percent uses the
            // invariant culture so the stored text does not vary with the user's locale.
            var updates = new Dictionary<BrainSettingKey, string>
            {
                [BrainSettingKey.Plex_Font_Size] = size.ToString(),
                [BrainSettingKey.Plex_Font_Scale] = scalePercent.ToString(CultureInfo.InvariantCulture)
            };

            await InteractionManager.SetBrainSettingsAsync(updates);

            // The layout is adjusted only after the settings are saved. The status notification
            // then lets menus refresh checked states and the title.
            InteractionManager.InteractionContext.MaybeAdjustPlexLayout();
            CommandStatusHub.NotifyStatusChanged(Id);
        }
    }

    /// <summary>
    /// The cycling command: it has no fixed target, and its title shows the current size.
    /// </summary>
    public class PlexFontSizeCommand : PlexFontSizeCommandBase
    {
        static PlexFontSizeCommand()
        {
            Ids[typeof(PlexFontSizeCommand)] = "View.PlexFontSize";
        }

        public PlexFontSizeCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

        public override string Title()
        {
            var settings = InteractionManager.InteractionContext?.BrainSettings;
            if (settings == null)
            {
                // Falls back to the plain localized text when there is no interaction context or
                // no settings.
                return Localizer[LocalizationId];
            }
            // The placeholder receives the current preset name followed by the scale percent in
            // parentheses.
            return string.Format(Localizer[LocalizationId], $"{settings.PlexFontSize} ({settings.PlexFontScalePercent}%)");
        }

        protected override PlexFontSize? GetTargetSize()
        {
            return null;
        }
    }

    public class PlexFontSizeExtraSmallCommand : PlexFontSizeCommandBase
    {
        static PlexFontSizeExtraSmallCommand()
        {
            Ids[typeof(PlexFontSizeExtraSmallCommand)] = "View.PlexFontSize.ExtraSmall";
        }

        public PlexFontSizeExtraSmallCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

        protected override PlexFontSize? GetTargetSize()
        {
            return PlexFontSize.ExtraSmall;
        }

        public override bool IsChecked()
        {
            var settings = InteractionManager.InteractionContext?.BrainSettings;
            if (settings == null)
            {
                return false;
            }
            // Checked when the stored scale percent equals this preset's percent, even if the
            // stored size name differs.
            return settings.PlexFontScalePercent == BrainSettings.GetPlexFontScalePercentForPreset(PlexFontSize.ExtraSmall);
        }
    }

    public class PlexFontSizeSmallCommand : PlexFontSizeCommandBase
    {
        static PlexFontSizeSmallCommand()
        {
            Ids[typeof(PlexFontSizeSmallCommand)] = "View.PlexFontSize.Small";
        }

        public PlexFontSizeSmallCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

        protected override PlexFontSize? GetTargetSize()
        {
            return PlexFontSize.Small;
        }

        public override bool IsChecked()
        {
            var settings = InteractionManager.InteractionContext?.BrainSettings;
            if (settings == null)
            {
                return false;
            }
            // Same percent comparison as the extra-small command, here against the Small preset.
            return settings.PlexFontScalePercent == BrainSettings.GetPlexFontScalePercentForPreset(PlexFontSize.Small);
        }
    }

    public class PlexFontSizeMediumCommand : PlexFontSizeCommandBase
    {
        static PlexFontSizeMediumCommand()
        {
            Ids[typeof(PlexFontSizeMediumCommand)] = "View.PlexFontSize.Medium";
        }

        public PlexFontSizeMediumCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

        protected override PlexFontSize? GetTargetSize()
        {
            return PlexFontSize.Medium;
        }

        public override bool IsChecked()
        {
            var settings = InteractionManager.InteractionContext?.BrainSettings;
            if (settings == null)
            {
                return false;
            }
            // Checked only when the stored percent matches the Medium preset's percent.
            return settings.PlexFontScalePercent == BrainSettings.GetPlexFontScalePercentForPreset(PlexFontSize.Medium);
        }
    }

    public class PlexFontSizeLargeCommand : PlexFontSizeCommandBase
    {
        static PlexFontSizeLargeCommand()
        {
            Ids[typeof(PlexFontSizeLargeCommand)] = "View.PlexFontSize.Large";
        }

        public PlexFontSizeLargeCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

        protected override PlexFontSize? GetTargetSize()
        {
            return PlexFontSize.Large;
        }

        public override bool IsChecked()
        {
            var settings = InteractionManager.InteractionContext?.BrainSettings;
            if (settings == null)
            {
                return false;
            }
            // Checked only when the stored percent matches the Large preset's percent.
            return settings.PlexFontScalePercent == BrainSettings.GetPlexFontScalePercentForPreset(PlexFontSize.Large);
        }
    }

    public class PlexFontSizeExtraLargeCommand : PlexFontSizeCommandBase
    {
        static PlexFontSizeExtraLargeCommand()
        {
            Ids[typeof(PlexFontSizeExtraLargeCommand)] = "View.PlexFontSize.ExtraLarge";
        }

        public PlexFontSizeExtraLargeCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

        protected override PlexFontSize? GetTargetSize()
        {
            return PlexFontSize.ExtraLarge;
        }

        public override bool IsChecked()
        {
            var settings = InteractionManager.InteractionContext?.BrainSettings;
            if (settings == null)
            {
                return false;
            }
            // Checked only when the stored percent matches the ExtraLarge preset's percent.
            return settings.PlexFontScalePercent == BrainSettings.GetPlexFontScalePercentForPreset(PlexFontSize.ExtraLarge);
        }
    }
}
