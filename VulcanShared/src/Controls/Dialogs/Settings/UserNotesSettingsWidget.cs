/*
 * Renders and runs a settings panel for notes and the editor: a custom date/time display format,
 * counter and toolbar checkboxes, outline collapse-button visibility, spellcheck dictionaries and
 * paste options. Most controls follow one path. They write the new value straight into the
 * UserSettings object taken from ClientInfo and persist that one setting with
 * SetUserSettingAndSave. They then await the optional RefreshPageCallback and, when the cascaded
 * page context is a BrainPage, ask it to reapply editor settings. The format box previews the
 * format on every keystroke and saves each valid format. After one idle second it scans for a
 * lowercase minute token that probably meant month and offers a corrected format. The dictionary
 * menu is rebuilt from the spellchecker's language list after every change, and Dispose gives the
 * month/minute check one last run.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using WelreLio.Sys;
using VulcanShared.Services;

namespace VulcanShared.Controls.Dialogs.Settings
{
    /// <summary>
    /// A Blazor component built on VenusComponentBase. It implements IDisposable so that closing
    /// the panel cancels a pending debounce timer and can still raise the month/minute warning for
    /// the format that was last typed.
    /// </summary>
    public class UserNotesSettingsWidget : Venus.VenusComponentBase, System.IDisposable
    {
        /// <summary>
        /// Builds the panel from top to bottom: the options heading, the custom-format checkbox
        /// with its help hint, and the format editor. Then come four checkboxes hidden on phones,
        /// one of two collapse-button dropdowns chosen by touch support, the dictionary menu and
        /// the clipboard checkboxes. Every sequence number is a fixed constant tied to its position
        /// in this method. Blazor matches frames between renders by these numbers, so they must
        /// stay unique and literal, and a newly inserted frame needs a fresh number.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "flex flex-col gap-4");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "text-base font-bold");
            __builder.AddContent(4, Localizer["UserNotesSettingsWidget.Options", 0]);
            __builder.CloseElement();
            __builder.AddMarkupContent(5, "\n\n\t");
            __builder.OpenElement(6, "label");
            __builder.AddAttribute(7, "class", "radio-check-label");
            __builder.OpenElement(8, "input");
            __builder.AddAttribute(9, "type", "checkbox");
            __builder.AddAttribute(10, "class", "checkbox");
            // The click handler flips and saves the setting. The browser raises click before
            // change on a checkbox, so the binder added next then writes the box's own checked
            // state, which by then equals the flipped value, and the two handlers agree.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(11, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(ToggleUseCustomDateTimeFormatAsync)));
            // The box is drawn from the in-memory setting on each render, so a value changed
            // elsewhere in this component shows up after the next StateHasChanged.
            __builder.AddAttribute(12, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_userSettings.UseCustomDateTimeFormat, (System.Globalization.CultureInfo)null));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(13, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, (object)this, (System.Action<bool>)(__value => _userSettings.UseCustomDateTimeFormat = __value), _userSettings.UseCustomDateTimeFormat, (System.Globalization.CultureInfo)null));
            // Declares that the change binder updates the checked attribute, so Blazor records the
            // state the browser already shows instead of treating it as a difference to undo on
            // the next diff.
            __builder.SetUpdatesAttributeName("checked");
            __builder.CloseElement();
            __builder.AddMarkupContent(14, "\n\t\t");
            __builder.AddContent(15, Localizer["UserNotesSettingsWidget.CustomDateTimeFormat", 0]);
            __builder.AddContent(16, " ");
            __builder.OpenComponent<Venus.Controls.HintDecorator>(17);
            // The hover text of the question-mark icon comes from the FormattingInformation
            // resource.
            __builder.AddComponentParameter(18, "Text", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Localizer["UserNotesSettingsWidget.FormattingInformation", 0]));
            __builder.AddAttribute(19, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.OpenElement(20, "span");
                __builder2.AddAttribute(21, "class", "cursor-pointer");
                // Clicking the icon opens the external help page on date/time format strings
                // through OpenDateTimeFormatHelpAsync.
                __builder2.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(22, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(OpenDateTimeFormatHelpAsync)));
                // Stops the icon's click from propagating further up the DOM once the help handler
                // has been attached.
                Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder2, 23, "onclick", true);
                __builder2.AddMarkupContent(24, "<i class=\"fas fa-circle-question\"></i>");
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\n\t");
            __builder.OpenElement(26, "div");
            // The editor panel is only hidden with a CSS class when the custom format is off, so
            // the input stays in the DOM and keeps its text. Turning the option back on shows the
            // same text again.
            __builder.AddAttribute(27, "class", "flex flex-col gap-2 p-2 mb-2 " + (_userSettings.UseCustomDateTimeFormat ? "block" : "hidden") + " border border-vapp-border rounded-lg");
            __builder.OpenElement(28, "input");
            __builder.AddAttribute(29, "class", "text-input");
            __builder.AddAttribute(30, "type", "text");
            // Fires on every keystroke. UpdateExampleDateFormat reads the new text from the event,
            // refreshes the preview, and saves the format if it is valid.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(31, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>(UpdateExampleDateFormat)));
            __builder.AddAttribute(32, "spellcheck", "false");
            // The box shows _customDateTimeFormat, which can hold an invalid format that was never
            // saved.
            __builder.AddAttribute(33, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_customDateTimeFormat, (System.Globalization.CultureInfo)null));
            // The change binder also writes _customDateTimeFormat when the box loses focus. By
            // then the input handler has already stored the same text, so the binder does not save
            // anything on its own.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(34, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, (object)this, (System.Action<string>)(__value => _customDateTimeFormat = __value), _customDateTimeFormat, (System.Globalization.CultureInfo)null));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\n\t\t");
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "flex flex-row gap-2 items-center");
            __builder.OpenElement(38, "label");
            __builder.AddAttribute(39, "class", "radio-check-label");
            // The preview is either the current local time in the typed format or the localized
            // invalid-format message, as set by UpdateExampleDateFormat.
            __builder.AddContent(40, _customDateTimeFormatExample);
            __builder.CloseElement();
            // The warning appears only while _confusionDetected is true. The debounced check sets
            // it, and typing or turning the format off clears it. The info icon opens the alert
            // that offers the corrected format.
            if (_confusionDetected)
            {
                __builder.OpenElement(41, "span");
                __builder.AddAttribute(42, "class", "text-vapp-accent-warning text-xs flex flex-row gap-1 items-center whitespace-nowrap");
                __builder.AddContent(43, Localizer["UserNotesSettingsWidget.MonthMinuteConfusionWarning", 0]);
                __builder.AddMarkupContent(44, "\n\t\t\t\t\t");
                __builder.OpenElement(45, "span");
                __builder.AddAttribute(46, "class", "cursor-pointer");
                // ShowConfusionAlert reads the original and corrected formats captured by the last
                // positive check, not the current text of the box.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(47, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Action(ShowConfusionAlert)));
                __builder.AddMarkupContent(48, "<i class=\"fas fa-circle-info\"></i>");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            // Phone users do not see the next four checkboxes. Their stored values are left
            // unchanged and still apply.
            if (!VenusSession.IsPhoneUser)
            {
                __builder.OpenElement(49, "label");
                __builder.AddAttribute(50, "class", "radio-check-label");
                __builder.OpenElement(51, "input");
                __builder.AddAttribute(52, "type", "checkbox");
                __builder.AddAttribute(53, "class", "checkbox");
                // Same click-and-binder pairing as the custom-format checkbox. This one stores
                // ShowWordCount.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(54, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(ToggleShowWordCountAsync)));
                __builder.AddAttribute(55, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_userSettings.ShowWordCount, (System.Globalization.CultureInfo)null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(56, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, (object)this, (System.Action<bool>)(__value => _userSettings.ShowWordCount = __value), _userSettings.ShowWordCount, (System.Globalization.CultureInfo)null));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddMarkupContent(57, "\n\t\t\t");
                __builder.AddContent(58, Localizer["UserNotesSettingsWidget.ShowWordCount", 0]);
                __builder.CloseElement();
                __builder.OpenElement(59, "label");
                __builder.AddAttribute(60, "class", "radio-check-label");
                __builder.OpenElement(61, "input");
                __builder.AddAttribute(62, "type", "checkbox");
                __builder.AddAttribute(63, "class", "checkbox");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(64, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(ToggleShowCharacterCountAsync)));
                __builder.AddAttribute(65, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_userSettings.ShowCharacterCount, (System.Globalization.CultureInfo)null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(66, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, (object)this, (System.Action<bool>)(__value => _userSettings.ShowCharacterCount = __value), _userSettings.ShowCharacterCount, (System.Globalization.CultureInfo)null));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddMarkupContent(67, "\n\t\t\t");
                __builder.AddContent(68, Localizer["UserNotesSettingsWidget.ShowCharacterCount", 0]);
                __builder.CloseElement();
                __builder.OpenElement(69, "label");
                __builder.AddAttribute(70, "class", "radio-check-label");
                __builder.OpenElement(71, "input");
                __builder.AddAttribute(72, "type", "checkbox");
                __builder.AddAttribute(73, "class", "checkbox");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(74, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(ToggleAlwaysShowFullToolbarAsync)));
                __builder.AddAttribute(75, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_userSettings.AlwaysShowFullToolbar, (System.Globalization.CultureInfo)null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(76, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, (object)this, (System.Action<bool>)(__value => _userSettings.AlwaysShowFullToolbar = __value), _userSettings.AlwaysShowFullToolbar, (System.Globalization.CultureInfo)null));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddMarkupContent(77, "\n\t\t\t");
                __builder.AddContent(78, Localizer["UserNotesSettingsWidget.AlwaysShowFullToolbar", 0]);
                __builder.CloseElement();
                __builder.OpenElement(79, "label");
                __builder.AddAttribute(80, "class", "radio-check-label");
                __builder.OpenElement(81, "input");
                __builder.AddAttribute(82, "type", "checkbox");
                __builder.AddAttribute(83, "class", "checkbox");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(84, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(ToggleAnimateTextCursorAsync)));
                __builder.AddAttribute(85, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_userSettings.AnimateTextCursor, (System.Globalization.CultureInfo)null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(86, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, (object)this, (System.Action<bool>)(__value => _userSettings.AnimateTextCursor = __value), _userSettings.AnimateTextCursor, (System.Globalization.CultureInfo)null));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddMarkupContent(87, "\n\t\t\t");
                __builder.AddContent(88, Localizer["UserNotesSettingsWidget.AnimateTextCursor", 0]);
                __builder.CloseElement();
            }
            // Non-touch devices get the four-option dropdown for CollapseButtonVisibility. Touch
            // devices get a separate two-option dropdown that edits TouchCollapseButtonVisibility,
            // a different setting.
            if (!VenusSession.IsTouchDevice)
            {
                __builder.OpenElement(89, "div");
                __builder.AddAttribute(90, "class", "flex flex-col gap-2");
                __builder.OpenElement(91, "div");
                __builder.AddAttribute(92, "class", "flex flex-row gap-2 items-center ml-2");
                __builder.OpenElement(93, "label");
                __builder.AddAttribute(94, "class", "text-sm font-medium");
                __builder.AddContent(95, Localizer["UserNotesSettingsWidget.ShowOutlineCollapseButtons", 0]);
                __builder.CloseElement();
                __builder.AddMarkupContent(96, "\n\t\t\t\t");
                __builder.OpenComponent<Venus.Controls.SelectDropDownControl>(97);
                // The option list is built once in InitializeAsync. Its IsSelected flags are
                // updated in place by CollapseButtonVisibilitySelectedAsync.
                __builder.AddComponentParameter(98, "Options", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<Venus.Controls.SelectDropDownControl.SelectOption<object>>>((System.Collections.Generic.IEnumerable<Venus.Controls.SelectDropDownControl.SelectOption<object>>)_collapseButtonVisibilityOptions));
                // Wraps the handler so the dropdown can pass back the boxed enum value stored in
                // the chosen option.
                __builder.AddComponentParameter(99, "OnValueSelectedAsync", (object)(Func<object, System.Threading.Tasks.Task>)(value => CollapseButtonVisibilitySelectedAsync(value)));
                // The label is recomputed from the stored setting on each render, so it follows a
                // new choice once the handler calls StateHasChanged.
                __builder.AddComponentParameter(100, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)GetCollapseButtonVisibilityLabel()));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(101, "\n\t\t\t");
                __builder.OpenElement(102, "div");
                __builder.AddAttribute(103, "class", "text-sm text-vapp-text-primary/70 pl-8");
                // Shows the explanation for the current choice, or an empty string for a value
                // outside the four known ones.
                __builder.AddContent(104, (object)GetCollapseButtonVisibilityExplanation());
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(105, "div");
                __builder.AddAttribute(106, "class", "flex flex-col gap-2");
                __builder.OpenElement(107, "div");
                __builder.AddAttribute(108, "class", "flex flex-row gap-2 items-center ml-2");
                __builder.OpenElement(109, "label");
                __builder.AddAttribute(110, "class", "text-sm font-medium");
                __builder.AddContent(111, Localizer["UserNotesSettingsWidget.ShowOutlineCollapseButtons", 0]);
                __builder.CloseElement();
                __builder.AddMarkupContent(112, "\n\t\t\t\t");
                __builder.OpenComponent<Venus.Controls.SelectDropDownControl>(113);
                // This list holds only Always and Never, in that order.
                __builder.AddComponentParameter(114, "Options", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<Venus.Controls.SelectDropDownControl.SelectOption<object>>>((System.Collections.Generic.IEnumerable<Venus.Controls.SelectDropDownControl.SelectOption<object>>)_touchCollapseButtonVisibilityOptions));
                __builder.AddComponentParameter(115, "OnValueSelectedAsync", (object)(Func<object, System.Threading.Tasks.Task>)(value => TouchCollapseButtonVisibilitySelectedAsync(value)));
                // Any stored value other than Never, such as Minimally carried over from the
                // pointer setting, is labeled Always here.
                __builder.AddComponentParameter(116, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)GetTouchCollapseButtonVisibilityLabel()));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(117, "\n\t\t\t");
                __builder.OpenElement(118, "div");
                __builder.AddAttribute(119, "class", "text-sm text-vapp-text-primary/70 pl-8");
                __builder.AddContent(120, (object)GetTouchCollapseButtonVisibilityExplanation());
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(121, "div");
            __builder.AddAttribute(122, "class", "text-base font-bold");
            __builder.AddContent(123, Localizer["UserNotesSettingsWidget.Spellcheck", 0]);
            __builder.CloseElement();
            __builder.AddMarkupContent(124, "\n\n\t");
            __builder.OpenElement(125, "div");
            __builder.AddAttribute(126, "class", "flex flex-row gap-1");
            __builder.OpenElement(127, "label");
            __builder.AddAttribute(128, "class", "radio-check-label min-w-20 break-words");
            __builder.AddContent(129, Localizer["UserNotesSettingsWidget.Dictionary", 0]);
            __builder.AddContent(130, ":");
            __builder.CloseElement();
            __builder.AddMarkupContent(131, "\n\t\t");
            // The dictionary picker is a menu control. Its button shows a summary of the current
            // selection, and its menu lists the items built by BuildDictionaryMenuItemsAsync.
            __builder.OpenComponent<Venus.Controls.MenuControl>(132);
            __builder.AddAttribute(133, "ButtonFragment", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<Venus.Controls.SelectDropDownButton>(134);
                // GetDictionaryLabel gives Disabled, one language name, or a count, depending on
                // how many codes are selected.
                __builder2.AddComponentParameter(135, "ButtonText", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)GetDictionaryLabel()));
                __builder2.CloseComponent();
            }));
            __builder.AddAttribute(136, "MenuFragment", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<Venus.Controls.Menu.MenuListControl>(137);
                // BuildDictionaryMenuItemsAsync clears and refills this same list instance, so the
                // menu shows the new check marks on its next render.
                __builder2.AddComponentParameter(138, "MenuItems", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.List<Venus.Controls.Menu.MenuItem>>((System.Collections.Generic.List<Venus.Controls.Menu.MenuItem>)_dictionaryMenuItems));
                __builder2.CloseComponent();
            }));
            // Blazor fills _dictionaryMenu only after the first render, which is why
            // DisableSpellcheckAsync null-checks it before hiding the menu.
            __builder.AddComponentReferenceCapture(139, (Action<object>)(__value => _dictionaryMenu = (Venus.Controls.MenuControl)__value));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(140, "\n\n\t");
            __builder.OpenElement(141, "div");
            __builder.AddAttribute(142, "class", "text-base font-bold");
            __builder.AddContent(143, (object)Localizer["UserNotesSettingsWidget.Clipboard", 0]);
            __builder.CloseElement();
            __builder.AddMarkupContent(144, "\n\n\t");
            __builder.OpenElement(145, "label");
            __builder.AddAttribute(146, "class", "radio-check-label");
            __builder.OpenElement(147, "input");
            __builder.AddAttribute(148, "type", "checkbox");
            __builder.AddAttribute(149, "class", "checkbox");
            // The clipboard checkboxes use the same click-and-binder pairing. Their click handlers
            // save ReplaceUrlWithPageTitle, PasteWithoutFormattingAsDefault,
            // ExcludeColorInformationWhenPasting and ExcludeFontInformationWhenPasting.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(150, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(ToggleReplaceUrlWithPageTitleAsync)));
            __builder.AddAttribute(151, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_userSettings.ReplaceUrlWithPageTitle, (System.Globalization.CultureInfo)null));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(152, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, (object)this, (System.Action<bool>)(__value => _userSettings.ReplaceUrlWithPageTitle = __value), _userSettings.ReplaceUrlWithPageTitle, (System.Globalization.CultureInfo)null));
            __builder.SetUpdatesAttributeName("checked");
            __builder.CloseElement();
            __builder.AddMarkupContent(153, "\n\t\t");
            __builder.AddContent(154, Localizer["UserNotesSettingsWidget.ReplacePastedUrlWithPageTitle", 0]);
            __builder.CloseElement();
            __builder.AddMarkupContent(155, "\n\n\t");
            __builder.OpenElement(156, "label");
            __builder.AddAttribute(157, "class", "radio-check-label");
            __builder.OpenElement(158, "input");
            __builder.AddAttribute(159, "type", "checkbox");
            __builder.AddAttribute(160, "class", "checkbox");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(161, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(TogglePasteWithoutFormattingAsDefaultAsync)));
            __builder.AddAttribute(162, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_userSettings.PasteWithoutFormattingAsDefault, (System.Globalization.CultureInfo)null));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(163, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, (object)this, (System.Action<bool>)(__value => _userSettings.PasteWithoutFormattingAsDefault = __value), _userSettings.PasteWithoutFormattingAsDefault, (System.Globalization.CultureInfo)null));
            __builder.SetUpdatesAttributeName("checked");
            __builder.CloseElement();
            __builder.AddMarkupContent(164, "\n\t\t");
            __builder.AddContent(165, Localizer["UserNotesSettingsWidget.PasteWithoutFormattingAsDefault", 0]);
            __builder.CloseElement();
            __builder.AddMarkupContent(166, "\n\n\t");
            __builder.OpenElement(167, "label");
            __builder.AddAttribute(168, "class", "radio-check-label");
            __builder.OpenElement(169, "input");
            __builder.AddAttribute(170, "type", "checkbox");
            __builder.AddAttribute(171, "class", "checkbox");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(172, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(ToggleExcludeColorInformationWhenPastingAsync)));
            __builder.AddAttribute(173, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_userSettings.ExcludeColorInformationWhenPasting, (System.Globalization.CultureInfo)null));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(174, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, (object)this, (System.Action<bool>)(__value => _userSettings.ExcludeColorInformationWhenPasting = __value), _userSettings.ExcludeColorInformationWhenPasting, (System.Globalization.CultureInfo)null));
            __builder.SetUpdatesAttributeName("checked");
            __builder.CloseElement();
            __builder.AddMarkupContent(175, "\n\t\t");
            __builder.AddContent(176, Localizer["UserNotesSettingsWidget.ExcludeColorInformationWhenPasting", 0]);
            __builder.CloseElement();
            __builder.AddMarkupContent(177, "\n\n\t");
            __builder.OpenElement(178, "label");
            __builder.AddAttribute(179, "class", "radio-check-label");
            __builder.OpenElement(180, "input");
            __builder.AddAttribute(181, "type", "checkbox");
            __builder.AddAttribute(182, "class", "checkbox");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(183, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new System.Func<System.Threading.Tasks.Task>(ToggleExcludeFontInformationWhenPastingAsync)));
            __builder.AddAttribute(184, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_userSettings.ExcludeFontInformationWhenPasting, (System.Globalization.CultureInfo)null));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(185, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, (object)this, (System.Action<bool>)(__value => _userSettings.ExcludeFontInformationWhenPasting = __value), _userSettings.ExcludeFontInformationWhenPasting, (System.Globalization.CultureInfo)null));
            __builder.SetUpdatesAttributeName("checked");
            __builder.CloseElement();
            __builder.AddMarkupContent(186, "\n\t\t");
            __builder.AddContent(187, Localizer["UserNotesSettingsWidget.ExcludeFontInformationWhenPasting", 0]);
            __builder.CloseElement();
            __builder.CloseElement();
        }

#nullable disable
        /// <summary>
        /// Cascaded from an ancestor. Handlers only push editor updates when this is a BrainPage;
        /// when it is null or another page, that step is skipped.
        /// </summary>
        [Microsoft.AspNetCore.Components.CascadingParameter]
        public VulcanShared.Pages.IPageContext PageContext { get; set; }

        /// <summary>
        /// Optional. Every handler checks it for null before awaiting it, and awaits it before any
        /// BrainPage editor update.
        /// </summary>
        [Microsoft.AspNetCore.Components.Parameter]
        public Func<Task> RefreshPageCallback { get; set; }

        /// <summary>
        /// _userSettings must be assigned first, because UpdateExampleDateFormat ends up writing
        /// _userSettings.CustomDateTimeFormat. That call also, if the loaded format is valid, saves
        /// it back and schedules the confusion check.
        /// </summary>
        protected override async Task InitializeAsync()
        {
            _userSettings = ClientInfo.UserSettings;
            // Seeds the text box from the stored format, so the box and the stored value start out
            // the same.
            _customDateTimeFormat = _userSettings.CustomDateTimeFormat;
            // Runs with no event, so it validates the text copied just above and fills the first
            // preview. It runs even when the custom format is off, because the panel is only
            // hidden with CSS.
            UpdateExampleDateFormat();
            // Adds one option per EditorMode value, in the order Enum.GetValues returns them. Each
            // label comes from a resource key built from the enum member's name.
            foreach (var mode in System.Enum.GetValues(typeof(Keza.Model.EditorMode)).Cast<Keza.Model.EditorMode>())
            {
                _editModeOptions.Add(new Venus.Controls.SelectDropDownControl.SelectOption<object>(Localizer[$"UserNotesSettingsWidget.{mode}"], mode));
            }
            // The four pointer options are added in a fixed order. At most one is flagged as
            // selected: the one equal to the stored CollapseButtonVisibility.
            _collapseButtonVisibilityOptions.Add(new Venus.Controls.SelectDropDownControl.SelectOption<object>(Localizer["UserNotesSettingsWidget.CollapseButtonVisibility.Never"], WelreLio.Core.Model.OutlineCollapseButtonVisibility.Never) { IsSelected = _userSettings.CollapseButtonVisibility == WelreLio.Core.Model.OutlineCollapseButtonVisibility.Never });
            _collapseButtonVisibilityOptions.Add(new Venus.Controls.SelectDropDownControl.SelectOption<object>(Localizer["UserNotesSettingsWidget.CollapseButtonVisibility.Minimally"], WelreLio.Core.Model.OutlineCollapseButtonVisibility.Minimally) { IsSelected = _userSettings.CollapseButtonVisibility == WelreLio.Core.Model.OutlineCollapseButtonVisibility.Minimally });
            _collapseButtonVisibilityOptions.Add(new Venus.Controls.SelectDropDownControl.SelectOption<object>(Localizer["UserNotesSettingsWidget.CollapseButtonVisibility.OnHoverOfText"], WelreLio.Core.Model.OutlineCollapseButtonVisibility.OnHoverOfText) { IsSelected = _userSettings.CollapseButtonVisibility == WelreLio.Core.Model.OutlineCollapseButtonVisibility.OnHoverOfText });
            _collapseButtonVisibilityOptions.Add(new Venus.Controls.SelectDropDownControl.SelectOption<object>(Localizer["UserNotesSettingsWidget.CollapseButtonVisibility.Always"], WelreLio.Core.Model.OutlineCollapseButtonVisibility.Always) { IsSelected = _userSettings.CollapseButtonVisibility == WelreLio.Core.Model.OutlineCollapseButtonVisibility.Always });
            // If the stored touch value is neither Always nor Never, neither option is flagged,
            // even though the label still reads Always.
            _touchCollapseButtonVisibilityOptions.Add(new Venus.Controls.SelectDropDownControl.SelectOption<object>(Localizer["UserNotesSettingsWidget.TouchCollapseButtonVisibility.Always"], WelreLio.Core.Model.OutlineCollapseButtonVisibility.Always) { IsSelected = _userSettings.TouchCollapseButtonVisibility == WelreLio.Core.Model.OutlineCollapseButtonVisibility.Always });
            _touchCollapseButtonVisibilityOptions.Add(new Venus.Controls.SelectDropDownControl.SelectOption<object>(Localizer["UserNotesSettingsWidget.TouchCollapseButtonVisibility.Never"], WelreLio.Core.Model.OutlineCollapseButtonVisibility.Never) { IsSelected = _userSettings.TouchCollapseButtonVisibility == WelreLio.Core.Model.OutlineCollapseButtonVisibility.Never });
            // Awaits the spellchecker's language list so the dictionary menu is filled before
            // initialization finishes.
            await BuildDictionaryMenuItemsAsync();
        }

        /// <summary>
        /// Flips UseCustomDateTimeFormat in memory and in storage, refreshes the preview, and then
        /// updates the page and editor.
        /// </summary>
        private async Task ToggleUseCustomDateTimeFormatAsync()
        {
            bool value = _userSettings.UseCustomDateTimeFormat = !_userSettings.UseCustomDateTimeFormat;
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.UseCustomDateTimeFormat, value);
            // Recomputes the preview. When the text is valid, this also schedules a confusion
            // check and saves the format again, including when the option has just been turned
            // off.
            UpdateExampleDateFormat();
            // Clear confusion state when format is disabled
            if (!value)
            {
                // Cancelling here and clearing the flag below hides the warning, and stops a check
                // already scheduled by the line above from showing it again for a format that is
                // now disabled.
                _confusionCheckCts?.Cancel();
                _confusionDetected = false;
            }
            // The page refresh is awaited before the BrainPage editor update. Every toggle handler
            // in this component keeps that order.
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
            if (PageContext is VulcanShared.Pages.BrainView.BrainPage brainPage)
                await brainPage.UpdateEditorSettingsAsync();
        }

        /// <summary>
        /// Same pattern as the other toggles: flip the in-memory value, persist that one setting,
        /// await the optional page refresh, then have a BrainPage reapply editor settings.
        /// </summary>
        private async Task ToggleShowWordCountAsync()
        {
            bool value = _userSettings.ShowWordCount = !_userSettings.ShowWordCount;
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.ShowWordCount, value);
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
            if (PageContext is VulcanShared.Pages.BrainView.BrainPage brainPage)
                await brainPage.UpdateEditorSettingsAsync();
        }

        /// <summary>
        /// Persists ShowCharacterCount using the same flip, save and refresh steps.
        /// </summary>
        private async Task ToggleShowCharacterCountAsync()
        {
            bool value = _userSettings.ShowCharacterCount = !_userSettings.ShowCharacterCount;
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.ShowCharacterCount, value);
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
            if (PageContext is VulcanShared.Pages.BrainView.BrainPage brainPage)
                await brainPage.UpdateEditorSettingsAsync();
        }

        /// <summary>
        /// Persists AlwaysShowFullToolbar using the same flip, save and refresh steps.
        /// </summary>
        private async Task ToggleAlwaysShowFullToolbarAsync()
        {
            bool value = _userSettings.AlwaysShowFullToolbar = !_userSettings.AlwaysShowFullToolbar;
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.AlwaysShowFullToolbar, value);
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
            if (PageContext is VulcanShared.Pages.BrainView.BrainPage brainPage)
                await brainPage.UpdateEditorSettingsAsync();
        }

        /// <summary>
        /// Persists AnimateTextCursor using the same flip, save and refresh steps.
        /// </summary>
        private async Task ToggleAnimateTextCursorAsync()
        {
            bool value = _userSettings.AnimateTextCursor = !_userSettings.AnimateTextCursor;
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.AnimateTextCursor, value);
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
            if (PageContext is VulcanShared.Pages.BrainView.BrainPage brainPage)
                await brainPage.UpdateEditorSettingsAsync();
        }

        /// <summary>
        /// Receives the boxed value of the chosen option. The unboxing cast needs an
        /// OutlineCollapseButtonVisibility value, which every option in the pointer list holds.
        /// </summary>
        private async Task CollapseButtonVisibilitySelectedAsync(object selectedValue)
        {
            var visibility = (WelreLio.Core.Model.OutlineCollapseButtonVisibility)selectedValue;
            _userSettings.CollapseButtonVisibility = visibility;
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.CollapseButtonVisibility, visibility);
            // Re-flags every option so that only the one equal to the new value is marked as
            // selected.
            foreach (var option in _collapseButtonVisibilityOptions)
            {
                option.IsSelected = (WelreLio.Core.Model.OutlineCollapseButtonVisibility)option.Value == visibility;
            }
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
            if (PageContext is VulcanShared.Pages.BrainView.BrainPage brainPage)
                await brainPage.UpdateEditorSettingsAsync();
            // Re-renders so the dropdown label and the explanation text below it follow the new
            // value.
            StateHasChanged();
        }

        /// <summary>
        /// Touch counterpart of CollapseButtonVisibilitySelectedAsync. It edits
        /// TouchCollapseButtonVisibility and the two-option list.
        /// </summary>
        private async Task TouchCollapseButtonVisibilitySelectedAsync(object selectedValue)
        {
            var visibility = (WelreLio.Core.Model.OutlineCollapseButtonVisibility)selectedValue;
            _userSettings.TouchCollapseButtonVisibility = visibility;
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.TouchCollapseButtonVisibility, visibility);
            foreach (var option in _touchCollapseButtonVisibilityOptions)
            {
                option.IsSelected = (WelreLio.Core.Model.OutlineCollapseButtonVisibility)option.Value == visibility;
            }
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
            if (PageContext is VulcanShared.Pages.BrainView.BrainPage brainPage)
                await brainPage.UpdateEditorSettingsAsync();
            StateHasChanged();
        }

        /// <summary>
        /// Maps only Never to the Never label. Every other value, including Minimally and
        /// OnHoverOfText, shows the Always label.
        /// </summary>
        private string GetTouchCollapseButtonVisibilityLabel()
        {
            return _userSettings.TouchCollapseButtonVisibility switch
            {
                WelreLio.Core.Model.OutlineCollapseButtonVisibility.Never => Localizer["UserNotesSettingsWidget.TouchCollapseButtonVisibility.Never"],
                _ => Localizer["UserNotesSettingsWidget.TouchCollapseButtonVisibility.Always"]
            };
        }

        /// <summary>
        /// Returns an explanation only for Always and Never. Any other stored value gets an empty
        /// string, so the label can read Always while the explanation is blank.
        /// </summary>
        private string GetTouchCollapseButtonVisibilityExplanation()
        {
            return _userSettings.TouchCollapseButtonVisibility switch
            {
                WelreLio.Core.Model.OutlineCollapseButtonVisibility.Always => Localizer["UserNotesSettingsWidget.TouchCollapseButtonVisibility.Always.Explanation"],
                WelreLio.Core.Model.OutlineCollapseButtonVisibility.Never => Localizer["UserNotesSettingsWidget.TouchCollapseButtonVisibility.Never.Explanation"],
                _ => ""
            };
        }

        /// <summary>
        /// Copies the box text into the settings object and storage, then refreshes. The only
        /// caller in this component is UpdateExampleDateFormat, and it calls this only after the
        /// format has passed IsValidDateTimeFormat.
        /// </summary>
        private async Task ChangeCustomDateTimeFormatAsync()
        {
            _userSettings.CustomDateTimeFormat = _customDateTimeFormat;
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.CustomDateTimeFormat, _customDateTimeFormat);
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
            if (PageContext is VulcanShared.Pages.BrainView.BrainPage brainPage)
                await brainPage.UpdateEditorSettingsAsync();
        }

        /// <summary>
        /// Persists the default editor mode and re-renders before awaiting anything. On a BrainPage
        /// it switches the editor through ChangeEditModeAsync instead of the general editor
        /// settings update.
        /// </summary>
        private async Task EditModeSelectedAsync(object selectedValue)
        {
            var editMode = (Keza.Model.EditorMode)selectedValue;
            _userSettings.DefaultEditMode = editMode;
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.DefaultEditMode, editMode);
            StateHasChanged();
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
            if (PageContext is VulcanShared.Pages.BrainView.BrainPage brainPage)
                await brainPage.ChangeEditModeAsync(editMode);
        }

        /// <summary>
        /// Called with no argument from code and with the input event on each keystroke. An invalid
        /// format shows the localized message instead of a preview, schedules no check and is not
        /// saved. A valid format is then saved.
        /// </summary>
        private void UpdateExampleDateFormat(ChangeEventArgs? e = null)
        {
            // The value of an input event is the box's current text, so it replaces
            // _customDateTimeFormat before validation.
            if (e is not null)
                _customDateTimeFormat = (string)e.Value!;
            // Only a valid format gets a preview and a scheduled confusion check. An invalid one
            // leaves any earlier debounce timer running.
            if (WelreLio.Sys.Utils.IsValidDateTimeFormat(_customDateTimeFormat))
            {
                // Formats the session's current local time with the format after it passes through
                // EscapeDateTimeFormatPunctuation. The preview stays fixed until this method runs
                // again.
                _customDateTimeFormatExample = VenusSession.CurrentLocalDateTime.ToString(WelreLio.Sys.Utils.EscapeDateTimeFormatPunctuation(_customDateTimeFormat));
                ScheduleConfusionCheck();
            }
            else
                _customDateTimeFormatExample = Localizer["UserNotesSettingsWidget.InvalidFormat"];
            // Re-renders first so the preview updates at once, before the save below starts.
            StateHasChanged();
            // Fire-and-forget, so typing is never held up by the save or the page refresh. Any
            // exception is logged under this tag instead of being lost. This also means every
            // keystroke that leaves a valid format persists it.
            if (WelreLio.Sys.Utils.IsValidDateTimeFormat(_customDateTimeFormat))
                _ = ChangeCustomDateTimeFormatAsync().EnableExceptionLogging("UserSettingsDialog.UpdateExampleDateFormat");
        }

        /// <summary>
        /// Debounces the month/minute check. Each call cancels the previous timer, hides the
        /// warning and starts a new 1000 ms delay. For keystrokes at 0, 300 and 600 ms, only the
        /// last timer survives, and the check runs at about 1600 ms.
        /// </summary>
        private void ScheduleConfusionCheck()
        {
            _confusionCheckCts?.Cancel();
            _confusionDetected = false;
            _confusionCheckCts = new CancellationTokenSource();
            var token = _confusionCheckCts.Token;
            // ContinueWith runs whether the delay finished or was cancelled, so the token has to
            // be tested inside. TaskScheduler.Default puts the continuation on the thread pool,
            // which is why component state is touched only through InvokeAsync.
            Task.Delay(1000, token).ContinueWith(_ =>
            {
                // The check reads _customDateTimeFormat when it fires, so it sees the latest text
                // rather than the text present when the timer was scheduled.
                if (!token.IsCancellationRequested)
                    InvokeAsync(() => CheckForMinutesMonthConfusion(_customDateTimeFormat));
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Checks if the format has an 'm' token that does not follow an hour token and offers to fix it.
        /// </summary>
        private void CheckForMinutesMonthConfusion(string format)
        {
            // Clearing the flag first means that a format with no problem hides any earlier
            // warning. No re-render is requested in that case, so the warning disappears on the
            // next render.
            _confusionDetected = false;
            // Splits the format into runs of one repeated ASCII letter or runs of non-letters, so
            // every character lands in exactly one token. For example, "mm/dd HH:mm" becomes "mm",
            // "/", "dd", " ", "HH", ":" and "mm".
            var tokens = System.Text.RegularExpressions.Regex.Matches(format, @"([a-zA-Z])\1*|[^a-zA-Z]+")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToList();
            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                // Only tokens made entirely of lowercase m, such as "m" or "mmm", are candidates.
                // A run of "M" is skipped.
                if (token.Length == 0 || token[0] != 'm') continue;
                if (!token.All(c => c == 'm')) continue;
                // Check if preceded by an hour token
                string? previousTokenValue = null;
                // Walks back over separator tokens to the nearest letter token. In "HH : mm" the "
                // : " run is skipped and "HH" is found.
                for (int j = i - 1; j >= 0; j--)
                {
                    if (tokens[j].Length > 0 && char.IsLetter(tokens[j][0]))
                    {
                        previousTokenValue = tokens[j];
                        break;
                    }
                }
                // Only an exact h, hh, H or HH counts as an hour. No letter before the token
                // (null), or any other letter token such as "ss" or "hhh", flags it. In "mm/dd
                // HH:mm" the first "mm" is flagged and the second is not.
                if (previousTokenValue is not ("h" or "hh" or "H" or "HH"))
                {
                    // Build corrected format: lowercase -> uppercase
                    var correctedTokens = new List<string>(tokens);
                    // Keeps the run length, so "m" becomes "M" and "mmm" becomes "MMM".
                    correctedTokens[i] = new string('M', token.Length);
                    // These four values feed ShowConfusionAlert and stay as they are after the
                    // flag is cleared.
                    _confusionOriginalFormat = format;
                    _confusionCorrectedFormat = string.Join("", correctedTokens);
                    _confusionLowerToken = token;
                    _confusionUpperToken = new string('M', token.Length);
                    _confusionDetected = true;
                    StateHasChanged();
                    // Stops at the first flagged token. Any later problem is found by a check that
                    // runs after this one is fixed.
                    return;
                }
            }
        }

        /// <summary>
        /// Shows a Yes/No alert. The message is filled with the original format, the corrected
        /// format, the lowercase token and the uppercase token, in that order. The button captions
        /// and the callbacks are parallel arrays, so Yes applies the correction and No does
        /// nothing, which leaves the warning visible.
        /// </summary>
        private void ShowConfusionAlert()
        {
            VenusSession.DisplayAlert(
                string.Format(Localizer["UserNotesSettingsWidget.MinutesMonthConfusionMessage"],
                    _confusionOriginalFormat, _confusionCorrectedFormat, _confusionLowerToken, _confusionUpperToken),
                Localizer["UserNotesSettingsWidget.MinutesMonthConfusionTitle"],
                new[] { Localizer["Button.Yes"].ToString(), Localizer["Button.No"].ToString() },
                new Func<Task>[]
                {
                    async () =>
                    {
                        // The box is bound to _customDateTimeFormat, so the corrected text appears
                        // in it on the re-render below.
                        _customDateTimeFormat = _confusionCorrectedFormat;
                        _userSettings.CustomDateTimeFormat = _confusionCorrectedFormat;
                        ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.CustomDateTimeFormat, _confusionCorrectedFormat);
                        // Sets the preview directly instead of calling UpdateExampleDateFormat, so
                        // no new confusion check is scheduled for the corrected format.
                        _customDateTimeFormatExample = VenusSession.CurrentLocalDateTime.ToString(WelreLio.Sys.Utils.EscapeDateTimeFormatPunctuation(_confusionCorrectedFormat));
                        // Hides the warning. The captured original and corrected formats are left
                        // in their fields.
                        _confusionDetected = false;
                        StateHasChanged();
                        if (RefreshPageCallback is not null)
                            await RefreshPageCallback();
                        if (PageContext is VulcanShared.Pages.BrainView.BrainPage brainPage)
                            await brainPage.UpdateEditorSettingsAsync();
                    },
                    () => Task.CompletedTask
                },
                true);
        }

        /// <summary>
        /// Persists ExcludeColorInformationWhenPasting using the same flip, save and refresh steps
        /// as the other toggles.
        /// </summary>
        private async Task ToggleExcludeColorInformationWhenPastingAsync()
        {
            bool value = _userSettings.ExcludeColorInformationWhenPasting = !_userSettings.ExcludeColorInformationWhenPasting;
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.ExcludeColorInformationWhenPasting, value);
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
            if (PageContext is VulcanShared.Pages.BrainView.BrainPage brainPage)
                await brainPage.UpdateEditorSettingsAsync();
        }

        /// <summary>
        /// Persists ExcludeFontInformationWhenPasting using the same flip, save and refresh steps
        /// as the other toggles.
        /// </summary>
        private async Task ToggleExcludeFontInformationWhenPastingAsync()
        {
            bool value = _userSettings.ExcludeFontInformationWhenPasting = !_userSettings.ExcludeFontInformationWhenPasting;
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.ExcludeFontInformationWhenPasting, value);
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
            if (PageContext is VulcanShared.Pages.BrainView.BrainPage brainPage)
                await brainPage.UpdateEditorSettingsAsync();
        }

        /// <summary>
        /// Besides the usual steps, this is the only toggle that also copies its value into the
        /// static KezaPreferences.ReplaceURLWithTitle.
        /// </summary>
        private async Task ToggleReplaceUrlWithPageTitleAsync()
        {
            bool value = _userSettings.ReplaceUrlWithPageTitle = !_userSettings.ReplaceUrlWithPageTitle;
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.ReplaceUrlWithPageTitle, value);
            Keza.KezaPreferences.ReplaceURLWithTitle = value;
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
            if (PageContext is VulcanShared.Pages.BrainView.BrainPage brainPage)
                await brainPage.UpdateEditorSettingsAsync();
        }

        /// <summary>
        /// Persists PasteWithoutFormattingAsDefault using the same flip, save and refresh steps as
        /// the other toggles.
        /// </summary>
        private async Task TogglePasteWithoutFormattingAsDefaultAsync()
        {
            bool value = _userSettings.PasteWithoutFormattingAsDefault = !_userSettings.PasteWithoutFormattingAsDefault;
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.PasteWithoutFormattingAsDefault, value);
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
            if (PageContext is VulcanShared.Pages.BrainView.BrainPage brainPage)
                await brainPage.UpdateEditorSettingsAsync();
        }

        /// <summary>
        /// Maps each of the four pointer values to its resource label. Any other value gives an
        /// empty label.
        /// </summary>
        private string GetCollapseButtonVisibilityLabel()
        {
            return _userSettings.CollapseButtonVisibility switch
            {
                WelreLio.Core.Model.OutlineCollapseButtonVisibility.Minimally => Localizer["UserNotesSettingsWidget.CollapseButtonVisibility.Minimally"],
                WelreLio.Core.Model.OutlineCollapseButtonVisibility.OnHoverOfText => Localizer["UserNotesSettingsWidget.CollapseButtonVisibility.OnHoverOfText"],
                WelreLio.Core.Model.OutlineCollapseButtonVisibility.Always => Localizer["UserNotesSettingsWidget.CollapseButtonVisibility.Always"],
                WelreLio.Core.Model.OutlineCollapseButtonVisibility.Never => Localizer["UserNotesSettingsWidget.CollapseButtonVisibility.Never"],
                _ => ""
            };
        }

        /// <summary>
        /// Same mapping as GetCollapseButtonVisibilityLabel, using the Explanation resource keys.
        /// </summary>
        private string GetCollapseButtonVisibilityExplanation()
        {
            return _userSettings.CollapseButtonVisibility switch
            {
                WelreLio.Core.Model.OutlineCollapseButtonVisibility.Minimally => Localizer["UserNotesSettingsWidget.CollapseButtonVisibility.Minimally.Explanation"],
                WelreLio.Core.Model.OutlineCollapseButtonVisibility.OnHoverOfText => Localizer["UserNotesSettingsWidget.CollapseButtonVisibility.OnHoverOfText.Explanation"],
                WelreLio.Core.Model.OutlineCollapseButtonVisibility.Always => Localizer["UserNotesSettingsWidget.CollapseButtonVisibility.Always.Explanation"],
                WelreLio.Core.Model.OutlineCollapseButtonVisibility.Never => Localizer["UserNotesSettingsWidget.CollapseButtonVisibility.Never.Explanation"],
                _ => ""
            };
        }

        /// <summary>
        /// Parses the stored comma list into trimmed codes with empty entries dropped, so " en,
        /// de,,fr" gives en, de and fr. It returns an empty list when spellcheck is off, even if a
        /// string is still stored. Each call returns a new list, so callers may change it.
        /// </summary>
        private List<string> GetSelectedDictionaryCodes()
        {
            if (!_userSettings.EnableSpellcheck || string.IsNullOrEmpty(_userSettings.SpellcheckDictionary))
                return [];
            return _userSettings.SpellcheckDictionary.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }

        /// <summary>
        /// Rebuilds the dictionary menu in this order: Disabled, an Automatic entry when available,
        /// a separator, then the languages. It must run after every selection change so the check
        /// marks match the stored settings.
        /// </summary>
        private async Task BuildDictionaryMenuItemsAsync()
        {
            // Clearing first keeps repeated rebuilds from adding duplicate entries.
            _dictionaryMenuItems.Clear();
            var selectedCodes = GetSelectedDictionaryCodes();

            // Disabled is checked when spellcheck is off or no code is selected, so it and the
            // language items are never checked together.
            _dictionaryMenuItems.Add(new Venus.Controls.Menu.MenuItem(Localizer["UserNotesSettingsWidget.Disabled"], "", async (id) => await DisableSpellcheckAsync())
            {
                IsChecked = !_userSettings.EnableSpellcheck || selectedCodes.Count == 0
            });

            var availableLanguages = await VulcanSpellCheckerManager.GetAvailableDictionaryLanguagesAsync();
            // Takes whichever automatic code the spellchecker reports first. That same string is
            // what gets stored when the Automatic entry is toggled.
            var automaticCode = availableLanguages.FirstOrDefault(code => code == "Auto-detected" || code == "auto");
            if (automaticCode is not null)
            {
                _dictionaryMenuItems.Add(new Venus.Controls.Menu.MenuItem(Localizer["UserNotesSettingsWidget.Automatic"], "", async (id) => await ToggleDictionaryAsync(automaticCode))
                {
                    IsChecked = _userSettings.EnableSpellcheck && selectedCodes.Contains(automaticCode)
                });
            }

            _dictionaryMenuItems.Add(Venus.Controls.Menu.MenuItem.Separator);

            var languageDictionaryItems = new List<Venus.Controls.Menu.MenuItem>();
            foreach (var langCode in availableLanguages)
            {
                // Automatic codes are skipped here so they appear only once, as the Automatic
                // entry above.
                if (langCode == "Auto-detected" || langCode == "auto")
                    continue;
                var label = WelreLio.Core.Localization.GetLanguageDisplayName(langCode, WelreLio.Core.Model.LanguageSelection.Undefined);
                // The foreach variable is captured separately on each pass, so each item toggles
                // its own language code.
                languageDictionaryItems.Add(new Venus.Controls.Menu.MenuItem(label, "", async (id) => await ToggleDictionaryAsync(langCode))
                {
                    IsChecked = _userSettings.EnableSpellcheck && selectedCodes.Contains(langCode)
                });
            }

            // Sorts by the displayed name, ignoring case with an ordinal comparison. This affects
            // only the menu; the stored comma list keeps its own order.
            languageDictionaryItems = languageDictionaryItems.OrderBy(item => item.Label, StringComparer.OrdinalIgnoreCase).ToList();
            _dictionaryMenuItems.AddRange(languageDictionaryItems);
        }

        /// <summary>
        /// Turns spellcheck off and clears the stored dictionary list, saving both. It then
        /// rebuilds the menu and closes it; the reference is null-checked because it is set only
        /// after the first render.
        /// </summary>
        private async Task DisableSpellcheckAsync()
        {
            _userSettings.EnableSpellcheck = false;
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.EnableSpellcheck, false);
            _userSettings.SpellcheckDictionary = "";
            ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.SpellcheckDictionary, "");
            await BuildDictionaryMenuItemsAsync();
            _dictionaryMenu?.HideMenu();
            StateHasChanged();
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
        }

        /// <summary>
        /// Adds the code if it is missing, or removes it if present. Starting from "en,fr",
        /// toggling fr leaves "en", and toggling en then empties the list. Because
        /// GetSelectedDictionaryCodes returns nothing while spellcheck is off, toggling while
        /// disabled starts from an empty selection.
        /// </summary>
        private async Task ToggleDictionaryAsync(string dictionaryCode)
        {
            var selectedCodes = GetSelectedDictionaryCodes();
            if (selectedCodes.Contains(dictionaryCode))
                selectedCodes.Remove(dictionaryCode);
            else
                selectedCodes.Add(dictionaryCode);

            // An empty selection turns spellcheck off and clears the stored list, so the menu then
            // shows Disabled as checked.
            if (selectedCodes.Count == 0)
            {
                _userSettings.EnableSpellcheck = false;
                ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.EnableSpellcheck, false);
                _userSettings.SpellcheckDictionary = "";
                ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.SpellcheckDictionary, "");
            }
            else
            {
                _userSettings.EnableSpellcheck = true;
                ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.EnableSpellcheck, true);
                // A new code is appended at the end, so adding fr to "en" stores "en,fr".
                var dictionaryString = string.Join(",", selectedCodes);
                _userSettings.SpellcheckDictionary = dictionaryString;
                ClientInfo.SetUserSettingAndSave(WelreLio.Core.Model.UserSettingType.SpellcheckDictionary, dictionaryString);
            }

            // Unlike DisableSpellcheckAsync, this does not hide the menu, so it stays open for
            // further toggles.
            await BuildDictionaryMenuItemsAsync();
            StateHasChanged();
            if (RefreshPageCallback is not null)
                await RefreshPageCallback();
        }

        /// <summary>
        /// Opens a fixed help page on date/time format strings. The false argument is passed
        /// straight to OpenUrlAsync.
        /// </summary>
        private async Task OpenDateTimeFormatHelpAsync()
        {
            await UrlOpener.OpenUrlAsync("https://docs.example/date-time-format-info", false);
        }

        /// <summary>
        /// Summarizes the selection for the menu button. When nothing is active it shows Disabled,
        /// and a single code shows that language's name. A single automatic code shows "Auto: "
        /// plus the name of the interface language from LanguageSelection. Several codes show a
        /// count, so "en,fr,de" gives "3 dictionaries".
        /// </summary>
        private string GetDictionaryLabel()
        {
            if (!_userSettings.EnableSpellcheck)
                return Localizer["UserNotesSettingsWidget.Disabled"];
            var selectedCodes = GetSelectedDictionaryCodes();
            if (selectedCodes.Count == 0)
                return Localizer["UserNotesSettingsWidget.Disabled"];
            if (selectedCodes.Count == 1)
            {
                var code = selectedCodes[0];
                var isAutomatic = code == "Auto-detected" || code == "auto";
                var prefix = isAutomatic ? "Auto: " : "";
                var localizationCode = isAutomatic
                    ? WelreLio.Core.Localization.GetLocalizationCode(_userSettings.LanguageSelection)
                    : code;
                return prefix + WelreLio.Core.Localization.GetLanguageDisplayName(localizationCode, WelreLio.Core.Model.LanguageSelection.Undefined);
            }
            return $"{selectedCodes.Count} dictionaries";
        }

        /// <summary>
        /// This service and the four below are supplied through Blazor's Inject attribute.
        /// </summary>
        [Microsoft.AspNetCore.Components.Inject] IUrlOpener UrlOpener { get; set; }

        [Microsoft.AspNetCore.Components.Inject] VulcanSpellCheckerManager VulcanSpellCheckerManager { get; set; }

        [Microsoft.AspNetCore.Components.Inject] Venus.VenusSession VenusSession { get; set; }

        [Microsoft.AspNetCore.Components.Inject] WelreLio.Sys.ILocalizer Localizer { get; set; }

        [Microsoft.AspNetCore.Components.Inject] VulcanShared.Model.VulcanClientInfo ClientInfo { get; set; }

        /// <summary>
        /// Text currently in the format box. It can hold an invalid format that was never saved.
        /// </summary>
        private string _customDateTimeFormat = "";

        /// <summary>
        /// Preview text shown under the box: either a formatted time or the invalid-format message.
        /// </summary>
        private string _customDateTimeFormatExample = "";

        /// <summary>
        /// Filled with one option per editor mode in InitializeAsync. EditModeSelectedAsync handles
        /// a value chosen from such an option.
        /// </summary>
        private List<Venus.Controls.SelectDropDownControl.SelectOption<object>> _editModeOptions = new();

        private List<Venus.Controls.SelectDropDownControl.SelectOption<object>> _collapseButtonVisibilityOptions = new();

        private List<Venus.Controls.SelectDropDownControl.SelectOption<object>> _touchCollapseButtonVisibilityOptions = new();

        /// <summary>
        /// Settings object read from ClientInfo.UserSettings during initialization. Handlers change
        /// it directly and also persist each change through SetUserSettingAndSave.
        /// </summary>
        private WelreLio.Core.Model.UserSettings _userSettings;

        private Venus.Controls.MenuControl _dictionaryMenu;

        /// <summary>
        /// Rebuilt in place by BuildDictionaryMenuItemsAsync and handed to the menu list by
        /// reference.
        /// </summary>
        private List<Venus.Controls.Menu.MenuItem> _dictionaryMenuItems = new();

        // Debounces the confusion check while the user is typing
        private CancellationTokenSource? _confusionCheckCts;

        // Detected confusion state, used by the warning and the alert
        private bool _confusionDetected;
        /// <summary>
        /// Corrected format produced by the last positive check and applied when the user answers
        /// Yes.
        /// </summary>
        private string _confusionCorrectedFormat = "";
        private string _confusionOriginalFormat = "";
        private string _confusionLowerToken = "";
        private string _confusionUpperToken = "";

        /// <summary>
        /// Cancels any pending debounced check. If the custom format is on and valid, it runs the
        /// check synchronously and, when a problem is found, still shows the correction alert as
        /// the panel goes away.
        /// </summary>
        public void Dispose()
        {
            _confusionCheckCts?.Cancel();
            if (_userSettings.UseCustomDateTimeFormat && WelreLio.Sys.Utils.IsValidDateTimeFormat(_customDateTimeFormat))
            {
                CheckForMinutesMonthConfusion(_customDateTimeFormat);
                if (_confusionDetected)
                    ShowConfusionAlert();
            }
        }
    }
}
