/*
 * Pairs an error message text with a string Id, both empty by default.
 */
namespace BelroNia.Application.Models;

public class ErrorMessageModel
{
    public string Id { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
