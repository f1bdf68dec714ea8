/*
 * Holds a minimum and a maximum as strings, tagged with the integer id set at construction.
 */
namespace BelroNia.Application.ViewModels
{
    public class MinMaxViewModel
    {
        public MinMaxViewModel(int id)
        {
            Id = id;
        }
        public string Min { get; set; }
        public string Max { get; set; }
        public int Id { get; set; }
    }
}
