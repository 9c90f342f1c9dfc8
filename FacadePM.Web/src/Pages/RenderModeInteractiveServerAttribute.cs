using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FacadePM.Web.Components.Pages;

/// <summary>
/// Puts a hand-built page into interactive server rendering, as @rendermode InteractiveServer does
/// for a .razor page.
/// </summary>
public sealed class RenderModeInteractiveServerAttribute : RenderModeAttribute
{
    public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
}
