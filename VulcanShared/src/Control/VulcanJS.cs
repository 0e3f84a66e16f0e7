/*
 * Bridges C# to JavaScript modules served as static content. Each wrapper pairs one module file
 * under baseLocation with a qualified function name of the form "objectName.functionName" and
 * forwards the arguments to the inherited InvokeModuleVoidAsync or InvokeModuleAsync. Void
 * variants only await completion, while the generic variants return the JavaScript result
 * converted to T. Two wrappers break the pattern: the drag-and-drop pair passes the function name
 * unqualified, and DomUtilsInvokeAsync loads a module from the Venus package instead of
 * baseLocation.
 */
using System.Threading.Tasks;
using Microsoft.JSInterop;
using Venus;

namespace VulcanShared.Control;

/// <summary>
/// Holds no state beyond the base class, so the same instance can serve every module below.
/// </summary>
public class VulcanJS : JSModuleHelper
{
  /// <summary>
  /// The trailing slash matters because GetLocation concatenates directly, so "plex/plexCanvas.js"
  /// becomes "./_content/VulcanShared/js/dist/plex/plexCanvas.js".
  /// </summary>
  const string baseLocation = "./_content/VulcanShared/js/dist/";

  /// <summary>
  /// Plain string concatenation with no normalization, so a relativePath starting with "/" would
  /// produce a double slash.
  /// </summary>
  private string GetLocation(string relativePath)
  {
    return baseLocation + relativePath;
  }

  public VulcanJS(IJSRuntime jsRuntime) : base(jsRuntime)
  {
  }

  /// <summary>
  /// The JS side must export an object named plexCanvas that holds the function; for example,
  /// functionName "draw" is sent as "plexCanvas.draw".
  /// </summary>
  public async Task PlexCanvasInvokeVoidAsync(string functionName, params object[] parameters)
  {
    const string name = "plexCanvas";
    // The $ prefix on the path has no placeholders, so it yields the literal string.
    await InvokeModuleVoidAsync(GetLocation($"plex/plexCanvas.js"), $"{name}.{functionName}", parameters);
  }

  /// <summary>
  /// Same module and object as the void variant, but the awaited JS return value is converted to T.
  /// </summary>
  public async Task<T> PlexCanvasInvokeAsync<T>(string functionName, params object[] parameters)
  {
    const string name = "plexCanvas";
    return await InvokeModuleAsync<T>(GetLocation($"plex/plexCanvas.js"), $"{name}.{functionName}", parameters);
  }

  /// <summary>
  /// Plex modules live in a "plex/" subfolder of baseLocation, unlike most of the other modules.
  /// </summary>
  public async Task PlexAnimatorInvokeVoidAsync(string functionName, params object[] parameters)
  {
    const string name = "plexAnimator";
    await InvokeModuleVoidAsync(GetLocation($"plex/plexAnimator.js"), $"{name}.{functionName}", parameters);
  }

  public async Task<T> PlexAnimatorInvokeAsync<T>(string functionName, params object[] parameters)
  {
    const string name = "plexAnimator";
    return await InvokeModuleAsync<T>(GetLocation($"plex/plexAnimator.js"), $"{name}.{functionName}", parameters);
  }

  /// <summary>
  /// Unlike the others, the name is not prefixed with an object, so the caller must pass the
  /// exported function's own name.
  /// </summary>
  public async Task<T> DragAndDropHelperJSInvokeAsync<T>(string functionName, params object[] parameters)
  {
    return await InvokeModuleAsync<T>(GetLocation($"dragAndDropHelper.js"), functionName, parameters);
  }

  public async Task DragAndDropHelperJSInvokeVoidAsync(string functionName, params object[] parameters)
  {
    await InvokeModuleVoidAsync(GetLocation($"dragAndDropHelper.js"), functionName, parameters);
  }

  public async Task GestureRecognizerJSInvokeVoidAsync(string functionName, params object[] parameters)
  {
    const string name = "gestureRecognizer";
    await InvokeModuleVoidAsync(GetLocation($"gestureRecognizer.js"), $"{name}.{functionName}", parameters);
  }

  public async Task BrainsListPageJSInvokeVoidAsync(string functionName, params object[] parameters)
  {
    // Declared as a local rather than a const, but the resulting identifier is the same.
    string name = "brainsListPage";
    await InvokeModuleVoidAsync(GetLocation($"brainsListPage.js"), $"{name}.{functionName}", parameters);
  }

  public async Task<T> BrainsListPageJSInvokeAsync<T>(string functionName, params object[] parameters)
  {
    string name = "brainsListPage";
    return await InvokeModuleAsync<T>(GetLocation($"brainsListPage.js"), $"{name}.{functionName}", parameters);
  }

  public async Task BrainThemePreviewJSInvokeVoidAsync(string functionName, params object[] parameters)
  {
    string name = "brainThemePreview";
    await InvokeModuleVoidAsync(GetLocation($"brainThemePreview.js"), $"{name}.{functionName}", parameters);
  }

  public async Task ToDoListHelperJSInvokeVoidAsync(string functionName, params object[] parameters)
  {
    const string name = "toDoListHelper";
    await InvokeModuleVoidAsync(GetLocation($"toDoListHelper.js"), $"{name}.{functionName}", parameters);
  }

  public async Task ContentViewToggleSwitchHelperJSInvokeVoidAsync(string functionName, params object[] parameters)
  {
    string name = "contentViewToggleSwitchHelper";
    await InvokeModuleVoidAsync(GetLocation($"contentViewToggleSwitchHelper.js"), $"{name}.{functionName}", parameters);
  }

