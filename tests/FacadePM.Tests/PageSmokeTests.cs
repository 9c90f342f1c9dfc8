using System.Net;
using System.Reflection;
using Microsoft.AspNetCore.Components;

namespace FacadePM.Tests;

public class PageSmokeTests(FacadePmFactory factory) : IClassFixture<FacadePmFactory>
{
    /// <summary>
    /// Every page of the program without route parameters, found as the router finds it.
    /// </summary>
    public static TheoryData<string> Routes()
    {
        var data = new TheoryData<string>();
        foreach (var template in typeof(Program).Assembly.GetTypes()
                     .Where(type => typeof(IComponent).IsAssignableFrom(type))
                     .SelectMany(type => type.GetCustomAttributes<RouteAttribute>())
                     .Select(route => route.Template)
                     .Where(template => !template.Contains('{') && template is not "/login" and not "/first-use")
                     .Distinct().Order())
            data.Add(template);
        return data;
    }

    [Theory]
    [MemberData(nameof(Routes))]
    public async Task EachPageOpensForTheAdministratorDuringTheTrial(string route)
    {
        var browser = await factory.SignInAsAdminAsync();
        var response = await browser.GetAsync(route);
        var html = await response.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The schedule builder is a full-width workspace without a heading; its project bar stands in.
        Assert.Contains(route == "/schedule-builder" ? "schedule-project-selector" : "<h1", html);
        Assert.DoesNotContain("Feature not licensed", route == "/feature-not-licensed" ? string.Empty : html);
    }
}
