using Ixlerio.View;
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using Venus.Controls;
using WelreLio.Client;
using WelreLio.Core.Model;
using VulcanShared.Control;
using VulcanShared.Model;

namespace VulcanShared.Controls.Dialogs.Settings;

/// <summary>
/// The brain's content theme page: the built-in note themes in their light, dark and fun groups.
/// Picking one makes it the brain's note style; with the brain open, its content area (and the
/// app, when the window follows the brain's theme) shows it at once.
/// </summary>
public class BrainThemeContentSettingsWidget : VenusComponentBase
{
  [CascadingParameter]
  public IInteractionContext? InteractionContext { get; set; }

  [CascadingParameter]
  public ExtendedBrainInfo? EffectiveBrainInfo { get; set; }

  [Parameter]
  public Func<Task>? OnRefreshPage { get; set; }

  [Inject]
  private TabState TabState { get; set; }
  [Inject]
  private VulcanClientInfo ClientInfo { get; set; }
  [Inject]
  private BrainProvider BrainProvider { get; set; }
  [Inject]
  private PageContainerLocator PageContainerLocator { get; set; }

  private readonly List<Theme> _themes = new ExampleThemes().Themes;
  private BrainContext? _brainContext;

  private string? SelectedThemeName
  {
    get
    {
      if (InteractionContext?.ContentAreaTheme != null)
        return InteractionContext.ContentAreaTheme.Name;
      // An unset note style is the light theme, as on the brain page.
      var style = _brainContext?.GetCurrentBrainSettings(TabState.TabId)?.MarkdownNotesStyle;
      return Theme.FromJson(string.IsNullOrWhiteSpace(style) ? Theme.LightModeThemeJson : style)?.Name;
    }
  }

  protected override async Task InitializeAsync()
  {
    // As on the brain content page: the open brain's context, else that of the brain the dialog
    // was opened for.
    _brainContext = InteractionContext != null
      ? InteractionContext.BrainContext
      : await BrainProvider.TryGetBrainContextAsync(ClientInfo.ClientId, ClientInfo.UserId, EffectiveBrainInfo!.Id);
  }

  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    if (_brainContext == null)
    {
      builder.OpenComponent<Spinner>(0);
      builder.CloseComponent();
      return;
    }
    builder.OpenComponent<ThemeListControl>(1);
    builder.AddComponentParameter(2, "LightThemes", _themes.Where(t => t.Group == "Light").ToList());
    builder.AddComponentParameter(3, "DarkThemes", _themes.Where(t => t.Group == "Dark").ToList());
    builder.AddComponentParameter(4, "FunThemes", _themes.Where(t => t.Group == "Fun").ToList());
    builder.AddComponentParameter(5, "SelectedThemeName", SelectedThemeName);
    builder.AddComponentParameter(6, "OnThemeSelected", EventCallback.Factory.Create<Theme>(this, SelectThemeAsync));
    builder.CloseComponent();
  }

  private async Task SelectThemeAsync(Theme theme)
  {
    var json = theme.GetJson();
    if (InteractionContext != null)
    {
      await InteractionContext.SetBrainSettingAsync(BrainSettingKey.Markdown_Notes_Style, json, false);
      await InteractionContext.SetContentAreaTheme(true, theme.Clone(), updateCssVars: true);
      PageContainerLocator.UpdateWindowThemeForAllPages();
    }
    else
    {
      await ClientInfo.SetBrainSettingAsync(_brainContext, BrainSettingKey.Markdown_Notes_Style, json, TabState, false);
    }
    StateHasChanged();
    if (OnRefreshPage != null)
      await OnRefreshPage();
  }
}