  /// <summary>
  /// The file is salesApi.js while the object is salesApiWrapper, so both names have to match the
  /// JS side independently.
  /// </summary>
  public async Task SalesApiInvokeVoidAsync(string functionName, params object[] parameters)
  {
    const string name = "salesApiWrapper";
    await InvokeModuleVoidAsync(GetLocation($"salesApi.js"), $"{name}.{functionName}", parameters);
  }

  public async Task<T> SalesApiInvokeAsync<T>(string functionName, params object[] parameters)
  {
    const string name = "salesApiWrapper";
    return await InvokeModuleAsync<T>(GetLocation($"salesApi.js"), $"{name}.{functionName}", parameters);
  }

  public async Task VulcanUtilsInvokeVoidAsync(string functionName, params object[] parameters)
  {
    // The object name is capitalized, and JavaScript member lookup is case-sensitive, so it must
    // match exactly.
    const string name = "VulcanUtils";
    await InvokeModuleVoidAsync(GetLocation($"vulcanUtils.js"), $"{name}.{functionName}", parameters);
  }

  public async Task<T> VulcanUtilsInvokeAsync<T>(string functionName, params object[] parameters)
  {
    const string name = "VulcanUtils";
    return await InvokeModuleAsync<T>(GetLocation($"vulcanUtils.js"), $"{name}.{functionName}", parameters);
  }

  /// <summary>
  /// Like VulcanUtils, the object name AiChatUtils begins with an uppercase letter.
  /// </summary>
  public async Task AiChatUtilsInvokeVoidAsync(string functionName, params object[] parameters)
  {
    const string name = "AiChatUtils";
    await InvokeModuleVoidAsync(GetLocation($"aiChatUtils.js"), $"{name}.{functionName}", parameters);
  }

  public async Task<T> AiChatUtilsInvokeAsync<T>(string functionName, params object[] parameters)
  {
    const string name = "AiChatUtils";
    return await InvokeModuleAsync<T>(GetLocation($"aiChatUtils.js"), $"{name}.{functionName}", parameters);
  }

  public async Task UserActionBarInvokeVoidAsync(string functionName, params object[] parameters)
  {
    const string name = "userActionBar";
    await InvokeModuleVoidAsync(GetLocation($"userActionBar.js"), $"{name}.{functionName}", parameters);
  }

  public async Task ContentEditableFieldHelperInvokeVoidAsync(string functionName, params object[] parameters)
  {
    const string name = "contentEditableFieldHelper";
    await InvokeModuleVoidAsync(GetLocation($"contentEditableFieldHelper.js"), $"{name}.{functionName}", parameters);
  }

  public async Task GuidedExperienceInvokeVoidAsync(string functionName, params object[] parameters)
  {
    const string name = "guidedExperience";
    await InvokeModuleVoidAsync(GetLocation($"guidedExperience.js"), $"{name}.{functionName}", parameters);
  }

  public async Task<T> GuidedExperienceInvokeAsync<T>(string functionName, params object[] parameters)
  {
    const string name = "guidedExperience";
    return await InvokeModuleAsync<T>(GetLocation($"guidedExperience.js"), $"{name}.{functionName}", parameters);
  }

  public async Task<T> DomUtilsInvokeAsync<T>(string functionName, params object[] parameters)
  {
    // Uses a hardcoded path into the Venus package rather than GetLocation, and prefixes the
    // function with "DomUtils.".
    return await InvokeModuleAsync<T>("./_content/Venus/js/dist/domUtils.js", $"DomUtils.{functionName}", parameters);
  }

  /// <summary>
  /// Waits on the JS side, for at most maxRetries times retryDelayMs. With the defaults that is about 10
  /// × 100 = 1000 ms.
  /// </summary>
  public async Task<bool> WaitForElementAsync(string elementId, int maxRetries = 10, int retryDelayMs = 100)
  {
    // The arguments are passed positionally, so their order must match the parameters of
    // waitForElement.
    return await DomUtilsInvokeAsync<bool>("waitForElement", elementId, maxRetries, retryDelayMs);
  }

  /// <summary>
  /// With the defaults, the wait is bounded by about 20 × 50 = 1000 ms. The JS side returns a count
  /// as an int, and minCount is passed through for it to check.
  /// </summary>
  public async Task<int> WaitForChildElementsAsync(string containerSelector, string childSelector, int minCount = 1, int maxRetries = 20, int retryDelayMs = 50)
  {
    return await DomUtilsInvokeAsync<int>("waitForChildElements", containerSelector, childSelector, minCount, maxRetries, retryDelayMs);
  }

  /// <summary>
  /// Invokes a standalone backimator function (no canvas mounting, no DotNetObjectReference needed).
  /// Used for non-renderer animations triggered by user interactions.
  /// </summary>
  public async Task StandaloneBackimatorInvokeVoidAsync(string functionName, params object[] parameters)
  {
    // Lives in the same "plex/" subfolder as the canvas and animator modules.
    const string name = "standaloneBackimator";
    await InvokeModuleVoidAsync(GetLocation($"plex/standaloneBackimator.js"), $"{name}.{functionName}", parameters);
  }

  /// <summary>
  /// Invokes a localFontHelper JS function that returns a value.
  /// </summary>
  public async Task<T> LocalFontHelperInvokeAsync<T>(string functionName, params object[] parameters)
  {
    // Only a value-returning variant exists here, so callers that need no result still receive a
    // T.
    const string name = "localFontHelper";
    return await InvokeModuleAsync<T>(GetLocation($"localFontHelper.js"), $"{name}.{functionName}", parameters);
  }
}
