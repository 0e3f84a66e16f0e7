/*
 * Renders a settings panel, as a hand-built Blazor render tree, that edits the content-area
 * options held in ClientInfo.UserSettings. Initialize caches that settings object and builds the
 * localized option lists, and BuildRenderTree reads both, so it runs first. Each control's handler
 * writes the new value to the cached settings, persists it with SetUserSettingAndSave, awaits
 * RefreshPageCallback when one is set, and for editor-related options also tells the current brain
 * page to reapply editor settings. The width slider keeps its own display value, where 2000 means
 * no limit and is stored as 0. The phone and mobile session flags decide which rows appear.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Core;
using WelreLio.Core.Model;
using WelreLio.Sys;
using Venus;
using Venus.Controls;
using Venus.Helpers;
using VulcanShared.Control;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// Settings widget whose every handler follows the same order: update the cached setting, save it,
/// then refresh.
/// </summary>
public class UserContentAreaSettingsWidget : VenusComponentBase
{
	/// <summary>
	/// Although declared non-null, each handler checks it for null, so a host that omits it just
	/// gets no page refresh after a change.
	/// </summary>
	[Parameter]
	public Func< Task > RefreshPageCallback { get; set; } = null!;

	[Inject]
	private VenusSession VenusSession { get; set; } = null!;

	[Inject]
	private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

	[Inject]
	private BrainPageLocator BrainPageLocator { get; set; } = null!;

	[Inject]
	private ILocalizer Localizer { get; set; } = null!;

	[Inject]
	private VulcanClientInfo ClientInfo { get; set; } = null!;


	/// <summary>
	/// Taken from ClientInfo.UserSettings in Initialize; the render code reads it and every handler
	/// assigns to it before saving through ClientInfo.
	/// </summary>
	private UserSettings _userSettings = null!;
	/// <summary>
	/// Used only to place the tick mark on the width slider; it is never written to the settings.
	/// </summary>
	private const int DEFAULT_MAX_WIDTH = 1080;
	/// <summary>
	/// Top of the slider range; a display value at or above it shows the no-limit text and is saved
	/// as 0.
	/// </summary>
	private const int MAX_WIDTH_NO_LIMIT = 2000;

	// Slider display value: 2000 maps to "no limit" (stored as 0)
	private int _notesEditorMaxWidthDisplay;

	/// <summary>
	/// Holds localized display strings; the select reports the chosen string, and the change
	/// handlers compare it with the localized labels rather than using an index.
	/// </summary>
	private List< string > _onClickAttachmentOptions = null!;
	private List< string > _onClickUrlOptions = null!;

	/// <summary>
	/// Inverts AlwaysShowEditControls so the checkbox can be labelled as minimizing the properties;
	/// checked means the stored setting is false.
	/// </summary>
	private bool MinimizePropertiesWhenNotFocused
	{
		get => ! _userSettings.AlwaysShowEditControls;
		set => _userSettings.AlwaysShowEditControls = ! value;
	}

	/// <summary>
	/// Sequence numbers are fixed literals, one per source position, so rows hidden by the phone,
	/// mobile or platform checks keep their numbers and Blazor's diff stays stable; the helpers
	/// open regions so their inner numbering can restart at 0.
	/// </summary>
	protected override void BuildRenderTree( RenderTreeBuilder builder )
	{
		builder.OpenElement( 0, "div" );
		builder.AddAttribute( 1, "class", "flex flex-col gap-4" );

		// Phone users get no thought-properties section at all.
		if ( ! VenusSession.IsPhoneUser )
		{
			RenderSectionHeader( builder, 2, "UserContentAreaSettingsWidget.ThoughtPropertiesHeader", "UserContentAreaSettingsWidget.ThoughtPropertiesHeaderDescription" );
			RenderCheckbox( builder, 3, _userSettings.HideThoughtPropertiesHeaderWhenPlexIsShowing,
				value => _userSettings.HideThoughtPropertiesHeaderWhenPlexIsShowing = value,
				ToggleHideThoughtPropertiesHeaderWhenPlexIsShowingAsync,
				"UserContentAreaSettingsWidget.HideThoughtPropertiesHeaderWhenPlexIsShowing" );
			RenderCheckbox( builder, 4, _userSettings.PinnedThoughtPropertiesDisplay,
				value => _userSettings.PinnedThoughtPropertiesDisplay = value,
				TogglePinnedThoughtPropertiesDisplayAsync,
				"UserContentAreaSettingsWidget.PinnedThoughtPropertiesDisplay" );
			RenderCheckbox( builder, 5, MinimizePropertiesWhenNotFocused,
				value => MinimizePropertiesWhenNotFocused = value,
				ToggleAlwaysShowEditControlsAsync,
				"UserContentAreaSettingsWidget.MinimizePropertiesWhenNotFocussed" );
		}

		RenderSectionHeader( builder, 6, "UserContentAreaSettingsWidget.Layout", "UserContentAreaSettingsWidget.LayoutDescription" );

		builder.OpenElement( 7, "div" );
		builder.AddAttribute( 8, "class", "flex flex-col gap-0" );

		builder.OpenElement( 9, "div" );
		builder.AddAttribute( 10, "class", "flex flex-row gap-2 items-center" );
		builder.OpenElement( 11, "label" );
		builder.AddAttribute( 12, "class", "text-sm min-w-28 break-words text-right" );
		builder.AddContent( 13, Localizer[ "UserContentAreaSettingsWidget.MaxWidth" ] );
		builder.AddContent( 14, ":" );
		builder.CloseElement();
		builder.AddMarkupContent( 15, "<span class=\"w-8 flex items-center justify-center\"><i class=\"fa-arrows-left-right-from-line\"></i></span>" );
		builder.OpenElement( 16, "div" );
		builder.AddAttribute( 17, "class", "relative w-full flex-1 flex items-center" );
		builder.OpenElement( 18, "input" );
		builder.AddAttribute( 19, "class", "w-full relative z-10" );
		builder.AddAttribute( 20, "type", "range" );
		// With min 720, max 2000 and step 40 the slider has 33 positions (720 + 40k, k = 0..32);
		// the default 1080 is position 9, and the top position 2000 is the no-limit value.
		builder.AddAttribute( 21, "min", "720" );
		builder.AddAttribute( 22, "max", "2000" );
		builder.AddAttribute( 23, "step", "40" );
		// Bound to the display value rather than the stored one, so a stored 0 shows the thumb at
		// 2000.
		builder.AddAttribute( 24, "value", _notesEditorMaxWidthDisplay );
		// oninput only updates the display value and the label while dragging; onchange, fired on
		// release, is what saves the width.
		builder.AddAttribute( 25, "oninput", EventCallback.Factory.Create< ChangeEventArgs >( this, OnNotesEditorMaxWidthInput ) );
		builder.AddAttribute( 26, "onchange", EventCallback.Factory.Create< ChangeEventArgs >( this, SetNotesEditorMaxWidthAsync ) );
		builder.CloseElement();
		builder.OpenElement( 27, "div" );
		builder.AddAttribute( 28, "class", "pointer-events-none absolute inset-0 z-0" );
		builder.OpenElement( 29, "div" );
		builder.AddAttribute( 30, "class", "absolute -translate-x-1/2" );
		// Places the small dot marking the default width of 1080 on the track; the
		// -translate-x-1/2 class centres it on the computed position.
		builder.AddAttribute( 31, "style", BuildTickLeftStyle( DEFAULT_MAX_WIDTH, 720, MAX_WIDTH_NO_LIMIT ) );
		builder.AddMarkupContent( 32, "<div class=\"bg-vapp-text-muted rounded-full\" style=\"width:6px;height:6px;\"></div>" );
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent( 33, "<span class=\"w-8 flex items-center justify-center\"><i class=\"fa-arrows-left-right-to-line\"></i></span>" );
		builder.CloseElement();

		// The empty w-28 and w-8 divs match the label and icon widths of the row above, so the
		// width text centres under the slider itself.
		builder.OpenElement( 34, "div" );
		builder.AddAttribute( 35, "class", "flex flex-row gap-2" );
		builder.AddMarkupContent( 36, "<div class=\"w-28\"></div><div class=\"w-8\"></div>" );
		builder.OpenElement( 37, "div" );
		builder.AddAttribute( 38, "class", "flex-1 text-center" );
		builder.OpenElement( 39, "span" );
		builder.AddAttribute( 40, "class", "text-xs text-vapp-text-muted" );
		builder.AddContent( 41, GetMaxWidthDisplayText() );
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent( 42, "<div class=\"w-8\"></div>" );
		builder.CloseElement();

		builder.CloseElement();

		RenderSectionHeader( builder, 43, "UserContentAreaSettingsWidget.Behavior", "UserContentAreaSettingsWidget.BehaviorDescription" );

		if ( ! VenusSession.IsPhoneUser )
		{
			builder.OpenElement( 44, "div" );
			builder.AddAttribute( 45, "class", "flex flex-row items-center gap-2" );
			builder.OpenElement( 46, "label" );
			builder.AddAttribute( 47, "class", "text-sm" );
			builder.AddContent( 48, Localizer[ "UserContentAreaSettingsWidget.FileAttachments" ] );
			builder.AddContent( 49, ":" );
			builder.CloseElement();
			builder.OpenComponent< BasicSelectControl >( 50 );
			builder.AddComponentParameter( 51, "Options", _onClickAttachmentOptions );
			builder.AddComponentParameter( 52, "InitialValue", GetOnClickAttachmentDisplayText() );
			builder.AddComponentParameter( 53, "OnChange", EventCallback.Factory.Create< string >( this, OnClickAttachmentChangedAsync ) );
			builder.CloseComponent();
			builder.CloseElement();

			builder.OpenElement( 54, "p" );
			builder.AddAttribute( 55, "class", "text-sm text-vapp-text-primary/70 -mt-2" );
			// The description text differs between the Deku platform and the other platform,
			// matching the platform-specific second option.
			builder.AddContent( 56, Localizer[ BackendPlatformInfo.IsDeku
				? "UserContentAreaSettingsWidget.FileAttachmentsDescriptionDeku"
				: "UserContentAreaSettingsWidget.FileAttachmentsDescriptionVulcan" ] );
			builder.CloseElement();
		}

		// The URL-attachment choice appears only on the Deku platform and never for phone users.
		if ( BackendPlatformInfo.IsDeku && ! VenusSession.IsPhoneUser )
		{
			builder.OpenElement( 57, "div" );
			builder.AddAttribute( 58, "class", "flex flex-row items-center gap-2" );
			builder.OpenElement( 59, "label" );
			builder.AddAttribute( 60, "class", "text-sm" );
			builder.AddContent( 61, Localizer[ "UserContentAreaSettingsWidget.UrlAttachments" ] );
			builder.AddContent( 62, ":" );
			builder.CloseElement();
			builder.OpenComponent< BasicSelectControl >( 63 );
			builder.AddComponentParameter( 64, "Options", _onClickUrlOptions );
			builder.AddComponentParameter( 65, "InitialValue", GetOnClickUrlDisplayText() );
			builder.AddComponentParameter( 66, "OnChange", EventCallback.Factory.Create< string >( this, OnClickUrlChangedAsync ) );
			builder.CloseComponent();
			builder.CloseElement();
		}

		if ( ! VenusSession.IsPhoneUser )
		{
			RenderCheckbox( builder, 67, _userSettings.ShowAttachmentWhenNotesIsEmpty,
				value => _userSettings.ShowAttachmentWhenNotesIsEmpty = value,
				ToggleShowAttachmentWhenNotesIsEmpty,
				"UserContentAreaSettingsWidget.PreviewFirstAttachmentWhenNoteIsEmpty" );
		}

		RenderCheckbox( builder, 68, _userSettings.IncludeTemplateNameInFileName,
			value => _userSettings.IncludeTemplateNameInFileName = value,
			ToggleIncludeTemplateNameInFileName,
			"UserContentAreaSettingsWidget.IncludeTemplateNameInFileName" );

		if ( ! VenusSession.IsPhoneUser )
		{
			RenderCheckbox( builder, 69, _userSettings.MaximizePlexAndContentOnDoubleClick,
				value => _userSettings.MaximizePlexAndContentOnDoubleClick = value,
				ToggleMaximizePlexAndContentOnDoubleClick,
				"UserContentAreaSettingsWidget.MaximizePlexAndContentOnDoubleClick" );
		}

		// Uses IsMobileUser, a separate flag from IsPhoneUser used elsewhere, to hide the
		// hover-update option.
		if ( ! VenusSession.IsMobileUser )
		{
			builder.OpenElement( 70, "div" );
			builder.AddAttribute( 71, "class", "flex flex-col gap-2" );
			RenderCheckbox( builder, 72, _userSettings.UpdateContentOnHoverOrKeyboardHighlight,
				value => _userSettings.UpdateContentOnHoverOrKeyboardHighlight = value,
				ToggleUpdateContentOnHoverOrKeyboardHighlight,
				"UserContentAreaSettingsWidget.UpdateContentOnHoverOrKeyboardHighlight" );

			// The warning box appears only while the option is on; toggling re-renders the
			// component, so it appears or disappears immediately.
			if ( _userSettings.UpdateContentOnHoverOrKeyboardHighlight )
			{
				builder.OpenElement( 73, "div" );
				builder.AddAttribute( 74, "class", "border-vapp-accent-danger border rounded-lg p-3 flex flex-row items-start gap-2" );
				builder.AddMarkupContent( 75, "<i class=\"fa fa-triangle-exclamation text-vapp-accent-danger mt-0.5\"></i>" );
				builder.OpenElement( 76, "span" );
				builder.OpenElement( 77, "strong" );
				builder.AddContent( 78, Localizer[ "UserContentAreaSettingsWidget.ExpertsOnly" ] );
				builder.CloseElement();
				builder.AddContent( 79, " " );
				builder.AddContent( 80, Localizer[ "UserContentAreaSettingsWidget.UpdateContentOnHoverOrKeyboardHighlightWarning" ] );
				builder.CloseElement();
				builder.CloseElement();
			}

			builder.CloseElement();
		}

		builder.CloseElement();
	}

	/// <summary>
	/// Wraps the title and description in a region so callers pass a single sequence number.
	/// </summary>
	private void RenderSectionHeader( RenderTreeBuilder builder, int sequence, string titleKey, string descriptionKey )
	{
		builder.OpenRegion( sequence );
		builder.OpenElement( 0, "div" );
		builder.OpenElement( 1, "div" );
		builder.AddAttribute( 2, "class", "text-base font-bold" );
		builder.AddContent( 3, Localizer[ titleKey ] );
		builder.CloseElement();
		builder.OpenElement( 4, "p" );
		builder.AddAttribute( 5, "class", "text-sm text-vapp-text-primary/70 mt-1" );
		builder.AddContent( 6, Localizer[ descriptionKey ] );
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Each checkbox gets two handlers: onclick runs the toggle, which flips, saves and refreshes;
	/// the onchange binder writes the checkbox's new state through setValue.
	/// SetUpdatesAttributeName marks checked as changed by the browser so the renderer tracks it
	/// correctly.
	/// </summary>
	private void RenderCheckbox( RenderTreeBuilder builder, int sequence, bool isChecked, Action< bool > setValue, Func< Task > toggle, string labelKey )
	{
		builder.OpenRegion( sequence );
		builder.OpenElement( 0, "label" );
		builder.AddAttribute( 1, "class", "radio-check-label" );
		builder.OpenElement( 2, "input" );
		builder.AddAttribute( 3, "type", "checkbox" );
		builder.AddAttribute( 4, "class", "checkbox" );
		builder.AddAttribute( 5, "onclick", EventCallback.Factory.Create< MouseEventArgs >( this, toggle ) );
		builder.AddAttribute( 6, "checked", BindConverter.FormatValue( isChecked ) );
		builder.AddAttribute( 7, "onchange", EventCallback.Factory.CreateBinder( this, setValue, isChecked ) );
		builder.SetUpdatesAttributeName( "checked" );
		builder.CloseElement();
		builder.AddContent( 8, Localizer[ labelKey ] );
		builder.CloseElement();
		builder.CloseRegion();
	}

	/// <summary>
	/// Example of the width mapping: stored 0 becomes 2000 (no limit), stored 500 clamps to 720,
	/// stored 1500 stays 1500, and stored 2500 clamps to 2000 and so shows as no limit.
	/// </summary>
	protected override void Initialize()
	{
		_userSettings = ClientInfo.UserSettings;

		// Convert stored 0 (unlimited) to display max; clamp stored value to valid display range
		_notesEditorMaxWidthDisplay = _userSettings.NotesEditorMaxWidth == 0
			? MAX_WIDTH_NO_LIMIT
			: Math.Clamp( _userSettings.NotesEditorMaxWidth, 720, MAX_WIDTH_NO_LIMIT );

		// Option order is preview first, then the platform-specific choice; the same keys are used
		// in GetOnClickAttachmentDisplayText, so the initial value always matches one of the
		// options.
		var onClickPreview = Localizer[ "UserContentAreaSettingsWidget.OnClickAttachment.PreviewWhenPossible" ];
		var onClickOpenDefault = BackendPlatformInfo.IsDeku
			? Localizer[ "UserContentAreaSettingsWidget.OnClickAttachment.AlwaysOpenInDefaultApplication" ]
			: Localizer[ "UserContentAreaSettingsWidget.OnClickAttachment.AlwaysDownload" ];
		_onClickAttachmentOptions = [onClickPreview, onClickOpenDefault];

		// Embedded-browser first, external second, using the same keys as
		// GetOnClickUrlDisplayText.
		_onClickUrlOptions =
		[
			Localizer[ "UserContentAreaSettingsWidget.UrlAttachments.PreviewInEmbeddedBrowser" ],
			Localizer[ "UserContentAreaSettingsWidget.UrlAttachments.OpenInExternalBrowser" ]
		];
	}

	// Maps the stored PreviewAttachmentsOnClick bool to its display string
	private string GetOnClickAttachmentDisplayText()
	{
		// A false setting shows "open in default application" on the Deku platform and "download"
		// elsewhere.
		if ( ! _userSettings.PreviewAttachmentsOnClick )
		{
			return BackendPlatformInfo.IsDeku
				? Localizer[ "UserContentAreaSettingsWidget.OnClickAttachment.AlwaysOpenInDefaultApplication" ]
				: Localizer[ "UserContentAreaSettingsWidget.OnClickAttachment.AlwaysDownload" ];
		}

		return Localizer[ "UserContentAreaSettingsWidget.OnClickAttachment.PreviewWhenPossible" ];
	}

	/// <summary>
	/// Only an exact match with the localized preview label yields true; the other option, or any
	/// unexpected string, saves false.
	/// </summary>
	private async Task OnClickAttachmentChangedAsync( string selected )
	{
		var previewWhenPossible = Localizer[ "UserContentAreaSettingsWidget.OnClickAttachment.PreviewWhenPossible" ];
		bool previewWhenPossibleSelected = selected == previewWhenPossible;

		_userSettings.PreviewAttachmentsOnClick = previewWhenPossibleSelected;
		// Persisted after the in-memory value is set, so the settings object and the saved value
		// agree before the refresh runs.
		ClientInfo.SetUserSettingAndSave( UserSettingType.PreviewAttachmentsOnClick, previewWhenPossibleSelected );

		if ( RefreshPageCallback != null )
			await RefreshPageCallback();
	}

	// Maps the stored OpenUrlAttachmentsInInternalBrowser bool to its display string
	private string GetOnClickUrlDisplayText()
	{
		return _userSettings.OpenUrlAttachmentsInInternalBrowser
			? Localizer[ "UserContentAreaSettingsWidget.UrlAttachments.PreviewInEmbeddedBrowser" ]
			: Localizer[ "UserContentAreaSettingsWidget.UrlAttachments.OpenInExternalBrowser" ];
	}

	/// <summary>
	/// Only an exact match with the embedded-browser label saves true; any other string saves
	/// false.
	/// </summary>
	private async Task OnClickUrlChangedAsync( string selected )
	{
		var embedded = Localizer[ "UserContentAreaSettingsWidget.UrlAttachments.PreviewInEmbeddedBrowser" ];
		bool embeddedSelected = selected == embedded;

		_userSettings.OpenUrlAttachmentsInInternalBrowser = embeddedSelected;
		ClientInfo.SetUserSettingAndSave( UserSettingType.OpenUrlAttachmentsInInternalBrowser, embeddedSelected );

		if ( RefreshPageCallback != null )
			await RefreshPageCallback();
	}

	/// <summary>
	/// A value that is not a number is ignored; nothing is saved here, and the re-render after the
	/// event updates the label, e.g. dragging to 1200 shows "1200 px".
	/// </summary>
	private void OnNotesEditorMaxWidthInput( ChangeEventArgs e )
	{
		if ( int.TryParse( e.Value?.ToString(), out var value ) )
			_notesEditorMaxWidthDisplay = Math.Clamp( value, 720, MAX_WIDTH_NO_LIMIT );
	}

	/// <summary>
	/// Example: release at 1080 stores 1080; release at 2000 clamps to 2000 and stores 0 for no
	/// limit; a value that is not a number changes nothing.
	/// </summary>
	private async Task SetNotesEditorMaxWidthAsync( ChangeEventArgs e )
	{
		if ( int.TryParse( e.Value?.ToString(), out var value ) )
		{
			value = Math.Clamp( value, 720, MAX_WIDTH_NO_LIMIT );
			// 2000 = no limit; store as 0
			int storedValue = value >= MAX_WIDTH_NO_LIMIT ? 0 : value;

			_userSettings.NotesEditorMaxWidth = storedValue;
			ClientInfo.SetUserSettingAndSave( UserSettingType.NotesEditorMaxWidth, storedValue );

			if ( RefreshPageCallback != null )
				await RefreshPageCallback();
			// After the page refresh, the open brain page, if any, reapplies editor settings so
			// the new width takes effect.
			if ( BrainPageLocator.Current != null )
				await BrainPageLocator.Current.UpdateEditorSettingsAsync();
		}
	}

	/// <summary>
	/// Example: a display value of 2000 shows the localized no-limit text, while 1160 shows "1160
	/// px".
	/// </summary>
	private string GetMaxWidthDisplayText()
	{
		if ( _notesEditorMaxWidthDisplay >= MAX_WIDTH_NO_LIMIT )
			return Localizer[ "UserContentAreaSettingsWidget.MaxWidth.NoLimit" ];

		return $"{_notesEditorMaxWidthDisplay} px";
	}

	/// <summary>
	/// Maps the default's position on the range into 3.33%..96.67% of the track width instead of
	/// 0..100%. Example for 1080 on 720..2000: pct = 360 / 1280 = 0.28125, then 0.28125 × (100 −
	/// 6.667) + 3.333 = 29.58%.
	/// </summary>
	private string BuildTickLeftStyle( double defaultValue, double min, double max )
	{
		double pct = ( defaultValue - min ) / ( max - min );
		const int ThumbDiv = 10;
		double insetPct = pct * ( 100.0 - ( 2.0 * ThumbDiv / 3 ) ) + ( (double)ThumbDiv / 3 );
		return "left: " + insetPct.ToCss() + "%; top: -14px;";
	}

	/// <summary>
	/// Each toggle reads the cached value, negates it, stores and saves it, then refreshes; this
	/// one and the next three do not notify the brain page.
	/// </summary>
	private async Task ToggleUpdateContentOnHoverOrKeyboardHighlight()
	{
		var value = !_userSettings.UpdateContentOnHoverOrKeyboardHighlight;
		_userSettings.UpdateContentOnHoverOrKeyboardHighlight = value;
		ClientInfo.SetUserSettingAndSave( UserSettingType.UpdateContentOnHoverOrKeyboardHighlight, value );

		if( RefreshPageCallback != null )
			await RefreshPageCallback();
	}

	private async Task ToggleShowAttachmentWhenNotesIsEmpty()
	{
		var value = ! _userSettings.ShowAttachmentWhenNotesIsEmpty;
		_userSettings.ShowAttachmentWhenNotesIsEmpty = value;
		ClientInfo.SetUserSettingAndSave( UserSettingType.ShowAttachmentWhenNotesIsEmpty, value );

		if( RefreshPageCallback != null)
			await RefreshPageCallback();
	}

	private async Task ToggleIncludeTemplateNameInFileName()
	{
		var value = ! _userSettings.IncludeTemplateNameInFileName;
		_userSettings.IncludeTemplateNameInFileName = value;
		ClientInfo.SetUserSettingAndSave( UserSettingType.IncludeTemplateNameInFileName, value );

		if( RefreshPageCallback != null )
			await RefreshPageCallback();
	}

	private async Task ToggleMaximizePlexAndContentOnDoubleClick()
	{
		var value = ! _userSettings.MaximizePlexAndContentOnDoubleClick;
		_userSettings.MaximizePlexAndContentOnDoubleClick = value;
		ClientInfo.SetUserSettingAndSave( UserSettingType.MaximizePlexAndContentOnDoubleClick, value );

		if( RefreshPageCallback != null )
			await RefreshPageCallback();
	}

	/// <summary>
	/// Unlike the toggles above, these three also ask the current brain page to reapply editor
	/// settings after the page refresh.
	/// </summary>
	private async Task ToggleHideThoughtPropertiesHeaderWhenPlexIsShowingAsync()
	{
		var newValue = ! _userSettings.HideThoughtPropertiesHeaderWhenPlexIsShowing;
		_userSettings.HideThoughtPropertiesHeaderWhenPlexIsShowing = newValue;
		ClientInfo.SetUserSettingAndSave( UserSettingType.HideThoughtPropertiesHeaderWhenPlexIsShowing, newValue );
		if ( RefreshPageCallback != null )
			await RefreshPageCallback();
		if ( BrainPageLocator.Current != null )
			await BrainPageLocator.Current.UpdateEditorSettingsAsync();
	}

	private async Task TogglePinnedThoughtPropertiesDisplayAsync()
	{
		var newValue = ! _userSettings.PinnedThoughtPropertiesDisplay;
		_userSettings.PinnedThoughtPropertiesDisplay = newValue;
		ClientInfo.SetUserSettingAndSave( UserSettingType.PinnedThoughtPropertiesDisplay, newValue );
		if ( RefreshPageCallback != null ) 
			await RefreshPageCallback();
		if ( BrainPageLocator.Current != null )
			await BrainPageLocator.Current.UpdateEditorSettingsAsync();
	}

	/// <summary>
	/// Flips the stored AlwaysShowEditControls, so the visible minimize checkbox, which reads the
	/// inverse, flips with it.
	/// </summary>
	private async Task ToggleAlwaysShowEditControlsAsync()
	{
		var newValue = ! _userSettings.AlwaysShowEditControls;
		_userSettings.AlwaysShowEditControls = newValue;
		ClientInfo.SetUserSettingAndSave( UserSettingType.AlwaysShowEditControls, newValue );
		if ( RefreshPageCallback != null )
			await RefreshPageCallback();
		if ( BrainPageLocator.Current != null )
			await BrainPageLocator.Current.UpdateEditorSettingsAsync();
	}
}
