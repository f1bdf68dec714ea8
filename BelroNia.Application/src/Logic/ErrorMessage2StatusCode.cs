/*
 * Maps pipe-separated error messages to numeric codes. Each code in ErrorSequence lists substrings
 * that the message's first segments must contain, one per segment, in order. The first code whose
 * substrings all match wins, and 603 is the fallback. Errors supplies text for each code through
 * the indexer. The convert methods build one line per record from the same matching.
 */
using BelroNia.Application.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BelroNia.Application.Logic
{
    public class ErrorMessage2StatusCode : IErrorMessage2StatusCode
    {
        readonly string Seperator = "|";
        /// <summary>
        /// Codes are tried in the order their keys are enumerated. "Task: Open Recording | Time
        /// Out" fails 600 at "Fail" and matches 601. "Time Out" alone fails 600 and 601 at the
        /// first segment and matches 6010.
        /// </summary>
        readonly Dictionary<int, List<string>> ErrorSequence = new Dictionary<int, List<string>>()
        {
            {600,new() {"Task: Open Recording" , "Fail"} },
            {601, new(){"Task: Open Recording", "Time Out"}},
            {6010, new(){ "Time Out" }},
            {602, new(){"Error: Code=0, Comment=Object reference not set to an instance of an object.,"}},
        };

        readonly Dictionary<int, string> Errors = new Dictionary<int, string>
        {
            {600, "Directory does not contain recording files"   },
            {601, "Timed Out: It's possible that the Noxturnal study is locked, you need to close the study in Noxturnal if it's already open if not you need to open it in Noxturnal and close again."},
            {6010, "Timed Out: It's possible that the Noxturnal study is locked, you need to close the study in Noxturnal if it's already open if not you need to open it in Noxturnal and close again." },
            {602, "Noxturnal Cannot open config" },
            {603, "No information" },

        };
        /// <summary>
        /// A code with no entry throws KeyNotFoundException. The fallback 603 has text.
        /// </summary>
        public string this[int index] => Errors[index];

        public ErrorMessage2StatusCode()
        {

        }

        public int GetErrorCodeFromMessage(string errorMessage)
        {
            try
            {
                Console.WriteLine(errorMessage);
                // A null message throws here, and the catch turns that into 603.
                string[] errorSequenceArray = errorMessage.Split(Seperator);
                List<int> errorCodes = new List<int>(ErrorSequence.Keys);
                for (int i = 0; i < errorCodes.Count; i++)
                {
                    for (int j = 0; j < ErrorSequence[errorCodes[i]].Count; j++)
                    {
                        if (errorSequenceArray.Length > j)
                        {
                            if (errorSequenceArray[j].Contains(ErrorSequence[errorCodes[i]][j]))
                            {
                                if (j == ErrorSequence[errorCodes[i]].Count - 1)
                                {
                                    return errorCodes[i];
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                return 603;
            }
            catch (Exception)
            {
                return 603;
            }
        }

        /// <summary>
        /// Uses the same matching with no try, so a null message throws. Example: "Record: 12 has
        /// Error Status 601". An unmatched message is appended as it is.
        /// </summary>
        public string ConvertErrorMessage(string errorMessage, string recordId)
        {
            var errorSequenceArray = errorMessage.Split(Seperator);
            var errorCodes = new List<int>(ErrorSequence.Keys);
            for (int i = 0; i < errorCodes.Count; i++)
            {
                for (int j = 0; j < ErrorSequence[errorCodes[i]].Count(); j++)
                {
                    if (errorSequenceArray.Length > j && errorSequenceArray[j].Contains(ErrorSequence[errorCodes[i]][j]))
                    {
                        if (j == ErrorSequence[errorCodes[i]].Count() - 1)
                        {
                            return $"Record: {recordId} has Error Status {errorCodes[i]}";
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            return $"Record: {recordId} has error " + errorMessage;
        }

        public string ConvertListOfErrorMessage(List<ErrorMessageModel> model)
        {
            string messages = "";
            for (int i = 0; i < model.Count(); i++)
            {
                // Replaces a null Message on the caller's own model before converting it.
                if (model[i].Message == null)
                {
                    model[i].Message = "null";
                }

                messages += ConvertErrorMessage(model[i].Message, model[i].Id) + "\r\n";
            }

            return messages;
        }

    }
}
