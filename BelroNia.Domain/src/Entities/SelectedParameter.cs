/*
 * Marks one parameter as selected, with an optional display order and an optional identifier flag,
 * both nullable.
 */
namespace BelroNia.Domain.Entities
{
    public class SelectedParameter
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public int? Order { get; set; }
        public bool? IsIdentifier { get; set; }
        public int ParameterId { get; set; }
        public Parameter? Parameter { get; set; } = null;

    }





}
