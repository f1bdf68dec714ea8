/*
 * Holds an imported preset: a name, an optional description and Data as a raw string.
 */
namespace BelroNia.Application.Models;

public class PresetImportModel
{
    public string Name { get; set; }
    public string? Description { get; set; }
    public string Data { get; set; }
}
