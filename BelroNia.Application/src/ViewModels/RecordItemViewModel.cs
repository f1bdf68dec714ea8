/*
 * Pairs an id with a value, both held as strings.
 */
namespace BelroNia.Application.ViewModels
{
    public class RecordItemViewModel
    {
        public string Id { get; set; }
        public string Value { get; set; }
    }
}
