/*
 * Writes comma-separated lines to a UTF-8 file, overwriting it when the writer is created. The
 * header and the rows go through the same escaping. SaveAsync only flushes the stream, and Dispose
 * closes it.
 */
using System.Text;
using BelroNia.Application.Interfaces;

namespace BelroNia.Application.Logic.ExportLogic
{
    public class CSVExportWriter : IExportWriter
    {
        private readonly StreamWriter _writer;

        public CSVExportWriter(string filePath)
        {
            // With Encoding.UTF8, StreamWriter puts a byte order mark at the start of the file.
            _writer = new StreamWriter(filePath,
                append: false,
                encoding: Encoding.UTF8);
        }

        public async Task WriteHeaderAsync(IEnumerable<string> headerColumns)
        {
            await _writer.WriteLineAsync(string.Join(",", headerColumns.Select(EscapeCsv)));
        }

        public async Task WriteRowAsync(IEnumerable<string> rowValues)
        {
            // Each escaped row is also echoed to the console before it is written to the file.
            Console.WriteLine(string.Join(",", rowValues.Select(EscapeCsv)));
            await _writer.WriteLineAsync(string.Join(",", rowValues.Select(EscapeCsv)));
        }

        public async Task SaveAsync()
        {
            await _writer.FlushAsync();
        }

        public void Dispose() => _writer?.Dispose();

        /// <summary>
        /// Null or empty input gives an empty field. Text containing a comma, quote, CR or LF is
        /// wrapped in quotes with its inner quotes doubled, so a"b,c becomes "a""b,c".
        /// </summary>
        private static string EscapeCsv(string input)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            if (input.Contains(",") || input.Contains("\"") || input.Contains("\n") || input.Contains("\r"))
            {
                input = input.Replace("\"", "\"\"");
                return $"\"{input}\"";
            }

            return input;
        }
    }
}
