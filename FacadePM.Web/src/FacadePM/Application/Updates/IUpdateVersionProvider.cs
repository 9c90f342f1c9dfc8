namespace FacadePM.Application.Updates;

public interface IUpdateVersionProvider
{
    Task<string> GetCurrentVersionAsync();
}
