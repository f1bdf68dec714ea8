/*
 * Holds an item's index before a change and its index after it.
 */
namespace BelroNia.Application.ViewModels
{
    public class ChangeIndexViewModel
    {
        public int PreviousIndex { get; set; }
        public int CurrentIndex { get; set; }
    }
}
