/*
 * Holds a filter value string (empty by default), an Id and an integer option.
 */
namespace BelroNia.Application.Models;

public class FiltersModel
{
    public string Value { get; set; } = "";
    public int Id { get; set; }
    public int Option { get; set; }
}
