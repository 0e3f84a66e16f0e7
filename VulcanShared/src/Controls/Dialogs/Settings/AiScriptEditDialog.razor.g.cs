#pragma warning disable 1591
#pragma warning disable 0414
#pragma warning disable 0649
#pragma warning disable 0169

namespace VulcanShared.Controls.Dialogs.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Venus;
    using VulcanShared.Model;
    using VulcanShared.Services;
    using Microsoft.AspNetCore.Components.Web;

    public partial class AiScriptEditDialog : Venus.VenusComponentBase, IAsyncDisposable
    {
        #pragma warning disable 1998
        private void RenderDialogBody(RenderTreeBuilder __builder2)
        {
            __builder2.OpenElement(10, "div");
            __builder2.AddAttribute(11, "class", "flex flex-col max-w-full w-[50rem] h-full");
            if (IsEditingPrebuilt)
            {
                __builder2.OpenElement(12, "div");
                __builder2.AddAttribute(13, "class", "border-b border-vapp-accent-warning/50 px-4 py-2.5 flex items-center gap-2.5");
                __builder2.AddMarkupContent(14, "<i class=\"fa-regular fa-circle-info text-vapp-accent-warning\"></i>\n\t\t\t\t\t");
                __builder2.OpenElement(15, "span");
                __builder2.AddAttribute(16, "class", "text-sm text-vapp-accent-warning");
                __builder2.AddContent(17, Localizer["AiScriptEditDialog.PrebuiltEditWarning"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.OpenElement(18, "div");
            __builder2.AddAttribute(19, "class", "p-4 border-b border-vapp-border");
            __builder2.OpenElement(20, "div");
            __builder2.AddAttribute(21, "class", "flex items-center gap-3");
            __builder2.OpenElement(22, "div");
            __builder2.AddAttribute(23, "class", "relative");
            __builder2.OpenComponent<Venus.Controls.MenuControl>(24);
            __builder2.AddAttribute(25, "ButtonFragment", (RenderFragment)((__builder3) => {
                __builder3.OpenElement(26, "button");
                __builder3.AddAttribute(27, "type", "button");
                __builder3.AddAttribute(28, "class", "w-10 h-10 rounded-xl bg-vapp-elevated-2 hover:bg-vapp-elevated-3 border border-vapp-border flex items-center justify-center text-xl transition");
                __builder3.OpenElement(29, "i");
                __builder3.AddAttribute(30, "class", Venus.Model.FontAwesomeHelper.GetFAIconClasses(_selectedIcon) + " text-vapp-accent-primary");
                __builder3.CloseElement();
                __builder3.CloseElement();
            }
            ));
            __builder2.AddAttribute(31, "MenuFragment", (RenderFragment)((__builder3) => {
                __builder3.OpenElement(32, "div");
                __builder3.AddAttribute(33, "class", "absolute top-full left-0 mt-2 z-50");
                __builder3.OpenElement(34, "div");
                __builder3.AddAttribute(35, "class", "bg-vapp-elevated-2 min-w-[26rem] rounded-xl border border-vapp-border shadow-xl p-2");
                __builder3.OpenComponent<Venus.Controls.FontAwesomeIconPicker>(36);
                __builder3.AddComponentParameter(37, "CurrentIcon", _selectedIcon);
                __builder3.AddComponentParameter(38, "OnIconSelected", EventCallback.Factory.Create<string>(this, OnIconSelectedAsync));
                __builder3.AddComponentParameter(39, "HeightPx", "200px");
                __builder3.AddComponentParameter(40, "MaxHeightPx", "200px");
                __builder3.AddComponentParameter(41, "ColumnsPerRow", 8);
                __builder3.AddComponentParameter(42, "ItemsPerPage", 120);
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(43, "\n\n\t\t\t\t\t");
            __builder2.OpenElement(44, "input");
            __builder2.AddAttribute(45, "type", "text");
            __builder2.AddAttribute(46, "placeholder", Localizer["AiScriptEditDialog.NamePlaceholder"]);
            __builder2.AddAttribute(47, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
            __builder2.AddAttribute(48, "class", "text-input rounded-xl flex-1 bg-transparent text-xl font-semibold text-vapp-text-primary border-none outline-none placeholder-vapp-text-dim");
            __builder2.AddAttribute(49, "value", BindConverter.FormatValue(_scriptName));
            __builder2.AddAttribute(50, "oninput", EventCallback.Factory.CreateBinder(this, __value => _scriptName = __value, _scriptName));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(51, "\n\n\t\t\t\t");
            __builder2.OpenElement(52, "div");
            __builder2.AddAttribute(53, "class", "flex gap-4 mt-3");
            __builder2.OpenElement(54, "label");
            __builder2.AddAttribute(55, "class", "flex items-center gap-2 text-sm text-vapp-text-muted cursor-pointer group");
            __builder2.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _webSearchEnabled = !_webSearchEnabled));
            __builder2.OpenElement(57, "div");
            __builder2.AddAttribute(58, "class", (_webSearchEnabled ? "bg-vapp-accent-primary" : "bg-vapp-elevated-3") + " w-8 h-5 rounded-full relative transition-colors cursor-pointer");
            __builder2.OpenElement(59, "div");
            __builder2.AddAttribute(60, "class", "absolute top-0.5 w-4 h-4 rounded-full bg-white shadow transition-transform " + (_webSearchEnabled ? "translate-x-3.5" : "translate-x-0.5"));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(61, "\n\t\t\t\t\t\t");
            __builder2.OpenElement(62, "span");
            __builder2.AddAttribute(63, "class", "group-hover:text-vapp-text-primary transition-colors");
            __builder2.AddContent(64, Localizer["AiScriptEditDialog.WebSearch"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(65, "\n\t\t\t\t\t");
            __builder2.OpenElement(66, "label");
            __builder2.AddAttribute(67, "class", "flex items-center gap-2 text-sm text-vapp-text-muted cursor-pointer group");
            __builder2.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _reasoningEnabled = !_reasoningEnabled));
            __builder2.OpenElement(69, "div");
            __builder2.AddAttribute(70, "class", (_reasoningEnabled ? "bg-vapp-accent-primary" : "bg-vapp-elevated-3") + " w-8 h-5 rounded-full relative transition-colors cursor-pointer");
            __builder2.OpenElement(71, "div");
            __builder2.AddAttribute(72, "class", "absolute top-0.5 w-4 h-4 rounded-full bg-white shadow transition-transform " + (_reasoningEnabled ? "translate-x-3.5" : "translate-x-0.5"));
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(73, "\n\t\t\t\t\t\t");
            __builder2.OpenElement(74, "span");
            __builder2.AddAttribute(75, "class", "group-hover:text-vapp-text-primary transition-colors");
            __builder2.AddContent(76, Localizer["AiScriptEditDialog.Reasoning"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(77, "\n\n\t\t\t");
            __builder2.OpenElement(78, "div");
            __builder2.AddAttribute(79, "class", "flex border-b border-vapp-border");
            __builder2.OpenElement(80, "button");
            __builder2.AddAttribute(81, "type", "button");
            __builder2.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SwitchToInstructionsTab));
            __builder2.AddAttribute(83, "class", "flex-1 py-2 px-3 text-sm font-medium transition-colors relative " + (_activeTab == Tab.Instructions ? "text-vapp-text-primary" : "text-vapp-text-dim hover:text-vapp-text-muted"));
            __builder2.AddContent(84, Localizer["AiScriptEditDialog.TabInstructions"]);
            if (_activeTab == Tab.Instructions)
            {
                __builder2.AddMarkupContent(85, "<div class=\"absolute bottom-0 left-0 right-0 h-0.5 bg-vapp-accent-primary\"></div>");
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(86, "\n\t\t\t\t");
            __builder2.OpenElement(87, "button");
            __builder2.AddAttribute(88, "type", "button");
            __builder2.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeTab = Tab.Parameters));
            __builder2.AddAttribute(90, "class", "flex-1 py-2 px-3 text-sm font-medium transition-colors relative " + (_activeTab == Tab.Parameters ? "text-vapp-text-primary" : "text-vapp-text-dim hover:text-vapp-text-muted"));
            __builder2.AddContent(91, Localizer["AiScriptEditDialog.TabParameters"]);
            if (_parameters.Count > 0)
            {
                __builder2.OpenElement(92, "span");
                __builder2.AddAttribute(93, "class", "ml-1.5 px-1.5 py-0.5 rounded text-xs " + (_activeTab == Tab.Parameters ? "bg-vapp-accent-primary/20 text-vapp-accent-primary" : "bg-vapp-elevated-3 text-vapp-text-dim"));
                __builder2.AddContent(94, _parameters.Count);
                __builder2.CloseElement();
            }
            if (_activeTab == Tab.Parameters)
            {
                __builder2.AddMarkupContent(95, "<div class=\"absolute bottom-0 left-0 right-0 h-0.5 bg-vapp-accent-primary\"></div>");
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(96, "\n\n\t\t\t");
            __builder2.OpenElement(97, "div");
            __builder2.AddAttribute(98, "class", "flex-1 min-h-0");
            __builder2.OpenElement(99, "div");
            __builder2.AddAttribute(100, "class", "p-4 h-full flex flex-col min-h-0");
            if (_activeTab == Tab.Instructions)
            {
                __builder2.OpenElement(101, "div");
                __builder2.AddAttribute(102, "class", "relative flex flex-col gap-3 min-h-0 flex-1");
                __builder2.OpenElement(103, "div");
                __builder2.AddAttribute(104, "class", "bg-vapp-elevated-1 border border-vapp-border-strong rounded-2xl overflow-hidden flex flex-col min-h-0 flex-[3]");
                __builder2.OpenElement(105, "div");
                __builder2.AddAttribute(106, "class", "flex items-center gap-2 px-3 py-2 h-[44px] bg-vapp-elevated-2/50 border-b border-vapp-border");
                if (_editorMode == EditorMode.Visual)
                {
                    __builder2.OpenElement(107, "div");
                    __builder2.AddAttribute(108, "class", "relative");
                    __builder2.OpenComponent<Venus.Controls.MenuControl>(109);
                    __builder2.AddComponentParameter(110, "OnMenuOpenedCallback", EventCallback.Factory.Create<bool>(this, () => OnInsertMenuOpened()));
                    __builder2.AddComponentParameter(111, "OnMenuClosedCallback", EventCallback.Factory.Create<bool>(this, () => OnInsertMenuClosed()));
                    __builder2.AddAttribute(112, "ButtonFragment", (RenderFragment)((__builder3) => {
                        __builder3.OpenElement(113, "button");
                        __builder3.AddAttribute(114, "type", "button");
                        __builder3.AddAttribute(115, "class", "flex items-center gap-2 px-3 py-1 bg-vapp-elevated-3 hover:bg-vapp-elevated-4 border border-vapp-border-strong rounded-lg text-sm text-vapp-text-primary transition-colors");
                        __builder3.AddMarkupContent(116, "<i class=\"fa-solid fa-plus text-xs\"></i>\n\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder3.AddContent(117, Localizer["AiScriptEditDialog.Insert"]);
                        __builder3.AddMarkupContent(118, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t<i class=\"fa-solid fa-chevron-down text-xs opacity-50\"></i>");
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.AddAttribute(119, "MenuFragment", (RenderFragment)((__builder3) => {
                        __builder3.OpenElement(120, "div");
                        __builder3.AddAttribute(121, "class", "absolute top-full left-0 mt-2 w-72 bg-vapp-elevated-2 border border-vapp-border rounded-xl shadow-2xl z-20 overflow-hidden");
                        __builder3.OpenElement(122, "div");
                        __builder3.AddAttribute(123, "class", "p-2 border-b border-vapp-border");
                        __builder3.OpenElement(124, "input");
                        __builder3.AddAttribute(125, "type", "text");
                        __builder3.AddAttribute(126, "placeholder", Localizer["AiScriptEditDialog.SearchVariables"]);
                        __builder3.AddAttribute(127, "spellcheck", "false");
                        __builder3.AddAttribute(128, "class", "w-full px-3 py-2 bg-vapp-elevated-3 border border-vapp-border rounded-lg text-sm text-vapp-text-primary focus:outline-none");
                        __builder3.AddAttribute(129, "value", BindConverter.FormatValue(_insertMenuSearch));
                        __builder3.AddAttribute(130, "oninput", EventCallback.Factory.CreateBinder(this, __value => _insertMenuSearch = __value, _insertMenuSearch));
                        __builder3.SetUpdatesAttributeName("value");
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(131, "\n\n\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder3.OpenElement(132, "div");
                        __builder3.AddAttribute(133, "class", "max-h-64 overflow-y-auto");
                        __builder3.OpenElement(134, "div");
                        __builder3.AddAttribute(135, "class", "p-2");
                        __builder3.OpenElement(136, "div");
                        __builder3.AddAttribute(137, "class", "text-xs font-semibold text-vapp-text-dim px-2 py-1 uppercase tracking-wide");
                        __builder3.AddContent(138, Localizer["AiScriptEditDialog.Variables"]);
                        __builder3.CloseElement();
                        foreach (var v in GetFilteredVariables())
                        {
                            __builder3.OpenElement(139, "button");
                            __builder3.AddAttribute(140, "type", "button");
                            __builder3.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InsertVariableFromMenu(v)));
                            __builder3.AddAttribute(142, "class", "w-full flex items-center gap-3 px-2 py-2 hover:bg-vapp-elevated-3 rounded-lg text-left transition-colors");
                            __builder3.OpenElement(143, "div");
                            __builder3.AddAttribute(144, "class", "p-3 rounded-lg flex items-center justify-center text-xs font-mono " + (v.IsBuiltIn ? "bg-vapp-accent-primary/20 text-vapp-accent-primary" : "bg-vapp-accent-secondary/20 text-vapp-accent-secondary"));
                            __builder3.AddMarkupContent(145, "<i class=\"fa-solid fa-fw fa-brackets-curly\"></i>");
                            __builder3.CloseElement();
                            __builder3.AddMarkupContent(146, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                            __builder3.OpenElement(147, "div");
                            __builder3.AddAttribute(148, "class", "flex-1 min-w-0");
                            __builder3.OpenElement(149, "div");
                            __builder3.AddAttribute(150, "class", "text-sm text-vapp-text-primary truncate");
                            __builder3.AddContent(151, v.Id);
                            __builder3.CloseElement();
                            __builder3.AddMarkupContent(152, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                            __builder3.OpenElement(153, "div");
                            __builder3.AddAttribute(154, "class", "text-xs text-vapp-text-dim truncate");
                            __builder3.AddContent(155, v.Description);
                            __builder3.CloseElement();
                            __builder3.CloseElement();
                            __builder3.CloseElement();
                        }
                        if (_parameters.Count == 0)
                        {
                            __builder3.OpenElement(156, "button");
                            __builder3.AddAttribute(157, "type", "button");
                            __builder3.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateParameterFromMenu));
                            __builder3.AddAttribute(159, "class", "w-full flex items-center gap-3 px-2 py-2 hover:bg-vapp-elevated-3 rounded-lg text-left transition-colors");
                            __builder3.AddMarkupContent(160, "<div class=\"p-3 rounded-lg flex items-center justify-center text-xs bg-vapp-accent-secondary/20 text-vapp-accent-secondary\"><i class=\"fa-solid fa-fw fa-plus\"></i></div>\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                            __builder3.OpenElement(161, "div");
                            __builder3.AddAttribute(162, "class", "flex-1 min-w-0");
                            __builder3.OpenElement(163, "div");
                            __builder3.AddAttribute(164, "class", "text-sm text-vapp-text-primary");
                            __builder3.AddContent(165, Localizer["AiScriptEditDialog.CreateParameter"]);
                            __builder3.CloseElement();
                            __builder3.AddMarkupContent(166, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                            __builder3.OpenElement(167, "div");
                            __builder3.AddAttribute(168, "class", "text-xs text-vapp-text-dim");
                            __builder3.AddContent(169, Localizer["AiScriptEditDialog.CreateParameterDescription"]);
                            __builder3.CloseElement();
                            __builder3.CloseElement();
                            __builder3.CloseElement();
                        }
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(170, "\n\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder3.OpenElement(171, "div");
                        __builder3.AddAttribute(172, "class", "p-2 border-t border-vapp-border");
                        __builder3.OpenElement(173, "div");
                        __builder3.AddAttribute(174, "class", "text-xs font-semibold text-vapp-text-dim px-2 py-1 uppercase tracking-wide");
                        __builder3.AddContent(175, Localizer["AiScriptEditDialog.Blocks"]);
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(176, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder3.OpenElement(177, "button");
                        __builder3.AddAttribute(178, "type", "button");
                        __builder3.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddTextBlockFromMenu));
                        __builder3.AddAttribute(180, "class", "w-full flex items-center gap-3 px-2 py-2 hover:bg-vapp-elevated-3 rounded-lg text-left transition-colors");
                        __builder3.AddMarkupContent(181, "<div class=\"p-3 rounded-lg flex items-center justify-center text-xs bg-vapp-elevated-3 text-vapp-text-muted\"><i class=\"fa-solid fa-fw fa-align-left\"></i></div>\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder3.OpenElement(182, "div");
                        __builder3.OpenElement(183, "div");
                        __builder3.AddAttribute(184, "class", "text-sm text-vapp-text-primary");
                        __builder3.AddContent(185, Localizer["AiScriptEditDialog.TextBlock"]);
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(186, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder3.OpenElement(187, "div");
                        __builder3.AddAttribute(188, "class", "text-xs text-vapp-text-dim");
                        __builder3.AddContent(189, Localizer["AiScriptEditDialog.TextBlockDescription"]);
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(190, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder3.OpenElement(191, "button");
                        __builder3.AddAttribute(192, "type", "button");
                        __builder3.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddConditionFromMenu));
                        __builder3.AddAttribute(194, "class", "w-full flex items-center gap-3 px-2 py-2 hover:bg-vapp-elevated-3 rounded-lg text-left transition-colors");
                        __builder3.AddMarkupContent(195, "<div class=\"p-3 rounded-lg flex items-center justify-center text-xs bg-vapp-accent-warning/20 text-vapp-accent-warning\"><i class=\"fa-solid fa-fw fa-code-branch\"></i></div>\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder3.OpenElement(196, "div");
                        __builder3.OpenElement(197, "div");
                        __builder3.AddAttribute(198, "class", "text-sm text-vapp-text-primary");
                        __builder3.AddContent(199, Localizer["AiScriptEditDialog.ConditionalBlock"]);
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(200, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder3.OpenElement(201, "div");
                        __builder3.AddAttribute(202, "class", "text-xs text-vapp-text-dim");
                        __builder3.AddContent(203, Localizer["AiScriptEditDialog.ConditionalBlockDescription"]);
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.AddComponentReferenceCapture(204, (__value) => {
                        _insertMenuRef = (Venus.Controls.MenuControl)__value;
                    }
                    );
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(205, "<div class=\"h-4 w-px bg-vapp-border-strong\"></div>");
                    __builder2.OpenElement(206, "span");
                    __builder2.AddAttribute(207, "class", "text-xs text-vapp-text-dim");
                    __builder2.AddContent(208, Localizer["AiScriptEditDialog.TypeToEdit"]);
                    __builder2.CloseElement();
                }
                else
                {
                    __builder2.OpenElement(209, "span");
                    __builder2.AddAttribute(210, "class", "text-xs text-vapp-text-dim");
                    __builder2.AddContent(211, Localizer["AiScriptEditDialog.CodeModeHint"]);
                    __builder2.CloseElement();
                }
                __builder2.OpenElement(212, "div");
                __builder2.AddAttribute(213, "class", "ml-auto flex items-center gap-2 text-xs text-vapp-text-dim");
                if (_editorMode == EditorMode.Code)
                {
                    __builder2.OpenComponent<Venus.Controls.HintDecorator>(214);
                    __builder2.AddComponentParameter(215, "Text", (string)Localizer["AiScriptEditDialog.WordWrap"]);
                    __builder2.AddAttribute(216, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.OpenElement(217, "button");
                        __builder3.AddAttribute(218, "type", "button");
                        __builder3.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCodeWordWrapAsync));
                        __builder3.AddAttribute(220, "class", GetWordWrapButtonClasses());
                        __builder3.AddMarkupContent(221, "<i class=\"fa-solid fa-line-height\"></i>");
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.OpenComponent<Venus.Controls.HintDecorator>(222);
                    __builder2.AddComponentParameter(223, "Text", (string)Localizer["AiScriptEditDialog.VimMode"]);
                    __builder2.AddAttribute(224, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.OpenElement(225, "button");
                        __builder3.AddAttribute(226, "type", "button");
                        __builder3.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCodeVimModeAsync));
                        __builder3.AddAttribute(228, "class", GetVimModeButtonClasses());
                        __builder3.AddMarkupContent(229, "<span class=\"text-[10px] font-semibold tracking-wide\">VIM</span>");
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.OpenComponent<Venus.Controls.HintDecorator>(230);
                    __builder2.AddComponentParameter(231, "Text", (string)Localizer["AiScriptEditDialog.CodeGuideTitle"]);
                    __builder2.AddAttribute(232, "ChildContent", (RenderFragment)((__builder3) => {
                        __builder3.OpenElement(233, "button");
                        __builder3.AddAttribute(234, "type", "button");
                        __builder3.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCodeGuidePanel));
                        __builder3.AddAttribute(236, "class", GetCodeGuideButtonClasses());
                        __builder3.AddMarkupContent(237, "<i class=\"fa-solid fa-book-open text-xs\"></i>");
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(238, "<div class=\"h-4 w-px bg-vapp-border-strong\"></div>");
                }
                __builder2.OpenElement(239, "span");
                __builder2.AddAttribute(240, "class", GetEditorModeLabelClasses(EditorMode.Visual));
                __builder2.AddContent(241, Localizer["AiScriptEditDialog.EditorModeVisual"]);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(242, "\n\t\t\t\t\t\t\t\t\t");
                __builder2.OpenElement(243, "button");
                __builder2.AddAttribute(244, "type", "button");
                __builder2.AddAttribute(245, "class", "group");
                __builder2.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEditorModeAsync));
                __builder2.OpenElement(247, "div");
                __builder2.AddAttribute(248, "class", (_editorMode == EditorMode.Code ? "bg-vapp-accent-primary" : "bg-vapp-elevated-3") + " w-8 h-5 rounded-full relative transition-colors cursor-pointer");
                __builder2.OpenElement(249, "div");
                __builder2.AddAttribute(250, "class", "absolute top-0.5 w-4 h-4 rounded-full bg-white shadow transition-transform " + (_editorMode == EditorMode.Code ? "translate-x-3.5" : "translate-x-0.5"));
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(251, "\n\t\t\t\t\t\t\t\t\t");
                __builder2.OpenElement(252, "span");
                __builder2.AddAttribute(253, "class", GetEditorModeLabelClasses(EditorMode.Code));
                __builder2.AddContent(254, Localizer["AiScriptEditDialog.EditorModeCode"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(255, "\n\n\t\t\t\t\t\t\t");
                __builder2.OpenElement(256, "div");
                __builder2.AddAttribute(257, "id", "script-editor-container");
                __builder2.AddAttribute(258, "class", (_editorMode == EditorMode.Code ? "line-num-gutter" : "") + " flex-1 min-h-0 overflow-auto flex flex-col");
                if (_editorMode == EditorMode.Visual)
                {
                    __builder2.OpenElement(259, "div");
                    __builder2.AddAttribute(260, "class", "py-4 pr-8 pl-1 min-h-[100px]");
                    foreach (var block in _blocks)
                    {
                        __builder2.AddContent(261, RenderBlock(block, _blocks.IndexOf(block) == 0, _blocks.IndexOf(block) == _blocks.Count - 1));
                    }
                    if (_draggedBlockId != null)
                    {
                        __builder2.OpenElement(262, "div");
                        __builder2.AddAttribute(263, "class", "relative h-8 " + (_dropAtEnd ? (_isDropValid ? "bg-vapp-accent-primary/10" : "bg-vapp-accent-danger/10 cursor-not-allowed") : ""));
                        __builder2.AddEventPreventDefaultAttribute(264, "ondragover", true);
                        __builder2.AddAttribute(265, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, OnDropAtEnd));
                        __builder2.AddAttribute(266, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, OnDragOverEnd));
                        if (_dropAtEnd)
                        {
                            __builder2.OpenElement(267, "div");
                            __builder2.AddAttribute(268, "class", "absolute top-0 left-0 right-0 h-0.5 " + (_isDropValid ? "bg-vapp-accent-primary" : "bg-vapp-accent-danger"));
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                else
                {
                    __builder2.OpenElement(269, "div");
                    __builder2.AddAttribute(270, "class", "flex flex-col min-h-0 flex-1 relative");
                    __builder2.OpenElement(271, "div");
                    __builder2.AddAttribute(272, "class", "flex-1 min-h-0 flex flex-col " + (_showCodeGuidePanel ? "script-code-guide-hidden" : ""));
                    __builder2.OpenElement(273, "div");
                    __builder2.AddAttribute(274, "class", "script-code-editor-shell min-h-[220px] flex-1");
                    __builder2.OpenElement(275, "div");
                    __builder2.AddAttribute(276, "id", CodeEditorLineNumbersId);
                    __builder2.AddAttribute(277, "class", "script-code-editor-lines min-h-[220px]");
                    __builder2.AddContent(278, "1");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(279, "\n\t\t\t\t\t\t\t\t\t\t\t\t");
                    __builder2.OpenElement(280, "div");
                    __builder2.AddAttribute(281, "class", "script-code-editor-pane");
                    __builder2.OpenElement(282, "div");
                    __builder2.AddAttribute(283, "id", CodeEditorElementId);
                    __builder2.AddAttribute(284, "contenteditable", "true");
                    __builder2.AddAttribute(285, "spellcheck", "false");
                    __builder2.AddAttribute(286, "data-placeholder", Localizer["AiScriptEditDialog.CodeModePlaceholder"]);
                    __builder2.AddAttribute(287, "class", "script-code-editor text-vapp-text-primary min-h-[220px] outline-none empty:before:content-[attr(data-placeholder)] empty:before:text-vapp-text-dim " + (_codeWordWrapEnabled ? "script-code-editor-wrap" : "script-code-editor-no-wrap"));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    if (_showCodeGuidePanel)
                    {
                        __builder2.OpenElement(288, "div");
                        __builder2.AddAttribute(289, "class", "script-code-guide-overlay");
                        __builder2.OpenElement(290, "div");
                        __builder2.AddAttribute(291, "class", "script-code-guide-overlay-header");
                        __builder2.OpenElement(292, "div");
                        __builder2.AddAttribute(293, "class", "text-sm font-semibold text-vapp-text-primary");
                        __builder2.AddContent(294, Localizer["AiScriptEditDialog.CodeGuideTitle"]);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(295, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(296, "button");
                        __builder2.AddAttribute(297, "type", "button");
                        __builder2.AddAttribute(298, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleCodeGuidePanel));
                        __builder2.AddAttribute(299, "class", "text-vapp-text-dim hover:text-vapp-text-primary transition-colors");
                        __builder2.AddMarkupContent(300, "<i class=\"fa-solid fa-xmark\"></i>");
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(301, "\n\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(302, "div");
                        __builder2.AddAttribute(303, "class", "script-code-guide-overlay-body text-sm text-vapp-text-primary/80");
                        __builder2.OpenElement(304, "div");
                        __builder2.AddAttribute(305, "class", "space-y-4");
                        __builder2.OpenElement(306, "div");
                        __builder2.AddContent(307, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideIntro"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(308, "\n\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(309, "div");
                        __builder2.AddAttribute(310, "class", "space-y-2");
                        __builder2.OpenElement(311, "div");
                        __builder2.AddAttribute(312, "class", "text-sm font-semibold text-vapp-text-primary");
                        __builder2.AddContent(313, Localizer["AiScriptEditDialog.CodeGuideSectionStructure"]);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(314, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(315, "ul");
                        __builder2.AddAttribute(316, "class", "list-disc list-inside space-y-1");
                        __builder2.OpenElement(317, "li");
                        __builder2.AddContent(318, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideStructure1"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(319, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(320, "li");
                        __builder2.AddContent(321, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideStructure2"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(322, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(323, "li");
                        __builder2.AddContent(324, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideStructure3"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(325, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(326, "li");
                        __builder2.AddContent(327, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideStructure4"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(328, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(329, "li");
                        __builder2.AddContent(330, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideStructure5"]));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(331, "\n\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(332, "div");
                        __builder2.AddAttribute(333, "class", "space-y-2");
                        __builder2.OpenElement(334, "div");
                        __builder2.AddAttribute(335, "class", "text-sm font-semibold text-vapp-text-primary");
                        __builder2.AddContent(336, Localizer["AiScriptEditDialog.CodeGuideSectionSettings"]);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(337, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(338, "ul");
                        __builder2.AddAttribute(339, "class", "list-disc list-inside space-y-1");
                        __builder2.OpenElement(340, "li");
                        __builder2.AddContent(341, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideSettings1"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(342, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(343, "li");
                        __builder2.AddContent(344, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideSettings2"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(345, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(346, "li");
                        __builder2.AddContent(347, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideSettings3"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(348, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(349, "li");
                        __builder2.AddContent(350, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideSettings4"]));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(351, "\n\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(352, "div");
                        __builder2.AddAttribute(353, "class", "space-y-2");
                        __builder2.OpenElement(354, "div");
                        __builder2.AddAttribute(355, "class", "text-sm font-semibold text-vapp-text-primary");
                        __builder2.AddContent(356, Localizer["AiScriptEditDialog.CodeGuideSectionParameters"]);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(357, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(358, "ul");
                        __builder2.AddAttribute(359, "class", "list-disc list-inside space-y-1");
                        __builder2.OpenElement(360, "li");
                        __builder2.AddContent(361, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideParameters1"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(362, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(363, "li");
                        __builder2.AddContent(364, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideParameters2"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(365, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(366, "li");
                        __builder2.AddContent(367, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideParameters3"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(368, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(369, "li");
                        __builder2.AddContent(370, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideParameters4"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(371, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(372, "li");
                        __builder2.AddContent(373, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideParameters5"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(374, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(375, "li");
                        __builder2.AddContent(376, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideParameters6"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(377, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(378, "li");
                        __builder2.AddContent(379, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideParameters7"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(380, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(381, "li");
                        __builder2.AddContent(382, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideParameters8"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(383, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(384, "li");
                        __builder2.AddContent(385, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideParameters9"]));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(386, "\n\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(387, "div");
                        __builder2.AddAttribute(388, "class", "space-y-2");
                        __builder2.OpenElement(389, "div");
                        __builder2.AddAttribute(390, "class", "text-sm font-semibold text-vapp-text-primary");
                        __builder2.AddContent(391, Localizer["AiScriptEditDialog.CodeGuideSectionText"]);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(392, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(393, "ul");
                        __builder2.AddAttribute(394, "class", "list-disc list-inside space-y-1");
                        __builder2.OpenElement(395, "li");
                        __builder2.AddContent(396, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideText1"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(397, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(398, "li");
                        __builder2.AddContent(399, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideText2"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(400, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(401, "li");
                        __builder2.AddContent(402, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideText3"]));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(403, "\n\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(404, "div");
                        __builder2.AddAttribute(405, "class", "space-y-2");
                        __builder2.OpenElement(406, "div");
                        __builder2.AddAttribute(407, "class", "text-sm font-semibold text-vapp-text-primary");
                        __builder2.AddContent(408, Localizer["AiScriptEditDialog.CodeGuideSectionConditions"]);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(409, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(410, "ul");
                        __builder2.AddAttribute(411, "class", "list-disc list-inside space-y-1");
                        __builder2.OpenElement(412, "li");
                        __builder2.AddContent(413, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideConditions1"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(414, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(415, "li");
                        __builder2.AddContent(416, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideConditions2"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(417, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(418, "li");
                        __builder2.AddContent(419, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideConditions3"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(420, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(421, "li");
                        __builder2.AddContent(422, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideConditions4"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(423, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(424, "li");
                        __builder2.AddContent(425, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideConditions5"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(426, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(427, "li");
                        __builder2.AddContent(428, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideConditions6"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(429, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(430, "li");
                        __builder2.AddContent(431, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideConditions7"]));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(432, "\n\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(433, "div");
                        __builder2.AddAttribute(434, "class", "space-y-2");
                        __builder2.OpenElement(435, "div");
                        __builder2.AddAttribute(436, "class", "text-sm font-semibold text-vapp-text-primary");
                        __builder2.AddContent(437, Localizer["AiScriptEditDialog.CodeGuideSectionLists"]);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(438, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(439, "ul");
                        __builder2.AddAttribute(440, "class", "list-disc list-inside space-y-1");
                        __builder2.OpenElement(441, "li");
                        __builder2.AddContent(442, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideLists1"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(443, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(444, "li");
                        __builder2.AddContent(445, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideLists2"]));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(446, "\n\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(447, "div");
                        __builder2.AddAttribute(448, "class", "space-y-2");
                        __builder2.OpenElement(449, "div");
                        __builder2.AddAttribute(450, "class", "text-sm font-semibold text-vapp-text-primary");
                        __builder2.AddContent(451, Localizer["AiScriptEditDialog.CodeGuideSectionComments"]);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(452, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(453, "ul");
                        __builder2.AddAttribute(454, "class", "list-disc list-inside space-y-1");
                        __builder2.OpenElement(455, "li");
                        __builder2.AddContent(456, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideComments1"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(457, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(458, "li");
                        __builder2.AddContent(459, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideComments2"]));
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(460, "\n\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(461, "div");
                        __builder2.AddAttribute(462, "class", "space-y-2");
                        __builder2.OpenElement(463, "div");
                        __builder2.AddAttribute(464, "class", "text-sm font-semibold text-vapp-text-primary");
                        __builder2.AddContent(465, Localizer["AiScriptEditDialog.CodeGuideSectionExample"]);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(466, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(467, "div");
                        __builder2.AddContent(468, new MarkupString(Localizer["AiScriptEditDialog.CodeGuideExampleIntro"]));
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(469, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(470, "div");
                        __builder2.AddAttribute(471, "id", CodeGuideExampleElementId);
                        __builder2.AddAttribute(472, "class", "script-code-editor script-code-example bg-vapp-elevated-2/60 border border-vapp-border rounded-lg p-3 text-xs text-vapp-text-primary whitespace-pre-wrap");
                        __builder2.AddContent(473, GetCodeGuideExampleText());
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                if (_editorMode == EditorMode.Visual)
                {
                    __builder2.OpenElement(474, "div");
                    __builder2.AddAttribute(475, "class", "px-3 py-2 bg-vapp-elevated-2/30 border-t border-vapp-border");
                    __builder2.OpenElement(476, "div");
                    __builder2.AddAttribute(477, "class", "flex items-center gap-2 flex-wrap");
                    __builder2.OpenElement(478, "span");
                    __builder2.AddAttribute(479, "class", "text-xs text-vapp-text-dim mr-1");
                    __builder2.AddContent(480, Localizer["AiScriptEditDialog.QuickAdd"]);
                    __builder2.AddContent(481, ":");
                    __builder2.CloseElement();
                    foreach (var v in GetQuickAddVariables())
                    {
                        __builder2.OpenElement(482, "button");
                        __builder2.AddAttribute(483, "type", "button");
                        __builder2.AddAttribute(484, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InsertVariableFromMenu(v)));
                        __builder2.AddAttribute(485, "class", "px-2 py-1 rounded-md text-xs font-medium transition-all hover:scale-105 " + (v.IsBuiltIn ? "bg-vapp-accent-primary/10 text-vapp-accent-primary hover:bg-vapp-accent-primary/20" : "bg-vapp-accent-secondary/10 text-vapp-accent-secondary hover:bg-vapp-accent-secondary/20"));
                        __builder2.AddMarkupContent(486, "\n\t\t\t\t\t\t\t\t\t\t\t\t{");
                        __builder2.AddContent(487, v.Id);
                        __builder2.AddMarkupContent(488, "}\n\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.CloseElement();
                    }
                    if (HasConditionableParams())
                    {
                        __builder2.OpenElement(489, "button");
                        __builder2.AddAttribute(490, "type", "button");
                        __builder2.AddAttribute(491, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCondition));
                        __builder2.AddAttribute(492, "class", "px-2 py-1 bg-vapp-accent-warning/10 text-vapp-accent-warning hover:bg-vapp-accent-warning/20 rounded-md text-xs font-medium transition-all hover:scale-105 flex items-center gap-1");
                        __builder2.AddMarkupContent(493, "<i class=\"fa-solid fa-plus text-xs\"></i>\n\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.AddContent(494, Localizer["AiScriptEditDialog.Condition"]);
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                else if (_codeVimEnabled)
                {
                    __builder2.OpenElement(495, "div");
                    __builder2.AddAttribute(496, "class", "script-code-editor-status");
                    __builder2.AddMarkupContent(497, "<div class=\"script-code-editor-status-gutter\"></div>\n\t\t\t\t\t\t\t\t\t");
                    __builder2.OpenElement(498, "div");
                    __builder2.AddAttribute(499, "class", "script-code-editor-status-text " + GetVimStatusTextClasses());
                    __builder2.OpenElement(500, "span");
                    __builder2.AddContent(501, GetVimModeStatusLabel());
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                if (_editorMode == EditorMode.Code && _codeErrors.Count > 0)
                {
                    __builder2.OpenElement(502, "div");
                    __builder2.AddAttribute(503, "class", "bg-vapp-accent-danger/10 border border-vapp-accent-danger/40 rounded-xl px-3 py-2 text-xs text-vapp-text-primary/80 flex flex-col min-h-0 flex-[1] max-h-[15%] overflow-hidden select-text");
                    __builder2.OpenElement(504, "div");
                    __builder2.AddAttribute(505, "class", "font-semibold text-vapp-accent-danger flex-none");
                    __builder2.AddContent(506, Localizer["AiScriptEditDialog.CodeModeErrors"]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(507, "\n\t\t\t\t\t\t\t\t\t\t");
                    __builder2.OpenElement(508, "div");
                    __builder2.AddAttribute(509, "class", "space-y-2 overflow-auto");
                    foreach (var error in _codeErrors.OrderBy(e => e.Line).ThenBy(e => e.Column))
                    {
                        __builder2.OpenElement(510, "div");
                        __builder2.AddAttribute(511, "class", "flex items-start gap-2");
                        __builder2.OpenElement(512, "span");
                        __builder2.AddAttribute(513, "class", "font-mono text-vapp-text-dim");
                        __builder2.AddContent(514, $"L{error.Line}:{error.Column}");
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(515, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(516, "span");
                        __builder2.AddContent(517, error.Message);
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                if (_parameters.Any(IsConditionableParam))
                {
                    __builder2.OpenElement(518, "div");
                    __builder2.AddAttribute(519, "class", "script-live-preview bg-vapp-elevated-1/50 border border-vapp-border rounded-2xl overflow-hidden flex flex-col min-h-0 flex-[0_1_auto]");
                    __builder2.OpenElement(520, "div");
                    __builder2.AddAttribute(521, "class", "px-3 py-2 border-b border-vapp-border flex items-center justify-between flex-none");
                    __builder2.OpenElement(522, "h3");
                    __builder2.AddAttribute(523, "class", "text-sm font-medium text-vapp-text-muted flex items-center gap-2");
                    __builder2.AddMarkupContent(524, "<i class=\"fa-solid fa-eye text-vapp-text-dim text-xs\"></i>\n\t\t\t\t\t\t\t\t\t\t\t");
                    __builder2.AddContent(525, Localizer["AiScriptEditDialog.LivePreview"]);
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(526, "\n\t\t\t\t\t\t\t\t\t\t");
                    __builder2.OpenElement(527, "span");
                    __builder2.AddAttribute(528, "class", "text-xs text-vapp-text-dim");
                    __builder2.AddContent(529, Localizer["AiScriptEditDialog.LivePreviewDescription"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(530, "\n\n\t\t\t\t\t\t\t\t\t");
                    __builder2.OpenElement(531, "div");
                    __builder2.AddAttribute(532, "class", "flex-1 min-h-0 overflow-auto");
                    __builder2.OpenElement(533, "div");
                    __builder2.AddAttribute(534, "class", "px-3 py-2 bg-vapp-elevated-2/30 border-b border-vapp-border flex gap-3 flex-wrap");
                    foreach (var param in _parameters.Where(IsConditionableParam))
                    {
                        __builder2.OpenElement(535, "div");
                        __builder2.AddAttribute(536, "class", "flex items-center gap-2");
                        __builder2.OpenElement(537, "label");
                        __builder2.AddAttribute(538, "class", "text-xs text-vapp-text-dim");
                        __builder2.AddContent(539, param.Id);
                        __builder2.AddContent(540, ":");
                        __builder2.CloseElement();
                        if (param.Type == ScriptParameterType.Text)
                        {
                            __builder2.OpenElement(541, "input");
                            __builder2.AddAttribute(542, "type", "text");
                            __builder2.AddAttribute(543, "value", _previewValues.GetValueOrDefault(param.Id, ""));
                            __builder2.AddAttribute(544, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdatePreviewValue(param.Id, GetStringValue(e.Value))));
                            __builder2.AddAttribute(545, "placeholder", string.IsNullOrWhiteSpace(param.Placeholder) ? Localizer["AiScriptEditDialog.ConditionValuePlaceholder"] : param.Placeholder);
                            __builder2.AddAttribute(546, "class", "px-2 py-1 text-sm bg-vapp-elevated-2 border border-vapp-border-strong/75 rounded-lg focus:outline-none focus:border-vapp-accent-primary min-w-[120px]");
                            __builder2.CloseElement();
                        }
                        else
                        {
                            __builder2.OpenComponent<Venus.Controls.SelectDropDownControl>(547);
                            __builder2.AddComponentParameter(548, "Label", _previewValues.GetValueOrDefault(param.Id, param.Options.FirstOrDefault() ?? ""));
                            __builder2.AddComponentParameter(549, "ButtonBorderClasses", "border-vapp-border-strong/75");
                            __builder2.AddComponentParameter(550, "Options", GetPreviewParameterOptions(param));
                            __builder2.AddComponentParameter(551, "OnValueSelectedAsync", new Func<object, Task>(async val => UpdatePreviewValue(param.Id, val.ToString())));
                            __builder2.CloseComponent();
                        }
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(552, "\n\n\t\t\t\t\t\t\t\t\t\t");
                    __builder2.OpenElement(553, "div");
                    __builder2.AddAttribute(554, "class", "p-2");
                    __builder2.OpenElement(555, "div");
                    __builder2.AddAttribute(556, "class", "p-2 bg-vapp-surface-3/80 rounded-lg border border-vapp-border text-sm leading-relaxed font-mono select-text");
                    __builder2.AddContent(557, (MarkupString)RenderPreviewHtml());
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                if (_editorMode == EditorMode.Visual)
                {
                    __builder2.OpenElement(558, "div");
                    __builder2.AddAttribute(559, "class", "flex items-center justify-center gap-6 text-xs text-vapp-text-dim flex-none");
                    __builder2.OpenElement(560, "div");
                    __builder2.AddAttribute(561, "class", "flex items-center gap-2");
                    __builder2.AddMarkupContent(562, "<div class=\"w-3 h-3 rounded-full bg-vapp-accent-primary/30 border border-vapp-accent-primary/50\"></div>\n\t\t\t\t\t\t\t\t\t\t");
                    __builder2.OpenElement(563, "span");
                    __builder2.AddContent(564, Localizer["AiScriptEditDialog.LegendBuiltIn"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(565, "\n\t\t\t\t\t\t\t\t\t");
                    __builder2.OpenElement(566, "div");
                    __builder2.AddAttribute(567, "class", "flex items-center gap-2");
                    __builder2.AddMarkupContent(568, "<div class=\"w-3 h-3 rounded-full bg-vapp-accent-secondary/30 border border-vapp-accent-secondary/50\"></div>\n\t\t\t\t\t\t\t\t\t\t");
                    __builder2.OpenElement(569, "span");
                    __builder2.AddContent(570, Localizer["AiScriptEditDialog.LegendParameter"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(571, "\n\t\t\t\t\t\t\t\t\t");
                    __builder2.OpenElement(572, "div");
                    __builder2.AddAttribute(573, "class", "flex items-center gap-2");
                    __builder2.AddMarkupContent(574, "<div class=\"w-3 h-3 rounded-full bg-vapp-accent-warning/30 border border-vapp-accent-warning/50\"></div>\n\t\t\t\t\t\t\t\t\t\t");
                    __builder2.OpenElement(575, "span");
                    __builder2.AddContent(576, Localizer["AiScriptEditDialog.LegendConditional"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }
            if (_activeTab == Tab.Parameters)
            {
                __builder2.OpenElement(577, "div");
                __builder2.AddAttribute(578, "class", "flex flex-col gap-3 min-h-0 flex-1 overflow-auto");
                for (int i = 0; i < _parameters.Count; i++)
                {
                    var index = i;
                    var param = _parameters[i];
                    __builder2.OpenElement(579, "div");
                    __builder2.AddAttribute(580, "class", "p-3 bg-vapp-elevated-1/50 rounded-xl border border-vapp-border/50 hover:border-vapp-border transition-colors group");
                    if (_editingParameterIndex == index)
                    {
                        __builder2.OpenElement(581, "div");
                        __builder2.AddAttribute(582, "class", "space-y-3");
                        __builder2.OpenElement(583, "div");
                        __builder2.AddAttribute(584, "class", "grid grid-cols-2 gap-3");
                        __builder2.OpenElement(585, "div");
                        __builder2.OpenElement(586, "label");
                        __builder2.AddAttribute(587, "class", "block text-xs text-vapp-text-dim mb-1");
                        __builder2.AddContent(588, Localizer["AiScriptEditDialog.ParameterId"]);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(589, "\n\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(590, "input");
                        __builder2.AddAttribute(591, "type", "text");
                        __builder2.AddAttribute(592, "value", param.Id);
                        __builder2.AddAttribute(593, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateParameterId(index, GetStringValue(e.Value))));
                        __builder2.AddAttribute(594, "placeholder", Localizer["AiScriptEditDialog.ExampleParameterId"]);
                        __builder2.AddAttribute(595, "spellcheck", "false");
                        __builder2.AddAttribute(596, "class", "w-full px-3 py-2 bg-vapp-elevated-3 border border-vapp-border rounded-lg text-sm text-vapp-text-primary font-mono");
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(597, "\n\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(598, "div");
                        __builder2.OpenElement(599, "label");
                        __builder2.AddAttribute(600, "class", "block text-xs text-vapp-text-dim mb-1");
                        __builder2.AddContent(601, Localizer["AiScriptEditDialog.ParameterLabel"]);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(602, "\n\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(603, "input");
                        __builder2.AddAttribute(604, "type", "text");
                        __builder2.AddAttribute(605, "value", param.Label);
                        __builder2.AddAttribute(606, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateParameterLabel(index, GetStringValue(e.Value))));
                        __builder2.AddAttribute(607, "placeholder", Localizer["AiScriptEditDialog.ExampleParameterLabel"]);
                        __builder2.AddAttribute(608, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
                        __builder2.AddAttribute(609, "class", "w-full px-3 py-2 bg-vapp-elevated-3 border border-vapp-border rounded-lg text-sm text-vapp-text-primary");
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(610, "\n\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(611, "div");
                        __builder2.OpenElement(612, "label");
                        __builder2.AddAttribute(613, "class", "block text-xs text-vapp-text-dim mb-1");
                        __builder2.AddContent(614, Localizer["AiScriptEditDialog.ParameterType"]);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(615, "\n\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenComponent<Venus.Controls.SelectDropDownControl>(616);
                        __builder2.AddComponentParameter(617, "Label", GetParameterTypeDisplay(param.Type));
                        __builder2.AddComponentParameter(618, "ButtonBgClasses", "bg-vapp-elevated-3");
                        __builder2.AddComponentParameter(619, "FullWidthButton", true);
                        __builder2.AddComponentParameter(620, "MatchButtonWidth", true);
                        __builder2.AddComponentParameter(621, "Options", GetParameterTypeOptions(param.Type));
                        __builder2.AddComponentParameter(622, "OnValueSelectedAsync", new Func<object, Task>(async val => UpdateParameterType(index, val.ToString())));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                        if (param.Type == ScriptParameterType.Text)
                        {
                            __builder2.OpenElement(623, "div");
                            __builder2.AddAttribute(624, "class", "grid grid-cols-2 gap-3");
                            __builder2.OpenElement(625, "div");
                            __builder2.OpenElement(626, "label");
                            __builder2.AddAttribute(627, "class", "block text-xs text-vapp-text-dim mb-1");
                            __builder2.AddContent(628, Localizer["AiScriptEditDialog.ParameterDefaultValue"]);
                            __builder2.CloseElement();
                            __builder2.AddMarkupContent(629, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t");
                            __builder2.OpenElement(630, "input");
                            __builder2.AddAttribute(631, "type", "text");
                            __builder2.AddAttribute(632, "value", param.DefaultValue);
                            __builder2.AddAttribute(633, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateParameterDefaultValue(index, GetStringValue(e.Value))));
                            __builder2.AddAttribute(634, "placeholder", Localizer["AiScriptEditDialog.ExampleParameterDefault"]);
                            __builder2.AddAttribute(635, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
                            __builder2.AddAttribute(636, "class", "w-full px-3 py-2 bg-vapp-elevated-3 border border-vapp-border rounded-lg text-sm text-vapp-text-primary");
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                            __builder2.AddMarkupContent(637, "\n\t\t\t\t\t\t\t\t\t\t\t\t");
                            __builder2.OpenElement(638, "div");
                            __builder2.OpenElement(639, "label");
                            __builder2.AddAttribute(640, "class", "block text-xs text-vapp-text-dim mb-1");
                            __builder2.AddContent(641, Localizer["AiScriptEditDialog.ParameterPlaceholder"]);
                            __builder2.CloseElement();
                            __builder2.AddMarkupContent(642, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t");
                            __builder2.OpenElement(643, "input");
                            __builder2.AddAttribute(644, "type", "text");
                            __builder2.AddAttribute(645, "value", param.Placeholder);
                            __builder2.AddAttribute(646, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateParameterPlaceholder(index, GetStringValue(e.Value))));
                            __builder2.AddAttribute(647, "placeholder", Localizer["AiScriptEditDialog.ExampleParameterPlaceholder"]);
                            __builder2.AddAttribute(648, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
                            __builder2.AddAttribute(649, "class", "w-full px-3 py-2 bg-vapp-elevated-3 border border-vapp-border rounded-lg text-sm text-vapp-text-primary");
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                        }
                        if (param.Type == ScriptParameterType.Choice)
                        {
                            __builder2.OpenElement(650, "div");
                            __builder2.OpenElement(651, "label");
                            __builder2.AddAttribute(652, "class", "block text-xs text-vapp-text-dim mb-1");
                            __builder2.AddContent(653, Localizer["AiScriptEditDialog.ParameterOptions"]);
                            __builder2.CloseElement();
                            __builder2.AddMarkupContent(654, "\n\t\t\t\t\t\t\t\t\t\t\t\t");
                            __builder2.OpenElement(655, "input");
                            __builder2.AddAttribute(656, "type", "text");
                            __builder2.AddAttribute(657, "value", string.Join(", ", param.Options));
                            __builder2.AddAttribute(658, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateParameterOptions(index, GetStringValue(e.Value))));
                            __builder2.AddAttribute(659, "placeholder", Localizer["AiScriptEditDialog.ExampleParameterOptions"]);
                            __builder2.AddAttribute(660, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
                            __builder2.AddAttribute(661, "class", "w-full px-3 py-2 bg-vapp-elevated-3 border border-vapp-border rounded-lg text-sm text-vapp-text-primary");
                            __builder2.CloseElement();
                            __builder2.AddMarkupContent(662, "\n\t\t\t\t\t\t\t\t\t\t\t\t");
                            __builder2.OpenElement(663, "div");
                            __builder2.AddAttribute(664, "class", "text-xs text-vapp-text-dim mt-1");
                            __builder2.AddContent(665, Localizer["AiScriptEditDialog.ParameterOptionsHint"]);
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                        }
                        __builder2.OpenElement(666, "div");
                        __builder2.AddAttribute(667, "class", "flex justify-end gap-2 pt-2");
                        __builder2.OpenElement(668, "button");
                        __builder2.AddAttribute(669, "type", "button");
                        __builder2.AddAttribute(670, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelParameterEdit));
                        __builder2.AddAttribute(671, "class", "px-3 py-1.5 text-sm text-vapp-text-muted hover:text-vapp-text-primary transition-colors");
                        __builder2.AddContent(672, Localizer["Button.Cancel"]);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(673, "\n\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(674, "button");
                        __builder2.AddAttribute(675, "type", "button");
                        __builder2.AddAttribute(676, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveParameterEdit));
                        __builder2.AddAttribute(677, "class", "px-3 py-1.5 bg-vapp-accent-primary hover:bg-vapp-accent-primary-hover text-vapp-text-on-accent text-sm rounded-lg transition-colors");
                        __builder2.AddContent(678, Localizer["Button.Save"]);
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    else
                    {
                        __builder2.OpenElement(679, "div");
                        __builder2.AddAttribute(680, "class", "flex items-center justify-between");
                        __builder2.OpenElement(681, "div");
                        __builder2.AddAttribute(682, "class", "flex items-center gap-3");
                        __builder2.AddMarkupContent(683, "<div class=\"w-8 h-8 rounded-lg bg-vapp-elevated-3 flex items-center justify-center\"><span class=\"text-vapp-accent-primary text-xs font-mono\">{}</span></div>\n\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(684, "div");
                        __builder2.OpenElement(685, "div");
                        __builder2.AddAttribute(686, "class", "font-medium text-vapp-text-primary text-sm");
                        __builder2.AddContent(687, string.IsNullOrEmpty(param.Label) ? param.Id : param.Label);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(688, "\n\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(689, "div");
                        __builder2.AddAttribute(690, "class", "text-xs text-vapp-text-dim");
                        __builder2.OpenElement(691, "span");
                        __builder2.AddAttribute(692, "class", "font-mono text-vapp-text-muted");
                        __builder2.AddContent(693, param.Id);
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(694, "\n\t\t\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.AddMarkupContent(695, "<span class=\"mx-1.5\">·</span>");
                        if (param.Type == ScriptParameterType.Choice)
                        {
                            __builder2.OpenElement(696, "span");
                            __builder2.AddContent(697, param.Options.Count);
                            __builder2.AddContent(698, " ");
                            __builder2.AddContent(699, Localizer["AiScriptEditDialog.OptionsCount"]);
                            __builder2.CloseElement();
                        }
                        else
                        {
                            __builder2.OpenElement(700, "span");
                            __builder2.AddContent(701, Localizer["AiScriptEditDialog.ParameterTypeText"]);
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(702, "\n\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(703, "div");
                        __builder2.AddAttribute(704, "class", "flex items-center gap-1 opacity-0 group-hover:opacity-100 transition-opacity");
                        __builder2.OpenElement(705, "button");
                        __builder2.AddAttribute(706, "type", "button");
                        __builder2.AddAttribute(707, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEditingParameter(index)));
                        __builder2.AddAttribute(708, "class", "p-2 hover:bg-vapp-elevated-3 rounded-lg text-vapp-text-dim hover:text-vapp-text-primary transition-colors");
                        __builder2.AddMarkupContent(709, "<i class=\"fa-solid fa-pen text-sm\"></i>");
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(710, "\n\t\t\t\t\t\t\t\t\t\t\t");
                        __builder2.OpenElement(711, "button");
                        __builder2.AddAttribute(712, "type", "button");
                        __builder2.AddAttribute(713, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveParameter(index)));
                        __builder2.AddAttribute(714, "class", "p-2 hover:bg-vapp-accent-danger/10 rounded-lg text-vapp-text-dim hover:text-vapp-accent-danger transition-colors");
                        __builder2.AddMarkupContent(715, "<i class=\"fa-solid fa-trash-can text-sm\"></i>");
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                __builder2.OpenElement(716, "button");
                __builder2.AddAttribute(717, "type", "button");
                __builder2.AddAttribute(718, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddParameter));
                __builder2.AddAttribute(719, "class", "w-full py-2 border-2 border-dashed border-vapp-border hover:border-vapp-text-dim rounded-xl text-vapp-text-dim hover:text-vapp-text-muted text-sm font-medium transition-colors");
                __builder2.AddMarkupContent(720, "\n\t\t\t\t\t\t\t+ ");
                __builder2.AddContent(721, Localizer["AiScriptEditDialog.AddParameter"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
