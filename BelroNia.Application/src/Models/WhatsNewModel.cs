/*
 * One entry of a what's-new list: a title, caption, badge text and source, all empty by default.
 */
namespace BelroNia.Application.Models;

public class WhatsNewModel
{
    public string Title { get; set; } = string.Empty;
    public string Caption { get; set; } = string.Empty;
    public string Badge { get; set; } = string.Empty;
    public string Src { get; set; } = string.Empty;
}
