/*
 * Names the column to sort on by its Id and whether to sort descending.
 */
namespace BelroNia.Application.ViewModels
{
    public class SortColumn
    {
        public int Id { get; set; }
        public bool Desc { get; set; }
    }
}
