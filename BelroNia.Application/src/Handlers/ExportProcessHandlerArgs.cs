/*
 * Argument object that carries a single integer named Process.
 */
namespace BelroNia.Application.Handlers;

public class ExportProcessHandlerArgs
{
    public int Process { get; set; }
}
