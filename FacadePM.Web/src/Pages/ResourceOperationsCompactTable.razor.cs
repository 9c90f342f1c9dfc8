/*
 * Holds the table's inputs and formatting helpers, turning quantities, optional dates and warning
 * counts into display text and building a one-cell placeholder row.
 */
namespace FacadePM.Web.Components.Pages;

using FacadePM.Application.Resources;
using Microsoft.AspNetCore.Components;

public partial class ResourceOperationsCompactTable
{
    [Parameter,EditorRequired] public string View { get; set; } = "Capacity";
    [Parameter] public ActivityResourceOperationsPanelModel? Panel { get; set; }
    [Parameter] public ActivityResourcePlanningPanelModel? Planning { get; set; }
    /// <summary>
    /// The "0.##" format keeps at most two decimals, so 1.50 shows as "1.5" and 3.00 as "3".
    /// </summary>
    private static string Quantity(decimal value) => value.ToString("0.##");
    /// <summary>
    /// A null date shows a dash.
    /// </summary>
    private static string Date(DateOnly? value) => value?.ToString() ?? "–";
    /// <summary>
    /// Zero gives "OK", one gives "1 warning" and two gives "2 warnings".
    /// </summary>
    private static string Warnings(int count) => count == 0 ? "OK" : $"{count} warning{(count==1?string.Empty:"s")}";
    private static RenderFragment EmptyRow(int columns, string message) => builder =>
    {
        // The colspan stretches the single message cell across the given number of columns.
        builder.OpenElement(0, "tr"); builder.OpenElement(1, "td"); builder.AddAttribute(2, "colspan", columns); builder.AddAttribute(3, "class", "resource-empty-cell"); builder.AddContent(4, message); builder.CloseElement(); builder.CloseElement();
    };
}
