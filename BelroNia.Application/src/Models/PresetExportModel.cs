/*
 * Holds the path and Id of a preset export; Path defaults to empty.
 */
namespace BelroNia.Application.Models;

public class PresetExportModel
{
    public string Path { get; set; } = string.Empty;

    public int Id { get; set; }
}
