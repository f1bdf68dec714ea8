/*
 * Both classes below carry file dialog settings through ISaveFileModel and share Title, Ext and
 * DefaultPath. The open dialog model adds a Buffer string, while the save model adds FilePath, an
 * Id and a Method code, the last two defaulting to zero.
 */
namespace BelroNia.Application.Models;

public class OpenSaveDialogModel : ISaveFileModel
{
    public string Title { get; set; } = string.Empty;

    public string Ext { get; set; } = string.Empty;

    public string DefaultPath { get; set; } = string.Empty;

    public string Buffer { get; set; } = string.Empty;
}

public class SaveFileModel : ISaveFileModel
{
    public string Title { get; set; } = string.Empty;

    public string Ext { get; set; } = string.Empty;

    public string DefaultPath { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public int Id { get; set; } = 0;
    public int Method { get; set; } = 0;
}
