namespace FacadePM.Application.Updates;

/// <summary>A desktop-client failure whose SafeMessage may be shown to the administrator.</summary>
public sealed class FacadeOpsDesktopClientException(string safeMessage, Exception? innerException = null)
    : Exception(safeMessage, innerException)
{
    public string SafeMessage { get; } = safeMessage;
}
