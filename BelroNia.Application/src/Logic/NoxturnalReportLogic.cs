/*
 * Declares an empty class with only a parameterless constructor.
 */
using BelroNia.Application.Interfaces;

namespace BelroNia.Application.Logic
{
    public class NoxturnalReportLogic
    {
        public NoxturnalReportLogic()
        {
        }
    }

}
