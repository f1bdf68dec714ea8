/*
 * An empty class with no members, so it carries no data as written.
 */
namespace BelroNia.Application.Models;

public class ExportDataModel
{
}
