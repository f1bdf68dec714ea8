/*
 * Holds the title and message for an error box, both empty by default.
 */
namespace BelroNia.Application.Models;

public class ErrorBoxModel
{
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
