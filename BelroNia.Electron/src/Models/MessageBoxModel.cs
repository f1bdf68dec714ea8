using ElectronNET.API.Entities;

namespace BelroNia.Electron.Models
{
    /// <summary>
    /// Title and Message are null until set; Result starts at 0.
    /// </summary>
    public class MessageBoxModel
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public MessageBoxType MessageType { get; set; }
        public int Result { get; set; }
    }
}
