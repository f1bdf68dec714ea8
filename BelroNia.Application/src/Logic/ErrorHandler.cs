/*
 * Limits how often each error is shown. Errors with the same type name and message share a key. A
 * repeat within one second is only written to the console. Otherwise the time is recorded and the
 * shown text is chosen by exception type. The time table is static, so all instances share it.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;




namespace BelroNia.Application.Logic
{
    public class ErrorHandler
    {

        private const int ErrorThrottleInterval = 1; // Time in seconds between logging the same error
        private static readonly ConcurrentDictionary<string, DateTime> _lastErrorTimes = new ConcurrentDictionary<string, DateTime>();

        public void HandlingError(Exception ex)
        {
            // Create a unique key for this type of error
            var errorKey = GetErrorKey(ex);

            if (ShouldDisplayError(errorKey))
            {
                _lastErrorTimes[errorKey] = DateTime.UtcNow;


                // DbUpdateConcurrencyException derives from DbUpdateException, so the second test
                // alone would catch both.
                if (ex is DbUpdateConcurrencyException || ex is DbUpdateException)
                {
                    Console.WriteLine("No connection to SQL server");
                    ErrorBox("Database Error", "No connection to SQL server");
                }
                else if (ex is ArgumentException)
                {
                    Console.WriteLine("Connection string not set");
                    Serilog.Log.Error("Connection String is Missing", "Configure the connection to the database");

                    // Other argument errors are only logged and shown in no box.
                    if (ex.Message.Contains("Format of the initialization string"))
                    {
                        ErrorBox("Connection String Missing", "Configure the connection to the database");
                    }
                }
                else
                {
                    ErrorBox("Error Occurred", ex.Message);
                }
            }
            else
            {
                Console.WriteLine("Error suppressed: " + ex.Message);
            }
        }

        private string GetErrorKey(Exception ex)
        {
            return $"{ex.GetType().Name}:{ex.Message}";
        }

        private bool ShouldDisplayError(string errorKey)
        {
            DateTime lastLoggedTime;
            if (_lastErrorTimes.TryGetValue(errorKey, out lastLoggedTime))
            {
                var secondsSinceLastLog = (DateTime.UtcNow - lastLoggedTime).TotalSeconds;
                // The time is not refreshed when an error is suppressed. An error repeating every
                // 0.5 s shows at 0, is suppressed at 0.5 and shows at 1.0, so it appears every
                // other time.
                if (secondsSinceLastLog < ErrorThrottleInterval)
                {
                    return false; // Do not display this error
                }
            }
            return true;
        }

        private void ErrorBox(string title, string message)
        {
            Console.WriteLine($"[ERROR BOX] {title}: {message}");
        }
    }
}
