/*
 * Builds a modal dialog where the user picks background, foreground and accent colors, pushes them
 * to the browser as CSS variables, and previews the resulting palettes on two tabs. Each of the
 * three color widgets reports a hex string back through its callback into a private field. The
 * regenerate button parses those fields into RGB triples and, only if all three parse, makes two
 * JavaScript calls with the same nine channel values. Tab switching changes `_activeTabIndex` and
 * the `IsActive` flags in `_tabs`, and the next render picks which preview block to show. The
 * dialog starts hidden; callers open it through `Show`, which works only after the first render
 * has captured the dialog reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Sys;
using Venus;
using Venus.Controls.AdvancedTabs;
using Venus.Controls.Dialogs;

namespace VulcanShared.Controls.Dialogs;

/// <summary>
/// Razor-style component: markup is produced in `BuildRenderTree` and the handlers below mutate
/// private fields and request re-renders.
/// </summary>
public class ColorThemesDialog : Venus.VenusComponentBase
{
    /// <summary>
    /// Filled by the reference capture at the end of `BuildRenderTree`, so it stays null until the
    /// component has rendered once; `Show` relies on the null-conditional call for that window.
    /// </summary>
    private BaseDialog? _baseDialog;
    /// <summary>
    /// Shared with `TabBarWidget` by reference: `HandleTabClick` flips `IsActive` on these same
    /// objects, so the list must not be rebuilt after `Initialize`.
    /// </summary>
    private List<TabInfo> _tabs = new();
    /// <summary>
    /// Selects which preview markup block is emitted: 0 and 1 each have a block, and any other
    /// value leaves the scroll area empty. It starts at 0 to agree with the first tab being created
    /// with `IsActive = true`.
    /// </summary>
    private int _activeTabIndex = 0;

    /// <summary>
    /// Used only by `RegenerateCss` to reach the browser-side functions.
    /// </summary>
    [Inject]
    private VenusJS VenusJS { get; set; } = null!;

    [Inject]
    private VenusSession VenusSession { get; set; } = null!;

    /// <summary>
    /// Supplies every visible label except the tab captions and the preview markup, which are
    /// literal text.
    /// </summary>
    [Inject]
    private ILocalizer Localizer { get; set; } = null!;

    /// <summary>
    /// Initial picker values, each a `#` plus six hex digits, so `ParseHexColor` accepts them and
    /// the regenerate button works before the user changes anything.
    /// </summary>
    private string _backgroundColor = "#CECEDA";
    private string _foregroundColor = "#1A1A24";
    private string _accentColor = "#1D4ED8";
    /// <summary>
    /// Captured widget references; nothing in this class reads them after they are assigned.
    /// </summary>
    private Venus.Controls.SelectColorWidget? _bgColorWidget;
    private Venus.Controls.SelectColorWidget? _fgColorWidget;
    private Venus.Controls.SelectColorWidget? _accentColorWidget;

    /// <summary>
    /// Render order is the top toolbar with three pickers and a button, then the tab bar, then a
    /// scrollable preview. The integer sequence numbers must stay constant per call site so the
    /// renderer can diff successive renders; new elements need new unused numbers rather than
    /// renumbering existing ones.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::Venus.Controls.Dialogs.BaseDialog>(0);
        // The title is looked up through the localizer on every render, so a change of language
        // shows on the next re-render.
        __builder.AddComponentParameter(1, "Title", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Localizer["ColorThemesDialog.Title"]));
        __builder.AddComponentParameter(2, "ShowCloseDialogButton", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddComponentParameter(3, "BackgroundColorClasses", (object)"bg-vapp-surface-3");
        // A new settings object is created on each render and passed to the dialog as a parameter.
        __builder.AddComponentParameter(4, "Settings", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Venus.Controls.Dialogs.BaseDialog.DialogSettings>(new global::Venus.Controls.Dialogs.BaseDialog.DialogSettings()
            {
                IsFullPageWidthWhenNarrow = true,
                BlurBackground = true
            }));
        // Everything inside this fragment is the dialog body; it is built with a second builder,
        // `__builder2`, which the dialog renders in its own content area.
        __builder.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // Fixed width and a height relative to the viewport; the preview area below takes the
            // remaining height through `flex-1` and scrolls on its own.
            __builder2.OpenElement(6, "div");
            __builder2.AddAttribute(7, "class", "w-[800px] flex flex-col h-[70vh]");
            __builder2.OpenElement(8, "div");
            __builder2.AddAttribute(9, "class", "p-4 border-b border-vapp-border bg-vapp-surface-2");
            __builder2.OpenElement(10, "div");
            __builder2.AddAttribute(11, "class", "flex flex-wrap gap-4 items-end");
            __builder2.OpenElement(12, "div");
            __builder2.AddAttribute(13, "class", "flex flex-col gap-1");
            __builder2.OpenElement(14, "label");
            __builder2.AddAttribute(15, "class", "text-xs text-vapp-text-muted");
            __builder2.AddContent(16, Localizer["ColorThemesDialog.BackgroundColor"]);
            __builder2.CloseElement();
            // Whitespace-only markup between elements, kept so the produced DOM spacing matches
            // the authored layout.
            __builder2.AddMarkupContent(17, "\n                        ");
            __builder2.OpenComponent<global::Venus.Controls.SelectColorWidget>(18);
            // One-way binding: the widget receives the current field value, and new picks return
            // only through `OnColorSelected`, which writes the field and re-renders.
            __builder2.AddComponentParameter(19, "SelectedColor", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_backgroundColor));
            // The callback is created with `this` as receiver, so the handler runs in this
            // component's context and a re-render follows the call.
            __builder2.AddComponentParameter(20, "OnColorSelected", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnBackgroundColorSelected)));
            __builder2.AddComponentParameter(21, "ShowTextInput", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.AddComponentReferenceCapture(22, (__value) => { _bgColorWidget = (global::Venus.Controls.SelectColorWidget)__value; });
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(23, "\n                    ");
            __builder2.OpenElement(24, "div");
            __builder2.AddAttribute(25, "class", "flex flex-col gap-1");
            __builder2.OpenElement(26, "label");
            __builder2.AddAttribute(27, "class", "text-xs text-vapp-text-muted");
            __builder2.AddContent(28, Localizer["ColorThemesDialog.ForegroundColor"]);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(29, "\n                        ");
            // Same layout as the background picker, but it is wired to `_foregroundColor` and its
            // own handler.
            __builder2.OpenComponent<global::Venus.Controls.SelectColorWidget>(30);
            __builder2.AddComponentParameter(31, "SelectedColor", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_foregroundColor));
            __builder2.AddComponentParameter(32, "OnColorSelected", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnForegroundColorSelected)));
            __builder2.AddComponentParameter(33, "ShowTextInput", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.AddComponentReferenceCapture(34, (__value) => { _fgColorWidget = (global::Venus.Controls.SelectColorWidget)__value; });
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(35, "\n                    ");
            __builder2.OpenElement(36, "div");
            __builder2.AddAttribute(37, "class", "flex flex-col gap-1");
            __builder2.OpenElement(38, "label");
            __builder2.AddAttribute(39, "class", "text-xs text-vapp-text-muted");
            __builder2.AddContent(40, Localizer["ColorThemesDialog.AccentColor"]);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(41, "\n                        ");
            // Same again for the accent color; all three values feed `RegenerateCss` together.
            __builder2.OpenComponent<global::Venus.Controls.SelectColorWidget>(42);
            __builder2.AddComponentParameter(43, "SelectedColor", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_accentColor));
            __builder2.AddComponentParameter(44, "OnColorSelected", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnAccentColorSelected)));
            __builder2.AddComponentParameter(45, "ShowTextInput", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.AddComponentReferenceCapture(46, (__value) => { _accentColorWidget = (global::Venus.Controls.SelectColorWidget)__value; });
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(47, "\n                    ");
            __builder2.OpenElement(48, "button");
            __builder2.AddAttribute(49, "class", "btn btn-primary h-8 px-4");
            // A click runs `RegenerateCss`; the mouse event arguments are not used.
            __builder2.AddAttribute(50, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RegenerateCss));
            __builder2.AddContent(51, Localizer["ColorThemesDialog.RegenerateCss"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(52, "\n            ");
            __builder2.OpenElement(53, "div");
            // The id on this wrapper is the same string passed as `DragAreaId` below, so the tab
            // bar can find its own container by id.
            __builder2.AddAttribute(54, "id", "color-themes-tab-bar");
            __builder2.AddAttribute(55, "class", "h-10");
            __builder2.OpenComponent<global::Venus.Controls.AdvancedTabs.TabBarWidget>(56);
            // Passes the live `_tabs` list. Active-state changes made in `HandleTabClick` reach
            // the tab bar on the next render, not through a new list.
            __builder2.AddComponentParameter(57, "Tabs", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.List<global::Venus.Controls.AdvancedTabs.TabInfo>>(_tabs));
            __builder2.AddComponentParameter(58, "DragAreaId", (object)"color-themes-tab-bar");
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(59, "\n            ");
            __builder2.OpenElement(60, "div");
            __builder2.AddAttribute(61, "class", "flex-1 overflow-y-auto");
            // The index-to-content mapping here must match the order in `Initialize`: the first
            // tab calls `HandleTabClick(0)` and shows this block, the second calls
            // `HandleTabClick(1)` and shows the next one.
            if (_activeTabIndex == 0)
            {

                // Static preview of the utility classes with the `vapp` prefix: surfaces,
                // elevations, borders, text, icons, buttons, scrollbar, accents and effects. The
                // effects boxes read CSS custom properties directly inside inline `box-shadow`
                // styles, so they change as soon as those variables change, with no re-render.
                __builder2.AddMarkupContent(62, "<div class=\"bg-vapp-surface-3 text-vapp-text-primary p-4\"><h3 class=\"text-base font-semibold mb-3\">Vapp Semantic Colors</h3>\n                        <div class=\"mb-3\">OKLCH-derived semantic colors for application UI</div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Surface Colors</h4>\n                            <div class=\"grid grid-cols-2 gap-2\"><div class=\"p-3 bg-vapp-bg-app rounded\">bg-vapp-bg-app</div>\n                                <div class=\"p-3 bg-vapp-surface-1 rounded\">bg-vapp-surface-1</div>\n                                <div class=\"p-3 bg-vapp-surface-2 rounded\">bg-vapp-surface-2</div>\n                                <div class=\"p-3 bg-vapp-surface-3 rounded\">bg-vapp-surface-3</div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Elevated Colors</h4>\n                            <div class=\"grid grid-cols-2 gap-2\"><div class=\"p-3 bg-vapp-elevated-1 rounded\">bg-vapp-elevated-1</div>\n                                <div class=\"p-3 bg-vapp-elevated-2 rounded\">bg-vapp-elevated-2</div>\n                                <div class=\"p-3 bg-vapp-elevated-3 rounded\">bg-vapp-elevated-3</div>\n                                <div class=\"p-3 bg-vapp-elevated-4 rounded\">bg-vapp-elevated-4</div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Border Colors</h4>\n                            <div class=\"flex flex-col gap-2\"><div class=\"p-3 border-2 border-vapp-border rounded\">border-vapp-border</div>\n                                <div class=\"p-3 border-2 border-vapp-border-strong rounded\">border-vapp-border-strong</div>\n                                <div class=\"p-3 border-2 border-vapp-border-subtle rounded\">border-vapp-border-subtle</div>\n                                <div class=\"p-3 border-2 border-vapp-border-focus rounded\">border-vapp-border-focus</div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Text Colors</h4>\n                            <div class=\"flex flex-col gap-2 p-4 bg-vapp-surface-2 rounded-lg\"><div class=\"text-vapp-text-primary\">text-vapp-text-primary</div>\n                                <div class=\"text-vapp-text-secondary\">text-vapp-text-secondary</div>\n                                <div class=\"text-vapp-text-muted\">text-vapp-text-muted</div>\n                                <div class=\"text-vapp-text-dim\">text-vapp-text-dim</div>\n                                <div class=\"p-2 bg-vapp-accent-primary rounded\"><span class=\"text-vapp-text-on-accent\">text-vapp-text-on-accent</span></div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Icon Colors</h4>\n                            <div class=\"flex flex-col gap-2 p-4 bg-vapp-surface-2 rounded-lg\"><div class=\"flex items-center gap-3\"><i class=\"fa fa-home text-vapp-icon\"></i>\n                                    <span>text-vapp-icon (default)</span></div>\n                                <div class=\"flex items-center gap-3\"><i class=\"fa fa-home text-vapp-icon-hover\"></i>\n                                    <span>text-vapp-icon-hover</span></div>\n                                <div class=\"flex items-center gap-3\"><i class=\"fa fa-home text-vapp-icon-active\"></i>\n                                    <span>text-vapp-icon-active</span></div>\n                                <div class=\"flex items-center gap-3\"><i class=\"fa fa-home text-vapp-icon-dim\"></i>\n                                    <span>text-vapp-icon-dim</span></div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Button Colors</h4>\n                            <div class=\"flex flex-col gap-2\"><button class=\"p-2 rounded bg-transparent text-vapp-text-primary border border-vapp-border\">\n                                    Default (transparent)\n                                </button>\n                                <button class=\"p-2 rounded bg-vapp-btn-hover text-vapp-text-primary\">\n                                    bg-vapp-btn-hover\n                                </button>\n                                <button class=\"p-2 rounded bg-vapp-btn-selected text-vapp-text-primary\">\n                                    bg-vapp-btn-selected\n                                </button>\n                                <button class=\"p-2 rounded bg-vapp-btn-active text-vapp-text-primary\">\n                                    bg-vapp-btn-active\n                                </button></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Scrollbar Colors</h4>\n                            <div class=\"flex flex-col gap-2 p-4 bg-vapp-surface-2 rounded-lg\"><div class=\"flex items-center gap-3\"><div class=\"w-4 h-12 bg-vapp-surface-1 rounded-full flex items-center justify-center\"><div class=\"w-2 h-6 bg-vapp-scrollbar-thumb rounded-full\"></div></div>\n                                    <span>bg-vapp-scrollbar-thumb</span></div>\n                                <div class=\"flex items-center gap-3\"><div class=\"w-4 h-12 bg-vapp-surface-1 rounded-full flex items-center justify-center\"><div class=\"w-2 h-6 bg-vapp-scrollbar-thumb-hover rounded-full\"></div></div>\n                                    <span>bg-vapp-scrollbar-thumb-hover</span></div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Accent Colors</h4>\n                            <div class=\"grid grid-cols-2 gap-2\"><div class=\"p-3 bg-vapp-accent-primary text-vapp-text-on-accent rounded\">bg-vapp-accent-primary</div>\n                                <div class=\"p-3 bg-vapp-accent-secondary text-vapp-text-on-accent rounded\">bg-vapp-accent-secondary</div>\n                                <div class=\"p-3 bg-vapp-accent-decorative text-vapp-text-on-accent rounded\">bg-vapp-accent-decorative</div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Fixed Accent Colors</h4>\n                            <div class=\"grid grid-cols-3 gap-2\"><div class=\"p-3 bg-vapp-accent-success text-vapp-text-on-accent rounded\">success</div>\n                                <div class=\"p-3 bg-vapp-accent-warning text-vapp-text-on-accent rounded\">warning</div>\n                                <div class=\"p-3 bg-vapp-accent-danger text-vapp-text-on-accent rounded\">danger</div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Effects</h4>\n                            <div class=\"flex flex-col gap-3\"><div class=\"p-4 bg-vapp-elevated-2 rounded-lg\" style=\"box-shadow: 0 4px 12px rgb(var(--vapp-shadow-elevated));\">\n                                    Shadow: vapp-shadow-elevated\n                                </div>\n                                <div class=\"p-4 bg-vapp-elevated-2 rounded-lg\" style=\"box-shadow: 0 0 20px rgb(var(--vapp-glow-accent));\">\n                                    Glow: vapp-glow-accent\n                                </div>\n                                <div class=\"p-4 bg-vapp-elevated-2 rounded-lg\" style=\"box-shadow: 0 0 20px rgb(var(--vapp-glow-secondary));\">\n                                    Glow: vapp-glow-secondary\n                                </div></div></div></div>");
            }
            else if (_activeTabIndex == 1)
            {

                // Same structure as the first block with the `vusr` prefix; a class added to one
                // preview has to be added to the other by hand if the two should stay parallel.
                __builder2.AddMarkupContent(63, "<div class=\"bg-vusr-surface-3 text-vusr-text-primary p-4\"><h3 class=\"text-base font-semibold mb-3\">Vusr Semantic Colors</h3>\n                        <div class=\"mb-3\">OKLCH-derived semantic colors for user content</div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Surface Colors</h4>\n                            <div class=\"grid grid-cols-2 gap-2\"><div class=\"p-3 bg-vusr-bg-app rounded\">bg-vusr-bg-app</div>\n                                <div class=\"p-3 bg-vusr-surface-1 rounded\">bg-vusr-surface-1</div>\n                                <div class=\"p-3 bg-vusr-surface-2 rounded\">bg-vusr-surface-2</div>\n                                <div class=\"p-3 bg-vusr-surface-3 rounded\">bg-vusr-surface-3</div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Elevated Colors</h4>\n                            <div class=\"grid grid-cols-2 gap-2\"><div class=\"p-3 bg-vusr-elevated-1 rounded\">bg-vusr-elevated-1</div>\n                                <div class=\"p-3 bg-vusr-elevated-2 rounded\">bg-vusr-elevated-2</div>\n                                <div class=\"p-3 bg-vusr-elevated-3 rounded\">bg-vusr-elevated-3</div>\n                                <div class=\"p-3 bg-vusr-elevated-4 rounded\">bg-vusr-elevated-4</div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Border Colors</h4>\n                            <div class=\"flex flex-col gap-2\"><div class=\"p-3 border-2 border-vusr-border rounded\">border-vusr-border</div>\n                                <div class=\"p-3 border-2 border-vusr-border-strong rounded\">border-vusr-border-strong</div>\n                                <div class=\"p-3 border-2 border-vusr-border-subtle rounded\">border-vusr-border-subtle</div>\n                                <div class=\"p-3 border-2 border-vusr-border-focus rounded\">border-vusr-border-focus</div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Text Colors</h4>\n                            <div class=\"flex flex-col gap-2 p-4 bg-vusr-surface-2 rounded-lg\"><div class=\"text-vusr-text-primary\">text-vusr-text-primary</div>\n                                <div class=\"text-vusr-text-secondary\">text-vusr-text-secondary</div>\n                                <div class=\"text-vusr-text-muted\">text-vusr-text-muted</div>\n                                <div class=\"text-vusr-text-dim\">text-vusr-text-dim</div>\n                                <div class=\"p-2 bg-vusr-accent-primary rounded\"><span class=\"text-vusr-text-on-accent\">text-vusr-text-on-accent</span></div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Icon Colors</h4>\n                            <div class=\"flex flex-col gap-2 p-4 bg-vusr-surface-2 rounded-lg\"><div class=\"flex items-center gap-3\"><i class=\"fa fa-home text-vusr-icon\"></i>\n                                    <span>text-vusr-icon (default)</span></div>\n                                <div class=\"flex items-center gap-3\"><i class=\"fa fa-home text-vusr-icon-hover\"></i>\n                                    <span>text-vusr-icon-hover</span></div>\n                                <div class=\"flex items-center gap-3\"><i class=\"fa fa-home text-vusr-icon-active\"></i>\n                                    <span>text-vusr-icon-active</span></div>\n                                <div class=\"flex items-center gap-3\"><i class=\"fa fa-home text-vusr-icon-dim\"></i>\n                                    <span>text-vusr-icon-dim</span></div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Button Colors</h4>\n                            <div class=\"flex flex-col gap-2\"><button class=\"p-2 rounded bg-transparent text-vusr-text-primary border border-vusr-border\">\n                                    Default (transparent)\n                                </button>\n                                <button class=\"p-2 rounded bg-vusr-btn-hover text-vusr-text-primary\">\n                                    bg-vusr-btn-hover\n                                </button>\n                                <button class=\"p-2 rounded bg-vusr-btn-selected text-vusr-text-primary\">\n                                    bg-vusr-btn-selected\n                                </button>\n                                <button class=\"p-2 rounded bg-vusr-btn-active text-vusr-text-primary\">\n                                    bg-vusr-btn-active\n                                </button></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Scrollbar Colors</h4>\n                            <div class=\"flex flex-col gap-2 p-4 bg-vusr-surface-2 rounded-lg\"><div class=\"flex items-center gap-3\"><div class=\"w-4 h-12 bg-vusr-surface-1 rounded-full flex items-center justify-center\"><div class=\"w-2 h-6 bg-vusr-scrollbar-thumb rounded-full\"></div></div>\n                                    <span>bg-vusr-scrollbar-thumb</span></div>\n                                <div class=\"flex items-center gap-3\"><div class=\"w-4 h-12 bg-vusr-surface-1 rounded-full flex items-center justify-center\"><div class=\"w-2 h-6 bg-vusr-scrollbar-thumb-hover rounded-full\"></div></div>\n                                    <span>bg-vusr-scrollbar-thumb-hover</span></div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Accent Colors</h4>\n                            <div class=\"grid grid-cols-2 gap-2\"><div class=\"p-3 bg-vusr-accent-primary text-vusr-text-on-accent rounded\">bg-vusr-accent-primary</div>\n                                <div class=\"p-3 bg-vusr-accent-secondary text-vusr-text-on-accent rounded\">bg-vusr-accent-secondary</div>\n                                <div class=\"p-3 bg-vusr-accent-decorative text-vusr-text-on-accent rounded\">bg-vusr-accent-decorative</div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Fixed Accent Colors</h4>\n                            <div class=\"grid grid-cols-3 gap-2\"><div class=\"p-3 bg-vusr-accent-success text-vusr-text-on-accent rounded\">success</div>\n                                <div class=\"p-3 bg-vusr-accent-warning text-vusr-text-on-accent rounded\">warning</div>\n                                <div class=\"p-3 bg-vusr-accent-danger text-vusr-text-on-accent rounded\">danger</div></div></div>\n\n                        <div class=\"mb-4\"><h4 class=\"text-sm font-medium mb-2\">Effects</h4>\n                            <div class=\"flex flex-col gap-3\"><div class=\"p-4 bg-vusr-elevated-2 rounded-lg\" style=\"box-shadow: 0 4px 12px rgb(var(--vusr-shadow-elevated));\">\n                                    Shadow: vusr-shadow-elevated\n                                </div>\n                                <div class=\"p-4 bg-vusr-elevated-2 rounded-lg\" style=\"box-shadow: 0 0 20px rgb(var(--vusr-glow-accent));\">\n                                    Glow: vusr-glow-accent\n                                </div>\n                                <div class=\"p-4 bg-vusr-elevated-2 rounded-lg\" style=\"box-shadow: 0 0 20px rgb(var(--vusr-glow-secondary));\">\n                                    Glow: vusr-glow-secondary\n                                </div></div></div></div>");
            }
            // Closes the scroll area and then the outer body container opened at the top of the
            // fragment.
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        // Captures the dialog instance after it renders so `Show` can reach it.
        __builder.AddComponentReferenceCapture(64, (__value) => { _baseDialog = (global::Venus.Controls.Dialogs.BaseDialog)__value; });
        __builder.CloseComponent();
    }

    /// <summary>
    /// Builds the two tabs once; the lambdas bind fixed indices 0 and 1, so reordering this list
    /// without changing those constants would desynchronise the tabs from the preview blocks.
    /// </summary>
    protected override void Initialize()
    {
        _tabs = new List<TabInfo>
        {
            new()
            {
                // Caption and icon strings are literal and not localized, unlike the toolbar
                // labels.
                Label = "Vapp",
                FAIcon = "sun",
                IsActive = true,
                ImageHeightClass = "h-8",
                OnClickCallback = EventCallback.Factory.Create(this, () => HandleTabClick(0))
            },
            new()
            {
                Label = "Vusr",
                FAIcon = "user",
                IsActive = false,
                ImageHeightClass = "h-8",
                OnClickCallback = EventCallback.Factory.Create(this, () => HandleTabClick(1))
            }
        };
    }

    /// <summary>
    /// Stores the picked string exactly as received; it is checked only later, when `ParseHexColor`
    /// runs in `RegenerateCss`.
    /// </summary>
    private void OnBackgroundColorSelected(string color)
    {
        _backgroundColor = color;
        StateHasChanged();
    }

    /// <summary>
    /// Same pattern as the background handler, for the foreground field.
    /// </summary>
    private void OnForegroundColorSelected(string color)
    {
        _foregroundColor = color;
        StateHasChanged();
    }

    /// <summary>
    /// Same pattern again, for the accent field.
    /// </summary>
    private void OnAccentColorSelected(string color)
    {
        _accentColor = color;
        StateHasChanged();
    }

    /// <summary>
    /// Picking colors alone changes no CSS. Only this method sends values to the browser, so the
    /// preview shows new colors only after the button is pressed.
    /// </summary>
    private async Task RegenerateCss()
    {
        // All three colors are parsed before any call is made, so a bad value in one field blocks
        // the update for all of them.
        var bg = ParseHexColor(_backgroundColor);
        var fg = ParseHexColor(_foregroundColor);
        var accent = ParseHexColor(_accentColor);

        // If any field is empty, of the wrong length or not hex, the method returns with no
        // JavaScript call and nothing shown to the user.
        if (bg == null || fg == null || accent == null)
        {
            return;
        }

        // Nine integer arguments in the order background r,g,b, then foreground r,g,b, then accent
        // r,g,b, each from 0 to 255. For example, `#1A1A24` contributes 26, 26, 36 as the
        // foreground triple.
        await VenusJS.VenusUtilsInvokeVoidAsync("applyAppVenusCssVarsFromColors",
            bg.Value.r, bg.Value.g, bg.Value.b, fg.Value.r, fg.Value.g, fg.Value.b, accent.Value.r, accent.Value.g, accent.Value.b);
        // The second call gets exactly the same nine values; it is awaited after the first
        // completes, so an exception from the first call stops the second from running.
        await VenusJS.VenusUtilsInvokeVoidAsync("applyUserVenusCssVarsFromColors",
            bg.Value.r, bg.Value.g, bg.Value.b, fg.Value.r, fg.Value.g, fg.Value.b, accent.Value.r, accent.Value.g, accent.Value.b);

        // Re-renders after both calls complete; the preview itself relies on the CSS variables set
        // by the calls.
        StateHasChanged();
    }

    /// <summary>
    /// Accepts an optional run of leading `#` characters, then three or six hex digits, and returns
    /// a triple whose parts are each 0 to 255, or null for anything else.
    /// </summary>
    private (int r, int g, int b)? ParseHexColor(string hex)
    {
        // Null and empty strings end here, before `TrimStart` would be called on a null value.
        if (string.IsNullOrEmpty(hex)) return null;
        // Removes every leading `#`, not just one, so `##abc` is handled like `#abc`.
        hex = hex.TrimStart('#');
        // Shorthand form: each digit is doubled, for example `abc` becomes `aabbcc`, which later
        // parses to (170, 187, 204).
        if (hex.Length == 3)
        {
            hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";
        }
        // After expansion, any length other than six is rejected, including four- and eight-digit
        // forms with an alpha channel.
        if (hex.Length != 6) return null;

        // `Convert.ToInt32` with base 16 throws on characters that are not hex digits, such as
        // `zz`; the catch turns that into a null result instead of an exception.
        try
        {
            // Two hex digits per channel, so each value falls in 0..255; for example `1D` is 29.
            var r = Convert.ToInt32(hex.Substring(0, 2), 16);
            var g = Convert.ToInt32(hex.Substring(2, 2), 16);
            var b = Convert.ToInt32(hex.Substring(4, 2), 16);
            return (r, g, b);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps `_activeTabIndex` and the tab flags consistent: after the loop exactly one tab is
    /// active when `index` is in range, and none is when it is not.
    /// </summary>
    private void HandleTabClick(int index)
    {
        _activeTabIndex = index;
        for (int i = 0; i < _tabs.Count; i++)
        {
            // Mutates the shared `TabInfo` objects in place; the tab bar sees the change because
            // it holds the same list.
            _tabs[i].IsActive = i == index;
        }
        // Needed so the preview block switches; otherwise the new index would not show until some
        // other render.
        StateHasChanged();
    }

    /// <summary>
    /// Public entry point that callers use to open the dialog.
    /// </summary>
    public void Show()
    {
        // Does nothing if the component has not rendered yet, because the dialog reference is
        // captured only during rendering.
        _baseDialog?.Show();
    }
}
