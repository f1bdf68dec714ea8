/*
 * Internal shape of an exported preset: a name plus a data string.
 */
namespace BelroNia.Application.Interfaces
{
    internal interface IPresetExport
    {
        string Name { get; set; }

        string Data { get; set; }
    }
}
