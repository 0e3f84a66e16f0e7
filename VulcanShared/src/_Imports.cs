/*
 * Imports HTTP, Blazor component, routing, forms, web and JS-interop namespaces; the class has
 * only an empty Execute.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VulcanShared;

namespace VulcanShared
{
  public class _Imports
  {
    protected void Execute()
    {
    }
  }
}
