/*
 * Declares _Imports with only a protected Execute method that does nothing.
 */
namespace FacadePM.Web.Components;

public class _Imports
{
    protected void Execute()
    {
    }
}
