using Microsoft.JSInterop;

namespace Venus.Services;

// Remember, anything that we do here with persistent storage is per-browser per-ComputerName. So if a user
// logs into Ixlerio with an email address, that is fine, we store whatever with respect to their email address
// but for all intents and purposes it is the same as though we stored things the way it was done 
// before.
//
public class LocalStorage(IJSRuntime jsRuntime)
{
  public async Task SetAsync<T>(string key, T value)
  {
    string? jsonValue = null;

    // A null value is passed to setItem as null.
    if (value != null)
      jsonValue = System.Text.Json.JsonSerializer.Serialize(value);

    await jsRuntime.InvokeVoidAsync("localStorage.setItem", key, jsonValue);
  }

  public async Task<T?> GetAsync<T>(string key)
  {
    // getItem returns null for a missing key, and that becomes default(T): null, or zero for value
    // types. Stored text that is not valid JSON for T throws here.
    var jsonValue = await jsRuntime.InvokeAsync<string>("localStorage.getItem", key);

    if (jsonValue == null)
      return default(T);

    return System.Text.Json.JsonSerializer.Deserialize<T>(jsonValue);
  }

  public async Task RemoveAsync(string key)
  {
    await jsRuntime.InvokeVoidAsync("localStorage.removeItem", key);
  }

  public async Task ClearAsync()
  {
    await jsRuntime.InvokeVoidAsync("localStorage.clear");
  }
}
