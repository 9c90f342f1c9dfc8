/*
 * Renders a sign-in page whose plain HTML form posts the user name, password and a hidden
 * returnUrl back to /login. The credentials are checked elsewhere, not in this component.
 * OnInitialized reads the current URL's query before the first render: returnUrl passes through to
 * the hidden field, and an error key turns on the failure message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace FacadePM.Web.Components.Pages;

[AllowAnonymous]
[Route("/login")]
public class Login : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Stays "/" when the query has no returnUrl or only whitespace, e.g. ?returnUrl=%20.
    /// </summary>
    private string returnUrl = "/";
    private bool hasError;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals, so renders line up when the error paragraph
        // comes and goes.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Sign in — FacadePM");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4,
            "<header class=\"page-header\"><div><h1>Sign in</h1>\n        <p>Use a local FacadePM account.</p></div></header>");

        // True for any value of error, even ?error=0 or a bare ?error.
        if (hasError)
        {
            builder.AddMarkupContent(5, "<p class=\"validation-summary\">Invalid user name or password.</p>");
        }

        builder.OpenElement(6, "section");
        builder.AddAttribute(7, "class", "summary-panel");

        // No submit handler is attached, so the browser itself sends this form.
        builder.OpenElement(8, "form");
        builder.AddAttribute(9, "method", "post");
        builder.AddAttribute(10, "action", "/login");
        builder.AddAttribute(11, "class", "form-panel");

        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "type", "hidden");
        builder.AddAttribute(14, "name", "returnUrl");
        builder.AddAttribute(15, "value", returnUrl);
        builder.CloseElement();

        builder.AddMarkupContent(16, "\n        ");
        builder.AddMarkupContent(17,
            "<label>User name <input name=\"userName\" autocomplete=\"username\"></label>\n        ");
        builder.AddMarkupContent(18,
            "<label>Password <input name=\"password\" type=\"password\" autocomplete=\"current-password\"></label>\n        ");
        builder.AddMarkupContent(19,
            "<div class=\"form-actions\"><button type=\"submit\">Sign in</button></div>");

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Navigation.Uri is a string, and this turns it into a Uri whose Query can be parsed.
        var uri = Navigation.ToAbsoluteUri(Navigation.Uri);
        var query = QueryHelpers.ParseQuery(uri.Query);

        if (query.TryGetValue("returnUrl", out var requestedReturnUrl)
            && !string.IsNullOrWhiteSpace(requestedReturnUrl))
        {
            // StringValues.ToString joins repeated keys with commas, so ?returnUrl=/a&returnUrl=/b
            // gives "/a,/b".
            returnUrl = requestedReturnUrl.ToString();
        }

        hasError = query.ContainsKey("error");
    }
}
