/*
 * Writes a DataTable to a file, replacing any file already at that path. The first line holds the
 * columns and each row then gets one line, with every field separated by SEPERATE_SYMBOL. Row
 * values go through quoting, and the writer is closed at the end.
 */
using System.Data;

namespace BelroNia.Application.Extensions;

public static class DataTableExtension
{
    /// <summary>
    /// Public and mutable, so changing it alters the separator for every later call in the process.
    /// </summary>
    public static string SEPERATE_SYMBOL = ";";

    /// <summary>
    /// Fields are separated with SEPERATE_SYMBOL, not commas. Values that contain a comma or
    /// SEPERATE_SYMBOL are quoted, with any inner quotes doubled.
    /// </summary>
    public static void ToCSV(this DataTable dtDataTable, string strFilePath)
    {
        var sw = new StreamWriter(strFilePath, false);

        int iColCount = dtDataTable.Columns.Count;
        for (var i = 0; i < iColCount; i++)
        {
            sw.Write(dtDataTable.Columns[i]);

            if (i < iColCount - 1)
                sw.Write(SEPERATE_SYMBOL);
        }

        sw.Write(sw.NewLine);

        foreach (DataRow dr in dtDataTable.Rows)
        {
            for (var i = 0; i < iColCount; i++)
            {
                // A DBNull value writes nothing, but the separator after it still follows, so
                // every line keeps the same number of fields.
                if (!Convert.IsDBNull(dr[i]))
                {
                    var strValue = dr[i].ToString();
                    if (strValue.Contains(',') || strValue.Contains(SEPERATE_SYMBOL))
                    {
                        // For example, a;b becomes "a;b" and x,"y" becomes "x,""y""".
                        strValue = string.Format("\"{0}\"", strValue.Replace("\"", "\"\""));
                        sw.Write(strValue);
                    }
                    else
                    {
                        sw.Write(dr[i].ToString());
                    }
                }

                if (i < iColCount - 1)
                    sw.Write(SEPERATE_SYMBOL);
            }

            sw.Write(sw.NewLine);
        }

        sw.Close();
    }
}
