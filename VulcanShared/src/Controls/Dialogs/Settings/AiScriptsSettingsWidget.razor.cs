/*
 * Blazor settings widget that lists AI scripts grouped by category and lets the user create, edit,
 * duplicate, delete and drag scripts between categories, create, rename and delete categories, and
 * reset everything to the defaults. It keeps a local AiScriptsConfig plus cached script and
 * category lists, which are loaded from ClientInfo at start and reloaded whenever ClientInfo
 * raises its change event. Each changing action edits _config, sends the whole config back to
 * ClientInfo, re-reads the lists, awaits the optional page-refresh callback and re-renders.
 * Dialogs are captured by reference during rendering and opened by the Show methods, and their
 * submit handlers make the actual changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using WelreLio.Client;
using WelreLio.Cloud.UserManagement.Vulcan;
using WelreLio.Sys;
using Venus;
using Venus.Controls.Dialogs;
using VulcanShared.Model;
using VulcanShared.Services;
using VulcanShared.Control;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// Implements IDisposable so that the ClientInfo event subscription and the JavaScript drag-scroll
/// setup made at start are both undone when the component is removed.
/// </summary>
public class AiScriptsSettingsWidget: VenusComponentBase, IDisposable
{
    #region Methods

    #region Lifecycle Methods

    /// <summary>
    /// Loads the config asynchronously, caches its Scripts and Categories lists, and only then
    /// subscribes to ClientInfo's change event. Dispose removes this same handler, so the two must
    /// stay paired. Otherwise a disposed widget would keep receiving updates and stay reachable
    /// from ClientInfo through the delegate.
    /// </summary>
    protected override async Task InitializeAsync()
    {
        _config = await ClientInfo.GetAiScriptsConfigAsync();
        _scripts = _config.Scripts;
        _categories = _config.Categories;

        ClientInfo.AiScriptsConfigChanged += OnAiScriptsConfigChanged;
    }

    /// <summary>
    /// The JavaScript helper gets the id of the scroll container div built in BuildRenderTree, and
    /// that div exists in the DOM only after the first render. Running the helper once per
    /// component lifetime matches the single cleanup call in Dispose. The id string must be changed
    /// in all three places together.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
            await VulcanJS.VulcanUtilsInvokeVoidAsync("setupDragScroll", "ai-scripts-list-container");
    }

    /// <summary>
    /// May be raised outside the renderer's context, so it reads the already-loaded config
    /// synchronously instead of awaiting a fetch. It hands StateHasChanged to InvokeAsync, which
    /// runs it on the component's dispatcher, and the returned task is discarded. The collapsed
    /// groups and the selected script are left as they are.
    /// </summary>
    private void OnAiScriptsConfigChanged(object sender, EventArgs e)
    {
        _config = ClientInfo.GetLoadedAiScriptsConfig();
        _scripts = _config.Scripts;
        _categories = _config.Categories;
        _ = InvokeAsync(StateHasChanged);
    }

    #endregion

    #region Helper Methods

    private string GetIconClasses(string icon) => Venus.Model.FontAwesomeHelper.GetFAIconClasses(icon);

    /// <summary>
    /// Passes a maxLength of 80 to the helper. The result fills the muted second line under each
    /// script's name in the list.
    /// </summary>
    private string GetInstructionsPreview(AiScript script) => AiScriptHelper.GetFirstTextPreview(script.InstructionBlocks, maxLength: 80);

    /// <summary>
    /// Builds a fresh list sorted by name on every call. BuildRenderTree calls it once per category
    /// on each render, and its Count is the number shown in the header even while the category is
    /// collapsed. A script whose CategoryId matches no existing category appears neither here nor
    /// in the uncategorized list.
    /// </summary>
    private List<AiScript> GetScriptsForCategory(Guid categoryId) => _scripts
        .Where(s => s.CategoryId == categoryId)
        .OrderBy(s => s.Name)
        .ToList();

    /// <summary>
    /// Only scripts whose CategoryId is null count as uncategorized. They are sorted by name with
    /// the default comparer, the same way as the rows of each category.
    /// </summary>
    private List<AiScript> GetUncategorizedScripts() => _scripts
        .Where(s => s.CategoryId == null)
        .OrderBy(s => s.Name)
        .ToList();

    /// <summary>
    /// Flips the id's membership in _collapsedCategories, which BuildRenderTree reads to choose the
    /// chevron and to decide whether to list the rows. The uncategorized header passes Guid.Empty
    /// here as its key.
    /// </summary>
    private void ToggleCategory(Guid categoryId)
    {
        if (_collapsedCategories.Contains(categoryId))
            _collapsedCategories.Remove(categoryId);
        else
            _collapsedCategories.Add(categoryId);

        StateHasChanged();
    }

    /// <summary>
    /// A group is expanded exactly when its key is absent from the set, so clearing the set expands
    /// every group, uncategorized included.
    /// </summary>
    private void ExpandAllCategories()
    {
        _collapsedCategories.Clear();
        StateHasChanged();
    }

    /// <summary>
    /// Clears the set first so ids of categories that have since disappeared do not linger. It then
    /// adds every current category id plus the Guid.Empty key of the uncategorized header, which
    /// collapses all groups. A category created later starts expanded because its id is not in the
    /// set.
    /// </summary>
    private void CollapseAllCategories()
    {
        _collapsedCategories.Clear();
        foreach (var category in _categories)
            _collapsedCategories.Add(category.Id);
        _collapsedCategories.Add(Guid.Empty);
        StateHasChanged();
    }

    /// <summary>
    /// The selection only changes row highlighting in BuildRenderTree. Rows are compared by Id, so
    /// a reloaded script object with the same Id stays highlighted.
    /// </summary>
    private void SelectScript(AiScript script)
    {
        _selectedScript = script;
        StateHasChanged();
    }

    #endregion

    #region Drag & Drop Methods

    /// <summary>
    /// Remembers the script being dragged. Every dragover and drop handler checks this field first,
    /// so drags that did not start on a script row, such as files dragged in from outside the page,
    /// leave the state alone.
    /// </summary>
    private void OnDragStart(AiScript script)
    {
        _draggedScript = script;
    }

    /// <summary>
    /// Runs on the dragged row when the drag ends, whether or not it ended on a valid target. This
    /// way an abandoned drag still clears the highlight, and it resets the same three fields as
    /// ClearDragState.
    /// </summary>
    private void OnDragEnd()
    {
        _draggedScript = null;
        _dragOverCategoryId = null;
        _isDraggingOverUncategorized = false;
    }

    /// <summary>
    /// Called by category headers with their id and by the uncategorized header with null. Both
    /// fields are needed because a null _dragOverCategoryId on its own cannot tell "over the
    /// uncategorized header" from "over nothing". The flag carries that case for the highlight in
    /// BuildRenderTree.
    /// </summary>
    private void HandleDragOver(Guid? categoryId)
    {
        if (_draggedScript != null)
        {
            _dragOverCategoryId = categoryId;
            _isDraggingOverUncategorized = categoryId == null;
        }
    }

    /// <summary>
    /// Hovering another script row highlights the group that row belongs to, so dropping on a row
    /// and dropping on its header aim at the same category. Hovering the dragged row itself leaves
    /// the previous highlight unchanged.
    /// </summary>
    private void HandleDragOverScript(AiScript targetScript)
    {
        if (_draggedScript != null && _draggedScript.Id != targetScript.Id)
        {
            _dragOverCategoryId = targetScript.CategoryId;
            _isDraggingOverUncategorized = targetScript.CategoryId == null;
        }
    }

    private void OnDragLeave()
    {
    }

    /// <summary>
    /// When no drag is active, or the script already belongs to this category, it only clears the
    /// drag state. A drop back onto the script's own header therefore neither updates
    /// ModifiedDateTime nor sends an update. Otherwise it changes the script in place, gives it to
    /// the config, sends the whole config to ClientInfo and re-reads _scripts before the refresh
    /// callback runs and the list re-renders.
    /// </summary>
    private async Task OnDropOnCategory(ScriptCategory category)
    {
        if (_draggedScript != null && _draggedScript.CategoryId != category.Id)
        {
            _draggedScript.CategoryId = category.Id;
            _draggedScript.ModifiedDateTime = DateTime.UtcNow;
            _config.SetScript(_draggedScript);
            // This is awaited before the refresh callback, so the callback only runs once
            // ClientInfo has been handed the new config.
            await ClientInfo.UpdateAiScriptsConfigAsync(_config);
            _scripts = _config.Scripts;

            if (RefreshPageCallback != null)
                await RefreshPageCallback();

            StateHasChanged();
        }

        // Runs whether or not the drop changed anything, so the highlight disappears after every
        // drop.
        ClearDragState();
    }

    /// <summary>
    /// Follows the same flow as OnDropOnCategory, with null as the target category. A script that
    /// is already uncategorized is left untouched.
    /// </summary>
    private async Task OnDropOnUncategorized()
    {
        if (_draggedScript != null && _draggedScript.CategoryId != null)
        {
            _draggedScript.CategoryId = null;
            _draggedScript.ModifiedDateTime = DateTime.UtcNow;
            _config.SetScript(_draggedScript);
            await ClientInfo.UpdateAiScriptsConfigAsync(_config);
            _scripts = _config.Scripts;

            if (RefreshPageCallback != null)
                await RefreshPageCallback();

            StateHasChanged();
        }

        ClearDragState();
    }

    /// <summary>
    /// Dropping onto another script moves the dragged script into that script's category, null
    /// included, so this handles both categorized and uncategorized targets. Dropping onto itself,
    /// or onto a script in the same category, changes nothing. Order within a group is unaffected
    /// because rows are always sorted by name when rendered.
    /// </summary>
    private async Task OnDropOnScript(AiScript targetScript)
    {
        if (_draggedScript != null && _draggedScript.Id != targetScript.Id)
        {
            // Move to the same category as the target script
            if (_draggedScript.CategoryId != targetScript.CategoryId)
            {
                _draggedScript.CategoryId = targetScript.CategoryId;
                _draggedScript.ModifiedDateTime = DateTime.UtcNow;
                _config.SetScript(_draggedScript);
                await ClientInfo.UpdateAiScriptsConfigAsync(_config);
                _scripts = _config.Scripts;

                if (RefreshPageCallback != null)
                    await RefreshPageCallback();

                StateHasChanged();
            }
        }

        ClearDragState();
    }

    /// <summary>
    /// The shared final step of all three drop handlers, run after any update has completed.
    /// </summary>
    private void ClearDragState()
    {
        _draggedScript = null;
        _dragOverCategoryId = null;
        _isDraggingOverUncategorized = false;
    }

    #endregion

    #region Script Methods

    /// <summary>
    /// Nothing here touches _config, so the new script is added only if the dialog's OnSave leads
    /// to OnScriptSaved. It starts with an empty name, a fresh Id, the default icon key and both
    /// timestamps set to now.
    /// </summary>
    private void ShowCreateScriptDialog()
    {
        var newScript = new AiScript
        {
            Id = Guid.NewGuid(),
            Name = "",
            Icon = "wand-magic-sparkles",
            CreatedDateTime = DateTime.UtcNow,
            ModifiedDateTime = DateTime.UtcNow
        };

        // _editDialog is assigned by the reference capture in BuildRenderTree, so this must not
        // run before the first render.
        _editDialog.Show(newScript, isNew: true);
    }

    private void ShowEditScriptDialog(AiScript script)
    {
        // Passes the script object taken from _scripts itself, not a copy.
        _editDialog.Show(script, isNew: false);
    }

    /// <summary>
    /// Clones the script through PrebuiltScriptReconciler, then gives the copy a new Id, clears
    /// PrebuiltId and resets both timestamps, so the copy stands apart from its source. Its name is
    /// made unique against the current list. The copy is added straight to _config.Scripts rather
    /// than through SetScript, which relies on the fresh Id not already being present.
    /// </summary>
    private async Task DuplicateScript(AiScript script)
    {
        var copy = PrebuiltScriptReconciler.CloneScript(script);
        copy.Id = Guid.NewGuid();
        copy.PrebuiltId = null;
        copy.CreatedDateTime = DateTime.UtcNow;
        copy.ModifiedDateTime = DateTime.UtcNow;
        copy.Name = GenerateUniqueCopyName(script.Name);

        _config.Scripts.Add(copy);
        await ClientInfo.UpdateAiScriptsConfigAsync(_config);
        _scripts = _config.Scripts;

        if (RefreshPageCallback != null)
            await RefreshPageCallback();

        StateHasChanged();
    }

    /// <summary>
    /// Checks candidates case-insensitively against every current script name, across all
    /// categories. Example: duplicating "Summarize (Copy 2)" strips it to "Summarize". If
    /// "Summarize (Copy 1)" and "summarize (copy 2)" already exist, numbers 1 and 2 are taken, so
    /// "Summarize (Copy 3)" is returned. A null _scripts falls back to an empty set, so the first
    /// candidate wins.
    /// </summary>
    private string GenerateUniqueCopyName(string originalName)
    {
        var existingNames = _scripts?.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var baseName = StripCopySuffix(originalName);

        // Tries the numbers 1 to 999 in order, so gaps left by deleted copies are filled before
        // higher numbers are used.
        for (var i = 1; i < 1000; i++)
        {
            var candidate = $"{baseName} (Copy {i})";
            if (!existingNames.Contains(candidate))
                return candidate;
        }

        // Reached only when all 999 numbered names are taken. The "N" format prints the GUID
        // without hyphens, and its first six hex characters become the suffix, which is not
        // checked against existing names.
        return $"{baseName} (Copy {Guid.NewGuid().ToString("N")[..6]})";
    }

    /// <summary>
    /// Returns null or empty input unchanged. The pattern matches a trailing "(Copy)" or "(Copy n)"
    /// with optional whitespace before it. The lazy group keeps everything before that, and TrimEnd
    /// drops any trailing whitespace still in the group. Example: "Draft  (Copy 12)" gives "Draft",
    /// while "Draft (copy 1)" is kept whole because the regex is case-sensitive. Only one suffix is
    /// removed, so "A (Copy 1) (Copy 2)" gives "A (Copy 1)".
    /// </summary>
    private static string StripCopySuffix(string name)
    {
        if (string.IsNullOrEmpty(name))
            return name;

        var match = System.Text.RegularExpressions.Regex.Match(name, @"^(.+?)\s*\(Copy(?:\s+\d+)?\)$");
        if (match.Success)
            return match.Groups[1].Value.TrimEnd();

        return name;
    }

    /// <summary>
    /// Handles new and edited scripts the same way: it stamps ModifiedDateTime, hands the script to
    /// SetScript, sends the config to ClientInfo and re-reads _scripts. That list is also what the
    /// edit dialog receives as ExistingScripts on the next render.
    /// </summary>
    private async Task OnScriptSaved(AiScript script)
    {
        script.ModifiedDateTime = DateTime.UtcNow;
        _config.SetScript(script);
        await ClientInfo.UpdateAiScriptsConfigAsync(_config);
        _scripts = _config.Scripts;

        if (RefreshPageCallback != null)
            await RefreshPageCallback();

        StateHasChanged();
    }

    private void ShowDeleteConfirmation(AiScript script)
    {
        // Remembers the script so the dialog's submit handler knows what to remove. The dialog's
        // message does not show the script's name.
        _scriptToDelete = script;
        _confirmDeleteDialog.Show();
    }

    /// <summary>
    /// Removes the script by Id and clears both the pending and the selected script, even when the
    /// selected script was a different one. It returns false on every path, including when nothing
    /// was pending.
    /// </summary>
    private async Task<bool> OnDeleteConfirmAsync()
    {
        if (_scriptToDelete != null)
        {
            _config.RemoveScript(_scriptToDelete.Id);
            await ClientInfo.UpdateAiScriptsConfigAsync(_config);
            _scripts = _config.Scripts;
            _scriptToDelete = null;
            _selectedScript = null;

            if (RefreshPageCallback != null)
                await RefreshPageCallback();

            StateHasChanged();
        }
        return false;
    }

    #endregion

    #region Category Methods

    /// <summary>
    /// Resets the shared edit fields to their defaults. _isNewCategory also picks the dialog title
    /// in BuildRenderTree and the branch taken in OnCategorySaveAsync.
    /// </summary>
    private void ShowCreateCategoryDialog()
    {
        _isNewCategory = true;
        _categoryToEdit = null;
        _categoryEditName = "";
        _categoryEditIcon = "folder";
        _categoryEditDialog.Show();
    }

    /// <summary>
    /// Copies the name and icon into the edit fields instead of binding the category directly.
    /// Typing in the dialog therefore changes nothing until OnCategorySaveAsync writes the values
    /// back.
    /// </summary>
    private void ShowEditCategoryDialog(ScriptCategory category)
    {
        _isNewCategory = false;
        _categoryToEdit = category;
        _categoryEditName = category.Name;
        _categoryEditIcon = category.Icon;
        _categoryEditDialog.Show();
    }

    /// <summary>
    /// Re-renders so the picker button in the category dialog shows the newly chosen icon
    /// immediately.
    /// </summary>
    private Task OnCategoryIconSelected(string icon)
    {
        _categoryEditIcon = icon;
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null, empty or whitespace-only name is refused before anything changes. A new category
    /// gets a fresh Id, the trimmed name, the chosen icon and IsBuiltIn false. An existing category
    /// is updated in place and handed to SetCategory again.
    /// </summary>
    private async Task<bool> OnCategorySaveAsync()
    {
        if (string.IsNullOrWhiteSpace(_categoryEditName))
            return true; // Keep dialog open

        if (_isNewCategory)
        {
            var newCategory = new ScriptCategory
            {
                Id = Guid.NewGuid(),
                Name = _categoryEditName.Trim(),
                Icon = _categoryEditIcon,
                IsBuiltIn = false
            };
            _config.SetCategory(newCategory);
        }
        else if (_categoryToEdit != null)
        {
            _categoryToEdit.Name = _categoryEditName.Trim();
            _categoryToEdit.Icon = _categoryEditIcon;
            _config.SetCategory(_categoryToEdit);
        }

        // Only _categories is re-read here, because nothing in this method changes scripts.
        await ClientInfo.UpdateAiScriptsConfigAsync(_config);
        _categories = _config.Categories;

        if (RefreshPageCallback != null)
            await RefreshPageCallback();

        StateHasChanged();
        return false;
    }

    /// <summary>
    /// BuildRenderTree offers no delete button for built-in or prebuilt categories, so this is
    /// reached only for the remaining ones.
    /// </summary>
    private void ShowDeleteCategoryConfirmation(ScriptCategory category)
    {
        _categoryToDelete = category;
        _confirmDeleteCategoryDialog.Show();
    }

    /// <summary>
    /// Re-reads _scripts as well as _categories, so the script rows show whatever the removal left
    /// in _config.Scripts. The removed id may remain in _collapsedCategories, but it never matches
    /// again.
    /// </summary>
    private async Task<bool> OnDeleteCategoryConfirmAsync()
    {
        if (_categoryToDelete != null)
        {
            _config.RemoveCategory(_categoryToDelete.Id);
            await ClientInfo.UpdateAiScriptsConfigAsync(_config);
            _categories = _config.Categories;
            _scripts = _config.Scripts;
            _categoryToDelete = null;

            if (RefreshPageCallback != null)
                await RefreshPageCallback();

            StateHasChanged();
        }
        return false;
    }

    #endregion

    #region Reset Methods

    private void ResetToExamplesConfirmation()
    {
        _confirmResetDialog.Show();
    }

    /// <summary>
    /// Awaits the reset in ClientInfo and then takes ClientInfo's loaded config instead of the old
    /// _config. It clears the selection and the collapsed set, so every group shows expanded
    /// afterwards.
    /// </summary>
    private async Task<bool> OnResetConfirmAsync()
    {
        await ClientInfo.ResetAiScriptsToDefaultAsync();
        _config = ClientInfo.GetLoadedAiScriptsConfig();
        _scripts = _config.Scripts;
        _categories = _config.Categories;
        _selectedScript = null;
        _collapsedCategories.Clear();

        if (RefreshPageCallback != null)
            await RefreshPageCallback();

        StateHasChanged();
        return false;
    }

    #endregion

    #region BuildRenderTree

    /// <summary>
    /// Builds the markup: a toolbar, a scrolling list with one collapsible section per category
    /// sorted by name plus an uncategorized section, then the script edit dialog and four dialogs
    /// for deleting, resetting and editing. The first argument of each builder call is a sequence
    /// number that Blazor's diffing uses to match frames between renders. These numbers must stay
    /// fixed per call site, and loops reuse the same numbers for every item.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) 
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "flex flex-col gap-4 h-full");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "flex flex-row gap-4 items-center");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "text-sm font-medium");
        __builder.AddContent(6, Localizer["AiScriptsSettingsWidget.Description"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\n\n\t");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "flex flex-row gap-2 flex-wrap");
        // Each toolbar button sits in its own ButtonGroup, except expand and collapse, which share
        // one and show only their icons.
        __builder.OpenComponent<Venus.Controls.ButtonGroup>(10);
        __builder.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<Venus.Controls.CompactButton>(12);
            __builder2.AddComponentParameter(13, "Label", Localizer["AiScriptsSettingsWidget.CreateScript"]);
            __builder2.AddComponentParameter(14, "FAIcon", "plus");
            __builder2.AddComponentParameter(15, "BgColorClasses", "bg-vapp-elevated-1");
            __builder2.AddComponentParameter(16, "HighlightBackgroundHoverColors", "hover:bg-vapp-elevated-3 focus:bg-vapp-elevated-3");
            __builder2.AddComponentParameter(17, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, ShowCreateScriptDialog));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(18, "\n\t\t");
        __builder.OpenComponent<Venus.Controls.ButtonGroup>(19);
        __builder.AddAttribute(20, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<Venus.Controls.CompactButton>(21);
            __builder2.AddComponentParameter(22, "Label", Localizer["AiScriptsSettingsWidget.CreateCategory"]);
            __builder2.AddComponentParameter(23, "FAIcon", "folder-plus");
            __builder2.AddComponentParameter(24, "BgColorClasses", "bg-vapp-elevated-1");
            __builder2.AddComponentParameter(25, "HighlightBackgroundHoverColors", "hover:bg-vapp-elevated-3 focus:bg-vapp-elevated-3");
            __builder2.AddComponentParameter(26, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, ShowCreateCategoryDialog));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(27, "\n\t\t");
        __builder.OpenComponent<Venus.Controls.ButtonGroup>(28);
        __builder.AddAttribute(29, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<Venus.Controls.CompactButton>(30);
            __builder2.AddComponentParameter(31, "Label", Localizer["AiScriptsSettingsWidget.ExpandAll"]);
            __builder2.AddComponentParameter(32, "FAIcon", "angles-up-down");
            __builder2.AddComponentParameter(33, "BgColorClasses", "bg-vapp-elevated-1");
            __builder2.AddComponentParameter(34, "HighlightBackgroundHoverColors", "hover:bg-vapp-elevated-3 focus:bg-vapp-elevated-3");
            __builder2.AddComponentParameter(35, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, ExpandAllCategories));
            __builder2.AddComponentParameter(36, "ShowLabel", false);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(37, "\n\t\t\t");
            __builder2.OpenComponent<Venus.Controls.CompactButton>(38);
            __builder2.AddComponentParameter(39, "Label", Localizer["AiScriptsSettingsWidget.CollapseAll"]);
            __builder2.AddComponentParameter(40, "FAIcon", "arrows-to-line");
            __builder2.AddComponentParameter(41, "BgColorClasses", "bg-vapp-elevated-1");
            __builder2.AddComponentParameter(42, "HighlightBackgroundHoverColors", "hover:bg-vapp-elevated-3 focus:bg-vapp-elevated-3");
            __builder2.AddComponentParameter(43, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, CollapseAllCategories));
            __builder2.AddComponentParameter(44, "ShowLabel", false);
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(45, "\n\t\t");
        __builder.OpenComponent<Venus.Controls.ButtonGroup>(46);
        __builder.AddAttribute(47, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<Venus.Controls.CompactButton>(48);
            __builder2.AddComponentParameter(49, "Label", Localizer["AiScriptsSettingsWidget.ResetToExamples"]);
            __builder2.AddComponentParameter(50, "FAIcon", "left-long-to-line");
            __builder2.AddComponentParameter(51, "BgColorClasses", "bg-vapp-elevated-1");
            __builder2.AddComponentParameter(52, "HighlightBackgroundHoverColors", "hover:bg-vapp-elevated-3 focus:bg-vapp-elevated-3");
            __builder2.AddComponentParameter(53, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, ResetToExamplesConfirmation));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(54, "\n\n\t");
        __builder.OpenElement(55, "div");
        // This id is what OnAfterRenderAsync and Dispose pass to the drag-scroll JavaScript
        // helpers.
        __builder.AddAttribute(56, "id", "ai-scripts-list-container");
        __builder.AddAttribute(57, "class", "flex-1 min-h-0 overflow-y-auto bg-vapp-elevated-1 border rounded-xl border-vapp-border");
        __builder.OpenElement(58, "div");
        __builder.AddAttribute(59, "role", "list");
        // Categories are sorted by name on every render, regardless of their order in the config.
        if (_categories != null && _categories.Count > 0)
        {
            foreach (var category in _categories.OrderBy(c => c.Name))
            {
                var scriptsInCategory = GetScriptsForCategory(category.Id);
                var isCollapsed = _collapsedCategories.Contains(category.Id);
                // A header is highlighted only while a drag is active and the last dragover
                // handler pointed at this category.
                var isDropTarget = _draggedScript != null && _dragOverCategoryId == category.Id;

                __builder.OpenElement(60, "div");
                __builder.AddAttribute(61, "class", (isDropTarget ? "bg-vapp-accent-primary/10" : "") + " transition ease-out duration-150");
                __builder.OpenElement(62, "div");
                __builder.AddAttribute(63, "class", "group flex flex-row items-center px-3 py-2 bg-vapp-surface-3/50 border-b border-vapp-border cursor-pointer hover:bg-vapp-accent-primary/10 transition ease-out duration-150 " + (isDropTarget ? "ring-2 ring-vapp-accent-primary ring-inset bg-vapp-accent-primary/10" : ""));
                __builder.AddAttribute(64, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleCategory(category.Id)));
                __builder.AddAttribute(65, "ondragover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => HandleDragOver(category.Id)));
                // Preventing the default dragover action is what lets the browser fire drop on
                // this header, as HTML drag and drop requires.
                __builder.AddEventPreventDefaultAttribute(66, "ondragover", true);
                __builder.AddAttribute(67, "ondragleave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, OnDragLeave));
                __builder.AddAttribute(68, "ondrop", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => OnDropOnCategory(category)));
                __builder.OpenElement(69, "div");
                __builder.AddAttribute(70, "class", "flex-1 flex items-center gap-2");
                __builder.OpenElement(71, "i");
                __builder.AddAttribute(72, "class", "fa-solid " + (isCollapsed ? "fa-chevron-right" : "fa-chevron-down") + " w-3 text-xs text-vapp-text-muted");
                __builder.CloseElement();
                __builder.AddMarkupContent(73, "\n\t\t\t\t\t\t\t\t");
                __builder.OpenElement(74, "i");
                __builder.AddAttribute(75, "class", GetIconClasses(category.Icon) + " w-4 text-center text-vapp-accent-primary");
                __builder.CloseElement();
                __builder.AddMarkupContent(76, "\n\t\t\t\t\t\t\t\t");
                __builder.OpenElement(77, "span");
                __builder.AddAttribute(78, "class", "font-medium");
                __builder.AddContent(79, category.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(80, "\n\t\t\t\t\t\t\t\t");
                __builder.OpenElement(81, "span");
                __builder.AddAttribute(82, "class", "text-xs text-vapp-text-muted");
                __builder.AddContent(83, "(");
                __builder.AddContent(84, scriptsInCategory.Count);
                __builder.AddContent(85, ")");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(86, "\n\t\t\t\t\t\t\t");
                __builder.OpenElement(87, "div");
                __builder.AddAttribute(88, "class", "flex flex-row gap-1 opacity-0 group-hover:opacity-100 transition-opacity duration-150");
                // Stopping click propagation keeps the edit and delete buttons from also toggling
                // the category header they sit in.
                __builder.AddEventStopPropagationAttribute(89, "onclick", true);
                __builder.OpenComponent<Venus.Controls.CompactButton>(90);
                __builder.AddComponentParameter(91, "Label", Localizer["Button.Edit"]);
                __builder.AddComponentParameter(92, "FAIcon", "pencil");
                __builder.AddComponentParameter(93, "TextSize", "xs");
                __builder.AddComponentParameter(94, "XPadding", 0.25);
                __builder.AddComponentParameter(95, "YPadding", 0.5);
                __builder.AddComponentParameter(96, "HighlightBackgroundHoverColors", "hover:bg-vapp-accent-primary/40 focus:bg-vapp-accent-primary");
                __builder.AddComponentParameter(97, "TextColorClasses", "text-vapp-icon hover:text-vapp-text-on-accent");
                __builder.AddComponentParameter(98, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, () => ShowEditCategoryDialog(category)));
                __builder.AddComponentParameter(99, "ShowLabel", false);
                __builder.CloseComponent();
                // Built-in or prebuilt categories keep the edit button but get no delete button.
                if (!category.IsBuiltIn && !category.IsPrebuilt)
                {
                    __builder.OpenComponent<Venus.Controls.CompactButton>(100);
                    __builder.AddComponentParameter(101, "Label", Localizer["Button.Delete"]);
                    __builder.AddComponentParameter(102, "FAIcon", "trash");
                    __builder.AddComponentParameter(103, "TextSize", "xs");
                    __builder.AddComponentParameter(104, "XPadding", 0.25);
                    __builder.AddComponentParameter(105, "YPadding", 0.5);
                    __builder.AddComponentParameter(106, "HighlightBackgroundHoverColors", "hover:bg-vapp-accent-primary/40 focus:bg-vapp-accent-primary");
                    __builder.AddComponentParameter(107, "TextColorClasses", "text-vapp-icon hover:text-vapp-text-on-accent");
                    __builder.AddComponentParameter(108, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, () => ShowDeleteCategoryConfirmation(category)));
                    __builder.AddComponentParameter(109, "ShowLabel", false);
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                if (!isCollapsed)
                {
                    // Each row is both a drag source and a drop target. Dropping another script on
                    // it moves that script into this row's category through OnDropOnScript.
                    foreach (var script in scriptsInCategory)
                    {
                        __builder.OpenElement(110, "div");
                        __builder.AddAttribute(111, "class", "group flex flex-row items-center px-3 py-2 pl-8 " + (_selectedScript?.Id == script.Id ? "bg-vapp-accent-primary/20" : "hover:bg-vapp-accent-primary/10") + " transition ease-out duration-150 cursor-pointer");
                        __builder.AddAttribute(112, "draggable", "true");
                        __builder.AddAttribute(113, "ondragstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => OnDragStart(script)));
                        __builder.AddAttribute(114, "ondragend", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, OnDragEnd));
                        __builder.AddAttribute(115, "ondragover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => HandleDragOverScript(script)));
                        __builder.AddEventPreventDefaultAttribute(116, "ondragover", true);
                        __builder.AddAttribute(117, "ondrop", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => OnDropOnScript(script)));
                        __builder.AddAttribute(118, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectScript(script)));
                        __builder.OpenElement(119, "div");
                        __builder.AddAttribute(120, "class", "flex-1 flex items-center gap-3");
                        __builder.AddMarkupContent(121, "<i class=\"fa-solid fa-grip-vertical text-vapp-text-muted cursor-grab\"></i>\n\t\t\t\t\t\t\t\t\t\t");
                        __builder.OpenElement(122, "i");
                        __builder.AddAttribute(123, "class", GetIconClasses(script.Icon) + " w-4 text-center");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(124, "\n\t\t\t\t\t\t\t\t\t\t");
                        __builder.OpenElement(125, "div");
                        __builder.AddAttribute(126, "class", "flex flex-col");
                        __builder.OpenElement(127, "span");
                        __builder.AddAttribute(128, "class", "font-medium");
                        __builder.AddContent(129, script.Name);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(130, "\n\t\t\t\t\t\t\t\t\t\t\t");
                        __builder.OpenElement(131, "span");
                        __builder.AddAttribute(132, "class", "text-xs text-vapp-text-muted line-clamp-1");
                        __builder.AddContent(133, GetInstructionsPreview(script));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(134, "\n\t\t\t\t\t\t\t\t\t");
                        __builder.OpenElement(135, "div");
                        __builder.AddAttribute(136, "class", "flex flex-row gap-1 opacity-0 group-hover:opacity-100 transition-opacity duration-150");
                        // Stops the click from reaching the row, so using an action button does
                        // not also select the script.
                        __builder.AddEventStopPropagationAttribute(137, "onclick", true);
                        __builder.OpenComponent<Venus.Controls.CompactButton>(138);
                        __builder.AddComponentParameter(139, "Label", Localizer["Button.Edit"]);
                        __builder.AddComponentParameter(140, "FAIcon", "pencil");
                        __builder.AddComponentParameter(141, "TextSize", "xs");
                        __builder.AddComponentParameter(142, "XPadding", 0.25);
                        __builder.AddComponentParameter(143, "YPadding", 0.5);
                        __builder.AddComponentParameter(144, "HighlightBackgroundHoverColors", "hover:bg-vapp-accent-primary/40 focus:bg-vapp-accent-primary");
                        __builder.AddComponentParameter(145, "TextColorClasses", "text-vapp-icon hover:text-vapp-text-on-accent");
                        __builder.AddComponentParameter(146, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, () => ShowEditScriptDialog(script)));
                        __builder.AddComponentParameter(147, "ShowLabel", false);
                        __builder.CloseComponent();
                        __builder.AddMarkupContent(148, "\n\t\t\t\t\t\t\t\t\t\t");
                        __builder.OpenComponent<Venus.Controls.CompactButton>(149);
                        __builder.AddComponentParameter(150, "Label", Localizer["Button.Duplicate"]);
                        __builder.AddComponentParameter(151, "FAIcon", "copy");
                        __builder.AddComponentParameter(152, "TextSize", "xs");
                        __builder.AddComponentParameter(153, "XPadding", 0.25);
                        __builder.AddComponentParameter(154, "YPadding", 0.5);
                        __builder.AddComponentParameter(155, "HighlightBackgroundHoverColors", "hover:bg-vapp-accent-primary/40 focus:bg-vapp-accent-primary");
                        __builder.AddComponentParameter(156, "TextColorClasses", "text-vapp-icon hover:text-vapp-text-on-accent");
                        __builder.AddComponentParameter(157, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, () => DuplicateScript(script)));
                        __builder.AddComponentParameter(158, "ShowLabel", false);
                        __builder.CloseComponent();
                        // Prebuilt scripts can be edited and duplicated but get no delete button.
                        if (!script.IsPrebuilt)
                        {
                            __builder.OpenComponent<Venus.Controls.CompactButton>(159);
                            __builder.AddComponentParameter(160, "Label", Localizer["Button.Delete"]);
                            __builder.AddComponentParameter(161, "FAIcon", "trash");
                            __builder.AddComponentParameter(162, "TextSize", "xs");
                            __builder.AddComponentParameter(163, "XPadding", 0.25);
                            __builder.AddComponentParameter(164, "YPadding", 0.5);
                            __builder.AddComponentParameter(165, "HighlightBackgroundHoverColors", "hover:bg-vapp-accent-primary/40 focus:bg-vapp-accent-primary");
                            __builder.AddComponentParameter(166, "TextColorClasses", "text-vapp-icon hover:text-vapp-text-on-accent");
                            __builder.AddComponentParameter(167, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, () => ShowDeleteConfirmation(script)));
                            __builder.AddComponentParameter(168, "ShowLabel", false);
                            __builder.CloseComponent();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }
                __builder.CloseElement();
            }
        }

        // The uncategorized section appears when any script has no category, or when there are no
        // categories at all. An empty config therefore still shows a header and the empty-list
        // message.
        var uncategorizedScripts = GetUncategorizedScripts();
        if (uncategorizedScripts.Count > 0 || (_categories?.Count ?? 0) == 0)
        {
            // This section's collapsed state is keyed by Guid.Empty, the same key ToggleCategory
            // and CollapseAllCategories use for it.
            var isUncategorizedCollapsed = _collapsedCategories.Contains(Guid.Empty);

            __builder.OpenElement(169, "div");
            __builder.AddAttribute(170, "class", (_draggedScript != null && _isDraggingOverUncategorized ? "bg-vapp-accent-primary/10" : "") + " transition ease-out duration-150");
            __builder.OpenElement(171, "div");
            __builder.AddAttribute(172, "class", "flex flex-row items-center px-3 py-2 bg-vapp-surface-3/50 border-b border-vapp-border cursor-pointer hover:bg-vapp-accent-primary/10 transition ease-out duration-150 " + (_draggedScript != null && _isDraggingOverUncategorized ? "ring-2 ring-vapp-accent-primary ring-inset bg-vapp-accent-primary/10" : ""));
            __builder.AddAttribute(173, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleCategory(Guid.Empty)));
            // Passes null so that HandleDragOver sets the uncategorized flag instead of a category
            // id.
            __builder.AddAttribute(174, "ondragover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => HandleDragOver(null)));
            __builder.AddEventPreventDefaultAttribute(175, "ondragover", true);
            __builder.AddAttribute(176, "ondragleave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, OnDragLeave));
            __builder.AddAttribute(177, "ondrop", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, OnDropOnUncategorized));
            __builder.OpenElement(178, "div");
            __builder.AddAttribute(179, "class", "flex-1 flex items-center gap-2");
            __builder.OpenElement(180, "i");
            __builder.AddAttribute(181, "class", "fa-solid " + (isUncategorizedCollapsed ? "fa-chevron-right" : "fa-chevron-down") + " w-3 text-xs text-vapp-text-muted");
            __builder.CloseElement();
            __builder.AddMarkupContent(182, "\n\t\t\t\t\t\t\t\t<i class=\"fa-solid fa-folder-open w-4 text-center text-vapp-text-muted\"></i>\n\t\t\t\t\t\t\t\t");
            __builder.OpenElement(183, "span");
            __builder.AddAttribute(184, "class", "font-medium text-vapp-text-muted");
            __builder.AddContent(185, Localizer["AiScriptsSettingsWidget.Uncategorized"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(186, "\n\t\t\t\t\t\t\t\t");
            __builder.OpenElement(187, "span");
            __builder.AddAttribute(188, "class", "text-xs text-vapp-text-muted");
            __builder.AddContent(189, "(");
            __builder.AddContent(190, uncategorizedScripts.Count);
            __builder.AddContent(191, ")");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            if (!isUncategorizedCollapsed)
            {
                foreach (var script in uncategorizedScripts)
                {
                    __builder.OpenElement(192, "div");
                    __builder.AddAttribute(193, "class", "group flex flex-row items-center px-3 py-2 pl-8 " + (_selectedScript?.Id == script.Id ? "bg-vapp-accent-primary/20" : "hover:bg-vapp-accent-primary/10") + " transition ease-out duration-150 cursor-pointer");
                    __builder.AddAttribute(194, "draggable", "true");
                    __builder.AddAttribute(195, "ondragstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => OnDragStart(script)));
                    __builder.AddAttribute(196, "ondragend", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, OnDragEnd));
                    __builder.AddAttribute(197, "ondragover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => HandleDragOverScript(script)));
                    __builder.AddEventPreventDefaultAttribute(198, "ondragover", true);
                    __builder.AddAttribute(199, "ondrop", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => OnDropOnScript(script)));
                    __builder.AddAttribute(200, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectScript(script)));
                    __builder.OpenElement(201, "div");
                    __builder.AddAttribute(202, "class", "flex-1 flex items-center gap-3");
                    __builder.AddMarkupContent(203, "<i class=\"fa-solid fa-grip-vertical text-vapp-text-muted cursor-grab\"></i>\n\t\t\t\t\t\t\t\t\t\t");
                    __builder.OpenElement(204, "i");
                    __builder.AddAttribute(205, "class", GetIconClasses(script.Icon) + " w-4 text-center");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(206, "\n\t\t\t\t\t\t\t\t\t\t");
                    __builder.OpenElement(207, "div");
                    __builder.AddAttribute(208, "class", "flex flex-col");
                    __builder.OpenElement(209, "span");
                    __builder.AddAttribute(210, "class", "font-medium");
                    __builder.AddContent(211, script.Name);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(212, "\n\t\t\t\t\t\t\t\t\t\t\t");
                    __builder.OpenElement(213, "span");
                    __builder.AddAttribute(214, "class", "text-xs text-vapp-text-muted line-clamp-1");
                    __builder.AddContent(215, GetInstructionsPreview(script));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(216, "\n\t\t\t\t\t\t\t\t\t");
                    __builder.OpenElement(217, "div");
                    __builder.AddAttribute(218, "class", "flex flex-row gap-1 opacity-0 group-hover:opacity-100 transition-opacity duration-150");
                    __builder.AddEventStopPropagationAttribute(219, "onclick", true);
                    __builder.OpenComponent<Venus.Controls.CompactButton>(220);
                    __builder.AddComponentParameter(221, "Label", Localizer["Button.Edit"]);
                    __builder.AddComponentParameter(222, "FAIcon", "pencil");
                    __builder.AddComponentParameter(223, "TextSize", "xs");
                    __builder.AddComponentParameter(224, "XPadding", 0.25);
                    __builder.AddComponentParameter(225, "YPadding", 0.5);
                    __builder.AddComponentParameter(226, "HighlightBackgroundHoverColors", "hover:bg-vapp-accent-primary/40 focus:bg-vapp-accent-primary");
                    __builder.AddComponentParameter(227, "TextColorClasses", "text-vapp-icon hover:text-vapp-text-on-accent");
                    __builder.AddComponentParameter(228, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, () => ShowEditScriptDialog(script)));
                    __builder.AddComponentParameter(229, "ShowLabel", false);
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(230, "\n\t\t\t\t\t\t\t\t\t\t");
                    __builder.OpenComponent<Venus.Controls.CompactButton>(231);
                    __builder.AddComponentParameter(232, "Label", Localizer["Button.Duplicate"]);
                    __builder.AddComponentParameter(233, "FAIcon", "copy");
                    __builder.AddComponentParameter(234, "TextSize", "xs");
                    __builder.AddComponentParameter(235, "XPadding", 0.25);
                    __builder.AddComponentParameter(236, "YPadding", 0.5);
                    __builder.AddComponentParameter(237, "HighlightBackgroundHoverColors", "hover:bg-vapp-accent-primary/40 focus:bg-vapp-accent-primary");
                    __builder.AddComponentParameter(238, "TextColorClasses", "text-vapp-icon hover:text-vapp-text-on-accent");
                    __builder.AddComponentParameter(239, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, () => DuplicateScript(script)));
                    __builder.AddComponentParameter(240, "ShowLabel", false);
                    __builder.CloseComponent();
                    if (!script.IsPrebuilt)
                    {
                        __builder.OpenComponent<Venus.Controls.CompactButton>(241);
                        __builder.AddComponentParameter(242, "Label", Localizer["Button.Delete"]);
                        __builder.AddComponentParameter(243, "FAIcon", "trash");
                        __builder.AddComponentParameter(244, "TextSize", "xs");
                        __builder.AddComponentParameter(245, "XPadding", 0.25);
                        __builder.AddComponentParameter(246, "YPadding", 0.5);
                        __builder.AddComponentParameter(247, "HighlightBackgroundHoverColors", "hover:bg-vapp-accent-primary/40 focus:bg-vapp-accent-primary");
                        __builder.AddComponentParameter(248, "TextColorClasses", "text-vapp-icon hover:text-vapp-text-on-accent");
                        __builder.AddComponentParameter(249, "OnClickCallback", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, () => ShowDeleteConfirmation(script)));
                        __builder.AddComponentParameter(250, "ShowLabel", false);
                        __builder.CloseComponent();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                // Reached only when the section is shown because no categories exist and it is
                // expanded. The message then stands in for the empty list.
                if (uncategorizedScripts.Count == 0)
                {
                    __builder.OpenElement(251, "div");
                    __builder.AddAttribute(252, "class", "flex items-center justify-center py-4 text-vapp-text-muted text-sm pl-8");
                    __builder.AddContent(253, Localizer["AiScriptsSettingsWidget.NoScripts"]);
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(254, "\n\n");
        __builder.OpenComponent<AiScriptEditDialog>(255);
        __builder.AddComponentParameter(256, "OnSave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<AiScript>(this, OnScriptSaved));
        __builder.AddComponentParameter(257, "BrainContext", BrainContext);
        // The dialog receives the current _scripts list as ExistingScripts and reports saves
        // through OnScriptSaved.
        __builder.AddComponentParameter(258, "ExistingScripts", _scripts);
        // Reference captures run during rendering and fill the dialog fields that the Show methods
        // call into.
        __builder.AddComponentReferenceCapture(259, (__value) => {
            _editDialog = (AiScriptEditDialog)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(260, "\n\n");
        __builder.OpenComponent<Venus.Controls.Dialogs.BaseDialog>(261);
        __builder.AddComponentParameter(262, "Title", Localizer["AiScriptsSettingsWidget.DeleteScriptTitle"]);
        __builder.AddComponentParameter(263, "ShowSubmitButton", true);
        __builder.AddComponentParameter(264, "ShowCancelButton", true);
        __builder.AddComponentParameter(265, "CustomSubmitButtonLabel", Localizer["Button.Delete"]);
        // The handler's bool result is returned to BaseDialog. OnCategorySaveAsync returns true
        // for a blank name, and the other submit handlers return false.
        __builder.AddComponentParameter(266, "OnSubmitAsync", (System.Func<System.Threading.Tasks.Task<bool>>)(OnDeleteConfirmAsync));
        __builder.AddAttribute(267, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenElement(268, "div");
            __builder2.AddAttribute(269, "class", "p-4");
            __builder2.AddContent(270, Localizer["AiScriptsSettingsWidget.DeleteScriptMessage"]);
            __builder2.CloseElement();
        }
        ));
        __builder.AddComponentReferenceCapture(271, (__value) => {
            _confirmDeleteDialog = (BaseDialog)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(272, "\n\n");
        __builder.OpenComponent<Venus.Controls.Dialogs.BaseDialog>(273);
        __builder.AddComponentParameter(274, "Title", Localizer["AiScriptsSettingsWidget.ResetToExamplesTitle"]);
        __builder.AddComponentParameter(275, "ShowSubmitButton", true);
        __builder.AddComponentParameter(276, "ShowCancelButton", true);
        __builder.AddComponentParameter(277, "CustomSubmitButtonLabel", Localizer["AiScriptsSettingsWidget.ResetToExamples"]);
        __builder.AddComponentParameter(278, "OnSubmitAsync", (System.Func<System.Threading.Tasks.Task<bool>>)(OnResetConfirmAsync));
        __builder.AddAttribute(279, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenElement(280, "div");
            __builder2.AddAttribute(281, "class", "p-4");
            __builder2.AddContent(282, Localizer["AiScriptsSettingsWidget.ResetToExamplesMessage"]);
            __builder2.CloseElement();
        }
        ));
        __builder.AddComponentReferenceCapture(283, (__value) => {
            _confirmResetDialog = (BaseDialog)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(284, "\n\n");
        __builder.OpenComponent<Venus.Controls.Dialogs.BaseDialog>(285);
        // The title switches on _isNewCategory, which the two Show methods set before opening the
        // dialog.
        __builder.AddComponentParameter(286, "Title", _isNewCategory ? Localizer["AiScriptsSettingsWidget.CreateCategory"] : Localizer["AiScriptsSettingsWidget.EditCategory"]);
        __builder.AddComponentParameter(287, "BackgroundColorClasses", "bg-vapp-surface-3");
        __builder.AddComponentParameter(288, "ShowSubmitButton", true);
        __builder.AddComponentParameter(289, "ShowCancelButton", true);
        __builder.AddComponentParameter(290, "OnSubmitAsync", (System.Func<System.Threading.Tasks.Task<bool>>)(OnCategorySaveAsync));
        __builder.AddAttribute(291, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenElement(292, "div");
            __builder2.AddAttribute(293, "class", "p-4 flex flex-col gap-4");
            __builder2.OpenElement(294, "div");
            __builder2.AddAttribute(295, "class", "flex items-center gap-3");
            __builder2.OpenElement(296, "div");
            __builder2.AddAttribute(297, "class", "relative");
            __builder2.OpenComponent<Venus.Controls.MenuControl>(298);
            __builder2.AddAttribute(299, "ButtonFragment", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenElement(300, "button");
                __builder3.AddAttribute(301, "type", "button");
                __builder3.AddAttribute(302, "class", "w-12 h-12 rounded-xl bg-vapp-elevated-2 hover:bg-vapp-elevated-3 border border-vapp-border flex items-center justify-center text-xl transition");
                __builder3.OpenElement(303, "i");
                __builder3.AddAttribute(304, "class", GetIconClasses(_categoryEditIcon) + " text-vapp-accent-primary");
                __builder3.CloseElement();
                __builder3.CloseElement();
            }
            ));
            __builder2.AddAttribute(305, "MenuFragment", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenElement(306, "div");
                __builder3.AddAttribute(307, "class", "absolute top-full left-0 mt-2 z-50");
                __builder3.OpenElement(308, "div");
                __builder3.AddAttribute(309, "class", "bg-vapp-elevated-2 min-w-[26rem] rounded-xl border border-vapp-border shadow-xl p-2");
                __builder3.OpenComponent<Venus.Controls.FontAwesomeIconPicker>(310);
                __builder3.AddComponentParameter(311, "CurrentIcon", _categoryEditIcon);
                // Choosing an icon calls OnCategoryIconSelected, which updates _categoryEditIcon,
                // the same field the picker button above reads.
                __builder3.AddComponentParameter(312, "OnIconSelected", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnCategoryIconSelected));
                __builder3.AddComponentParameter(313, "HeightPx", "200px");
                __builder3.AddComponentParameter(314, "MaxHeightPx", "200px");
                __builder3.AddComponentParameter(315, "ColumnsPerRow", 8);
                __builder3.AddComponentParameter(316, "ItemsPerPage", 120);
                __builder3.CloseComponent();
                __builder3.CloseElement();
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(317, "\n\n\t\t\t\t");
            __builder2.OpenElement(318, "input");
            __builder2.AddAttribute(319, "type", "text");
            __builder2.AddAttribute(320, "placeholder", Localizer["AiScriptsSettingsWidget.CategoryNamePlaceholder"]);
            // Spellcheck follows the user's setting, read from ClientInfo on every render.
            __builder2.AddAttribute(321, "spellcheck", ClientInfo.UserSettings.EnableSpellcheck ? "true" : "false");
            __builder2.AddAttribute(322, "class", "text-input rounded-xl flex-1 bg-transparent text-xl font-semibold text-vapp-text-primary border-none outline-none placeholder-vapp-text-dim");
            __builder2.AddAttribute(323, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_categoryEditName));
            // The binder writes each keystroke into _categoryEditName, so OnCategorySaveAsync sees
            // the typed text even if the input never loses focus. SetUpdatesAttributeName tells
            // the renderer that this handler updates the value attribute.
            __builder2.AddAttribute(324, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _categoryEditName = __value, _categoryEditName));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        ));
        __builder.AddComponentReferenceCapture(325, (__value) => {
            _categoryEditDialog = (BaseDialog)__value;
        }
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(326, "\n\n");
        __builder.OpenComponent<Venus.Controls.Dialogs.BaseDialog>(327);
        __builder.AddComponentParameter(328, "Title", Localizer["AiScriptsSettingsWidget.DeleteCategoryTitle"]);
        __builder.AddComponentParameter(329, "ShowSubmitButton", true);
        __builder.AddComponentParameter(330, "ShowCancelButton", true);
        __builder.AddComponentParameter(331, "CustomSubmitButtonLabel", Localizer["Button.Delete"]);
        __builder.AddComponentParameter(332, "OnSubmitAsync", (System.Func<System.Threading.Tasks.Task<bool>>)(OnDeleteCategoryConfirmAsync));
        __builder.AddAttribute(333, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenElement(334, "div");
            __builder2.AddAttribute(335, "class", "p-4");
            __builder2.AddContent(336, Localizer["AiScriptsSettingsWidget.DeleteCategoryMessage"]);
            __builder2.CloseElement();
        }
        ));
        __builder.AddComponentReferenceCapture(337, (__value) => {
            _confirmDeleteCategoryDialog = (BaseDialog)__value;
        }
        );
        __builder.CloseComponent();
    }

    /// <summary>
    /// Undoes the subscription made in InitializeAsync and the drag-scroll setup made in
    /// OnAfterRenderAsync. The cleanup call is not awaited because Dispose is synchronous, so its
    /// task and any failure go unobserved.
    /// </summary>
    public void Dispose()
    {
        ClientInfo.AiScriptsConfigChanged -= OnAiScriptsConfigChanged;
        _ = VulcanJS.VulcanUtilsInvokeVoidAsync("cleanupDragScroll", "ai-scripts-list-container");
    }

    #endregion

    #endregion

    #region Parameters/Injectables

    /// <summary>
    /// Optional. Each changing handler awaits it after sending the config to ClientInfo, and skips
    /// it when it is null.
    /// </summary>
    [Parameter] public Func<Task> RefreshPageCallback { get; set; }
    [Parameter] public IInteractionContext InteractionContext { get; set; }

    [Inject] VulcanJS VulcanJS { get; set; }
    [Inject] ILocalizer Localizer { get; set; }
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;

    /// <summary>
    /// Null when no InteractionContext is passed in; it is handed to the edit dialog as
    /// BrainContext.
    /// </summary>
    private BrainContext BrainContext => InteractionContext?.BrainContext;

    #endregion

    #region Fields

    /// <summary>
    /// Initialized empty. InitializeAsync, the change handler and every changing action replace
    /// these references with the config's current lists.
    /// </summary>
    private AiScriptsConfig _config = new();
    private List<AiScript> _scripts = new();
    private List<ScriptCategory> _categories = new();
    /// <summary>
    /// Holds the ids of collapsed categories plus Guid.Empty for the uncategorized section. A group
    /// is expanded when its key is absent.
    /// </summary>
    private HashSet<Guid> _collapsedCategories = new();
    private AiScriptEditDialog _editDialog;
    private BaseDialog _confirmDeleteDialog;
    private BaseDialog _confirmResetDialog;
    private BaseDialog _categoryEditDialog;
    private BaseDialog _confirmDeleteCategoryDialog;

    /// <summary>
    /// Used only for row highlighting; deletes and reset clear it.
    /// </summary>
    private AiScript _selectedScript;
    private AiScript _scriptToDelete;
    private ScriptCategory _categoryToEdit;
    private ScriptCategory _categoryToDelete;
    private bool _isNewCategory;
    private string _categoryEditName = "";
    private string _categoryEditIcon = "folder";
    /// <summary>
    /// Drag state: the script being dragged and the group the pointer last hovered. OnDragEnd and
    /// ClearDragState reset all three fields together.
    /// </summary>
    private AiScript _draggedScript;
    private Guid? _dragOverCategoryId;
    private bool _isDraggingOverUncategorized;

    private static readonly WelreLio.Sys.Logging.ILogger logger = WelreLio.Sys.Logging.LogManager.GetLogger("VulcanShared.Controls.AiScriptsSettingsWidget");

    #endregion
}
