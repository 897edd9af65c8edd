/*
 * Immutable record holding four integers, compared by value.
 */
namespace VelteVan.Core.Models
{
    public sealed record DiagnosticsTracker(int ColHighlight, int ColLowlight, int RowHighlight, int RowLowlight);
}
