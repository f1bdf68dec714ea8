/*
 * Carries a question box's id, title, message, button labels and integer Method and Result values.
 */
namespace BelroNia.Electron.Models
{
    public class QuestionBoxModel
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string[] Buttons { get; set; }
        public int Method { get; set; }
        public int Result { get; set; }
        public QuestionBoxModel() { }
    }
}
