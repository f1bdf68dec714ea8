/*
 * Implements ILogic with no members besides a parameterless constructor.
 */
namespace BelroNia.Application.Logic
{
    public class Logic : ILogic
    {
        public Logic()
        {

        }
    }
}
