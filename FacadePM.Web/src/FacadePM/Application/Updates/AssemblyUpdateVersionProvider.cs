using System.Reflection;

namespace FacadePM.Application.Updates;

/// <summary>
/// The installed version is the web assembly's informational version without its "+build" suffix;
/// "0.1.0-local-preview" when the assembly carries none.
/// </summary>
public sealed class AssemblyUpdateVersionProvider : IUpdateVersionProvider
{
    public const string FallbackVersion = "0.1.0-local-preview";

    public Task<string> GetCurrentVersionAsync()
    {
        var version = typeof(AssemblyUpdateVersionProvider).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0].Trim();
        return Task.FromResult(string.IsNullOrEmpty(version) ? FallbackVersion : version);
    }
}
