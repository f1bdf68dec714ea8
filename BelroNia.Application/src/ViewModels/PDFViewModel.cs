/*
 * Names a PDF and holds its file path.
 */
namespace BelroNia.Application.ViewModels
{
    public class PDFViewModel
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
