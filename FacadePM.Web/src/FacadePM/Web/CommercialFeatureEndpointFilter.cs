using FacadePM.Application.Admin;

namespace FacadePM.Web;

/// <summary>
/// Lets an endpoint run only while the licence enables its feature; otherwise answers 403.
/// </summary>
public sealed class CommercialFeatureEndpointFilter(string featureKey) : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var licenceService = context.HttpContext.RequestServices.GetRequiredService<ApplicationLicenceService>();
        if (!await licenceService.HasFeatureAsync(featureKey))
            return Results.Json(new { error = $"The feature {featureKey} is not licensed." }, statusCode: StatusCodes.Status403Forbidden);
        return await next(context);
    }
}
