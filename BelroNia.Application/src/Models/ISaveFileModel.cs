/*
 * Save-file settings: title, extension and default path.
 */
namespace BelroNia.Application.Models
{
    public interface ISaveFileModel
    {
        string Title { get; set; }
        string Ext { get; set; }
        string DefaultPath { get; set; }
    }
}
