/*
 * Builds a ClosedXML workbook in memory with one worksheet and writes it to disk only in
 * SaveAsync. WriteHeaderAsync is expected first: it fills row 1 and records the column count used
 * by row striping and by the auto filter. Each WriteRowAsync call fills the next row. SaveAsync
 * then adds the filter, freezes panes, sizes columns and saves the file.
 */
using ClosedXML.Excel;
using BelroNia.Application.Interfaces;

namespace BelroNia.Application.Logic.ExportLogic;

public class ExcelExportWriter : IExportWriter
{
    private readonly string _outputPath;
    private readonly XLWorkbook _workbook;
    private readonly IXLWorksheet _worksheet;
    private int _currentRow;
    private int _headerColumnCount;

    public ExcelExportWriter(string outputPath)
    {
        _outputPath = outputPath;
        _workbook = new XLWorkbook();
        _worksheet = _workbook.Worksheets.Add("BelroNia");
        _currentRow = 1;
    }

    public Task WriteHeaderAsync(IEnumerable<string> headerColumns)
    {
        var colIndex = 1;
        foreach (var header in headerColumns)
        {
            _worksheet.Cell(_currentRow, colIndex).Value = header;
            colIndex++;
        }

        // The header width is stored here. Striping and the auto filter use this width, not the
        // number of values in each row.
        _headerColumnCount = colIndex - 1;
        _currentRow++;
        return Task.CompletedTask;
    }

    public Task WriteRowAsync(IEnumerable<string> rowValues)
    {
        var colIndex = 1;
        foreach (var value in rowValues)
        {
            _worksheet.Cell(_currentRow, colIndex).Value = value;
            colIndex++;
        }

        // Zebra striping
        if (_currentRow % 2 == 0)
        {
            // The header takes row 1, so the first, third and later odd data rows land on even
            // sheet rows and are shaded. The shading spans only the header columns.
            _worksheet.Range(_currentRow, 1, _currentRow, _headerColumnCount).Style.Fill.BackgroundColor =
                XLColor.LightGray;
        }

        _currentRow++;
        return Task.CompletedTask;
    }

    public Task SaveAsync()
    {
        // The auto filter sits on the header row. Freezing row 1 and column 1 keeps the headers
        // and the first column visible while scrolling.
        _worksheet.Range(1, 1, 1, _headerColumnCount).SetAutoFilter();
        _worksheet.SheetView.FreezeRows(1);
        _worksheet.SheetView.FreezeColumns(1);
        // Runs after all cells are filled, so the column widths reflect the final content.
        _worksheet.Columns().AdjustToContents();
        _workbook.SaveAs(_outputPath);
        return Task.CompletedTask;
    }

    public void Dispose() => _workbook?.Dispose();
}
