/*
 * Keeps user-facing titles and messages as static strings grouped by screen, so dialogs share the
 * same wording.
 */
using System.Threading.Tasks;

namespace BelroNia.Application.Constants
{
    /// <summary>
    /// Text constants for the UI.
    /// </summary>
    public class TextConstants
    {
        public TextConstants()
        {
        }

        #region ExportParameters

        public static readonly string Export_Question_Title = "Export";
        /// <summary>
        /// The message ties Yes to exporting all fields and No to the current layout, so code
        /// handling the dialog result must keep that mapping.
        /// </summary>
        public static readonly string Export_Question_Message = @"Select ""Yes"" if you want to export all existing fields. Select ""No"" if you want to export the current worklayout.";

        #endregion

        #region ProcessRecords

        public static readonly string ProcessRecords_Record_Opening = "Task: Open Recording";
        public static readonly string ProcessRecords_Another_Instance = "Another instance is already running.";

        #endregion
    }
}
