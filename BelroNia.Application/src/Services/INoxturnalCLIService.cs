/*
 * Contract that runs a Noxturnal command-line request and returns a view model, or opens a study
 * in Noxturnal.
 */
using BelroNia.Application.Models;
using BelroNia.Application.ViewModels;

namespace BelroNia.Application.Services
{
    public interface INoxturnalCLIService :IDisposable
    {
        Task<NoxturnalCLIViewModel> CommandCLIHandler(NoxturnalCLIModel model);
        void OpenStudyInNoxturnal(string path);
    }
}
