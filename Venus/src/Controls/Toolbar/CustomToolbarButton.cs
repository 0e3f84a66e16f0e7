/*
 * Plain data holder for a button added to a toolbar from outside: an id, the fragment to render,
 * and where it goes relative to an existing command's id. The constructor copies each argument
 * into a settable property, and the standalone and ungrouped flags default to false.
 */
using WelreLio.Core;
using WelreLio.Sys.Logging;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Venus.Model;
using Venus.Services;

namespace Venus.Controls.Toolbar;

public class CustomToolbarButton
{
    public string Id { get; set; }
    public RenderFragment Content { get; set; }
    public string RelativeToCommandId { get; set; }
    public CustomButtonPosition Position { get; set; }
    public bool IsStandalone { get; set; }
    public bool IsUngrouped { get; set; }

    public CustomToolbarButton(string id, RenderFragment content, string relativeToCommandId,
        CustomButtonPosition position, bool isStandalone = false, bool isUngrouped = false)
    {
        Id = id;
        Content = content;
        RelativeToCommandId = relativeToCommandId;
        Position = position;
        IsStandalone = isStandalone;
        IsUngrouped = isUngrouped;
    }
}
