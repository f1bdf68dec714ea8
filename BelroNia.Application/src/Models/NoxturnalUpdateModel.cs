/*
 * Holds a callback method code, a command string and a success flag.
 */
namespace BelroNia.Application.Models;

public class NoxturnalUpdateModel
{
    public int CallbackMethod { get; set; }
    public string Command { get; set; } = string.Empty;
    public bool Success { get; set; }
}
