/*
 * Reads rows of .xlsx sheets for a query, lists a sheet's columns, picks .xlsx files from a folder
 * and writes rows to a workbook, all through EPPlus. ReadExcel and ReadColumns both go through
 * Open and GetSheet. ReadExcel turns each cell into a value with GetCellValue and hands each row
 * to the caller's delegate, either collecting the items or streaming them to a
 * MemoryOptimizationCallback. Read errors go to ShowErrorMessage, which shows a message box or
 * throws a new exception prefixed with the file name. ExportFile is separate and writes rows into
 * a new file or a copy of a template.
 */
using OfficeOpenXml;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Makes one item from one sheet row, with the file's read state and the row's 0-based
    /// position among the data rows.
    /// </summary>
    public delegate T Func_ExcelRowToItem<T>(ExcelRow row, ReadExcelProcessInfo processInfo, int line, ColumnDataManager columnDataManager);

    /// <summary>
    /// The .xlsx counterpart of CSVHelper (read through EPPlus). Row indexes are 1-based sheet
    /// rows, -1 meaning not set; without a column count the first row read is the header.
    /// </summary>
    public static class ExcelHelper
    {
        /// <summary>
        /// When isShowMsgBox is false, the new exception carries only the file name and message, so
        /// callers of ReadExcel and ReadColumns lose the original exception type and stack.
        /// </summary>
        private static void ShowErrorMessage(bool isShowMsgBox, string filePath, string msg)
        {
            if (isShowMsgBox) MessageBox.Show(Path.GetFileName(filePath) + ": " + msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            else throw new Exception(Path.GetFileName(filePath) + ": " + msg);
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be read while another program still has it open. Load
        /// runs before the using block closes the stream, and the caller owns and disposes the
        /// returned package.
        /// </summary>
        private static ExcelPackage Open(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var package = new ExcelPackage();
                package.Load(stream);
                return package;
            }
        }

        private static ExcelWorksheet GetSheet(ExcelPackage package, string sheetName)
        {
            // An empty sheet name takes the first sheet. A name that is not found gives null, and
            // the exception below reaches the caller's catch.
            var sheet = string.IsNullOrEmpty(sheetName) ? package.Workbook.Worksheets.FirstOrDefault() : package.Workbook.Worksheets[sheetName];
            if (sheet == null)
            {
                throw new Exception("Not found sheet " + sheetName);
            }
            return sheet;
        }

        /// <summary>
        /// Numbers shown with a date format come back as DateTime.
        /// </summary>
        private static object GetCellValue(ExcelRange cell)
        {
            object value = cell.Value;
            if (value is double number)
            {
                int formatId = cell.Style.Numberformat.NumFmtID;
                // Lowercasing the format lets a custom format such as "DD/MM/YYYY" match "dd". A
                // cell holding 45000.5 with format "yyyy-mm-dd hh:mm" becomes
                // DateTime.FromOADate(45000.5), noon of that day. With "0.00" or "mm:ss" it stays
                // a double, because neither format contains yy, dd or h:mm and no tested id
                // matches.
                string format = cell.Style.Numberformat.Format.ToLower();
                if ((formatId >= 14 && formatId <= 22) || (formatId >= 45 && formatId <= 47) || format.Contains("yy") || format.Contains("dd") || format.Contains("h:mm"))
                {
                    return DateTime.FromOADate(number);
                }
            }
            return value;
        }

        public static List<QueryServiceInfomation.RowInfo> ReadExcel(QueryServiceInfomation queryService, ColumnDataManager columnDataManager, string filePath, string sheetName, int fileEncoding, Dictionary<string, string> requiredColumns, Dictionary<int, ColumnImportInfo> supportColumns, MemoryOptimizationCallback callback, Func_ExcelRowToItem<QueryServiceInfomation.RowInfo> func, int startRowIndex, int endRowIndex, int totalColumn, Action<string> onBeforeReadRow = null, bool isShowMsgBox = true)
        {
            var items = new List<QueryServiceInfomation.RowInfo>();
            try
            {
                using (var package = Open(filePath))
                {
                    var sheet = GetSheet(package, sheetName);
                    // Maps each 1-based column key to its 0-based slot in CellValues, so key 3
                    // maps to 2.
                    var processInfo = new ReadExcelProcessInfo()
                    {
                        FileName = Path.GetFileName(filePath),
                        SheetName = sheet.Name,
                        IsFoundFirstRow = true,
                        SupportColumnsIndex = supportColumns.Keys.ToDictionary(x => x, x => x - 1),
                        SupportColumnsInfo = supportColumns
                    };

                    // A null Dimension means an empty sheet: firstRow 1 and lastRow 0, so the loop
                    // never runs. For a used range of rows 1–50 with startRowIndex -1 and
                    // endRowIndex 100, firstRow is 1 and lastRow is clamped to 50.
                    int firstRow = sheet.Dimension == null ? 1 : (startRowIndex > 0 ? startRowIndex : sheet.Dimension.Start.Row);
                    int lastRow = sheet.Dimension == null ? 0 : (endRowIndex > 0 ? Math.Min(endRowIndex, sheet.Dimension.End.Row) : sheet.Dimension.End.Row);
                    int numberOfCol = totalColumn;
                    // Header mode: the column count is the used range's last column, and firstRow
                    // moves past the header row. With data starting on row 1, reading begins at
                    // row 2.
                    if (numberOfCol == -1)
                    {
                        numberOfCol = sheet.Dimension == null ? 0 : sheet.Dimension.End.Column;
                        firstRow++;
                    }

                    // beforeSync is told whether any row is in range. A false answer makes
                    // ReadExcel return null instead of a list, and the using block still disposes
                    // the package.
                    if (callback != null && !callback.beforeSync(true, firstRow <= lastRow))
                    {
                        return null;
                    }
                    // line counts only non-blank rows given to func, including those for which
                    // func returns null. It is both the row's data position and the count passed
                    // to afterSync.
                    int line = 0;
                    for (int rowIndex = firstRow; rowIndex <= lastRow; rowIndex++)
                    {
                        if (queryService != null && !queryService.IsRunning)
                        {
                            break;
                        }
                        // When totalColumn exceeds the used range, the extra cells read as null.
                        // Sheet columns are 1-based, hence j + 1.
                        var row = new ExcelRow() { CellValues = new object[numberOfCol] };
                        for (int j = 0; j < numberOfCol; j++)
                        {
                            row.CellValues[j] = GetCellValue(sheet.Cells[rowIndex, j + 1]);
                        }
                        // Rows with no value at all (formatting only) are skipped.
                        if (row.CellValues.All(x => x == null || x.ToString().Trim() == ""))
                        {
                            continue;
                        }
                        var item = func(row, processInfo, line, columnDataManager);
                        line++;
                        if (item == null)
                        {
                            continue;
                        }
                        // In callback mode each item is synced and then released, so the returned
                        // list stays empty.
                        if (callback != null)
                        {
                            callback.syncItem(item);
                            callback.releaseItem?.Invoke(item);
                        }
                        else
                        {
                            items.Add(item);
                        }
                    }
                    callback?.afterSync(line);
                }
            }
            catch (Exception ex)
            {
                // With a message box, the items collected before the error are still returned.
                // Otherwise the error is thrown.
                ShowErrorMessage(isShowMsgBox, filePath, ex.Message);
            }
            return items;
        }

        /// <summary>
        /// The columns of the sheet in CSVHelper.ReadColumns' table: the header row's names, or
        /// 1 to totalColumns without a header.
        /// </summary>
        public static DataTable ReadColumns(string filePath, string sheetName, int fileEncoding, int startRowIndex, int totalColumns, bool isShowMsgBox)
        {
            var columnTable = new DataTable();
            columnTable.Columns.Add("INDEX", typeof(string));
            columnTable.Columns.Add("COLUMN_NAME", typeof(string));
            columnTable.Columns.Add("DATA_TYPE", typeof(string));
            columnTable.Columns.Add("IS_NULLABLE", typeof(string));
            columnTable.Columns.Add("ALLOW_CHANGE_NAME", typeof(string));
            columnTable.Columns.Add("BYTESIZE", typeof(string));
            try
            {
                var names = new List<string>();
                // The header row is startRowIndex or the first used row. Cells are read by their
                // displayed Text, and a blank header cell is named by its column number, so "Id",
                // "", "Name" gives Id, 2, Name.
                if (totalColumns == -1)
                {
                    using (var package = Open(filePath))
                    {
                        var sheet = GetSheet(package, sheetName);
                        if (sheet.Dimension != null)
                        {
                            int headerRow = startRowIndex > 0 ? startRowIndex : sheet.Dimension.Start.Row;
                            for (int j = 1; j <= sheet.Dimension.End.Column; j++)
                            {
                                string name = sheet.Cells[headerRow, j].Text.Trim();
                                names.Add(string.IsNullOrEmpty(name) ? j.ToString() : name);
                            }
                        }
                    }
                }
                else
                {
                    for (int j = 1; j <= totalColumns; j++)
                    {
                        names.Add(j.ToString());
                    }
                }
                for (int i = 0; i < names.Count; i++)
                {
                    DataRow row = columnTable.NewRow();
                    row["INDEX"] = (i + 1).ToString();
                    row["COLUMN_NAME"] = names[i];
                    row["DATA_TYPE"] = "string";
                    row["IS_NULLABLE"] = true.ToString();
                    // Only numbered columns are marked as renamable; header-named columns leave
                    // ALLOW_CHANGE_NAME as DBNull.
                    if (totalColumns != -1)
                    {
                        row["ALLOW_CHANGE_NAME"] = "1";
                    }
                    columnTable.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                // On error, the table returned holds the rows added before the failure, possibly
                // none.
                ShowErrorMessage(isShowMsgBox, filePath, ex.Message);
            }
            return columnTable;
        }

        /// <summary>
        /// The .xlsx files of the folder, chosen and sorted as CSVHelper.GetAllFileOnFolder does
        /// for .csv and .txt files.
        /// </summary>
        public static string[] GetAllFileOnFolder(string rootFilePath, int sortFileBy, int folderLevel, bool equalsFileName, bool enableFilterName, string filterName, out string folderPath)
        {
            folderPath = CSVHelper.GetRootFolderPathByLevel(rootFilePath, folderLevel);
            // Any positive folderLevel searches every subfolder of the chosen root, not only that
            // many levels deep.
            var searchOption = folderLevel > 0 ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            IEnumerable<string> files;
            if (equalsFileName)
            {
                string fileName = Path.GetFileName(rootFilePath);
                // Keeps files in any searched folder whose name equals rootFilePath's name,
                // ignoring case.
                files = Directory.GetFiles(folderPath, "*.*", searchOption).Where(x => Path.GetFileName(x).Equals(fileName, StringComparison.OrdinalIgnoreCase));
            }
            else if (enableFilterName)
            {
                string folder = folderPath;
                // Each ';'-separated pattern is searched separately and the results are
                // concatenated, so a file matching two patterns is listed twice.
                files = CSVHelper.GetFormattedFilterFileName(filterName.Trim()).Split(';').SelectMany(x => Directory.GetFiles(folder, x, searchOption));
            }
            else
            {
                files = Directory.GetFiles(folderPath, "*.*", searchOption);
            }
            // Only .xlsx files are kept whatever the patterns allow. The path order here is the
            // result when sortFileBy is not 0, 1 or 2.
            var allFiles = files.Where(x => x.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)).OrderBy(x => x).ToArray();

            if (sortFileBy == 0)
            {
                Array.Sort(allFiles, new MyComparer());
            }
            else if (sortFileBy == 1)
            {
                // sortFileBy 1 orders by creation time and 2 by last write time, oldest first.
                allFiles = allFiles.OrderBy(x => new FileInfo(x).CreationTime).ToArray();
            }
            else if (sortFileBy == 2)
            {
                allFiles = allFiles.OrderBy(x => new FileInfo(x).LastWriteTime).ToArray();
            }
            return allFiles;
        }

        /// <summary>
        /// Writes the rows into sheetName (the first sheet, or a new one) from startRowIndex, on a
        /// copy of the template when one exists; the header comes from the first row's keys. With
        /// isExportEmpty only the header is written.
        /// </summary>
        public static string ExportFile(string root, string fileName, string sheetName, string extFile, int startRowIndex, int fileEncoding, bool exportHeader, string templatePath, bool isExportEmpty, List<Dictionary<string, object>> data, Action<bool, string> log)
        {
            // Null data, or empty data without isExportEmpty, writes nothing and returns an empty
            // string instead of a path.
            if (data == null || (!isExportEmpty && data.Count == 0))
            {
                log(false, "No data to export");
                return string.Empty;
            }
            if (string.IsNullOrEmpty(extFile)) extFile = "*.xlsx";
            string path = CSVHelper.GetExportFilePath(root, fileName, extFile);
            log(false, string.Format("Start export {0} items to file {1}", data.Count, path));

            // Columns come from the first row's keys only. Keys that appear only in later rows are
            // not written, and a missing key writes a null cell because TryGetValue sets value to
            // null.
            var columns = data.Count > 0 ? data[0].Keys.ToList() : new List<string>();
            bool hasTemplate = !string.IsNullOrEmpty(templatePath) && File.Exists(templatePath);
            // With a template, the new package for path starts from the template's content, and
            // Save writes to path, leaving the template file untouched.
            using (var package = hasTemplate ? new ExcelPackage(new FileInfo(path), new FileInfo(templatePath)) : new ExcelPackage(new FileInfo(path)))
            {
                // A named sheet that is missing is added, as is a first sheet when the workbook
                // has none.
                var sheet = (string.IsNullOrEmpty(sheetName) ? package.Workbook.Worksheets.FirstOrDefault() : package.Workbook.Worksheets[sheetName])
                    ?? package.Workbook.Worksheets.Add(string.IsNullOrEmpty(sheetName) ? "Sheet1" : sheetName);
                // startRowIndex 5 with a header puts the header on row 5 and the data from row 6;
                // zero or less starts at row 1.
                int rowIndex = startRowIndex > 0 ? startRowIndex : 1;
                if (exportHeader)
                {
                    for (int j = 0; j < columns.Count; j++)
                    {
                        sheet.Cells[rowIndex, j + 1].Value = columns[j];
                    }
                    rowIndex++;
                }
                // Clearing empties the caller's own list, so it is empty after the call.
                if (isExportEmpty) data.Clear();
                foreach (var item in data)
                {
                    for (int j = 0; j < columns.Count; j++)
                    {
                        item.TryGetValue(columns[j], out object value);
                        var cell = sheet.Cells[rowIndex, j + 1];
                        cell.Value = value;
                        if (value is DateTime)
                        {
                            // Without this format the DateTime would show as a bare serial number
                            // in the sheet.
                            cell.Style.Numberformat.Format = "yyyy-mm-dd hh:mm:ss";
                        }
                    }
                    rowIndex++;
                }
                package.Save();
            }
            log(false, $"Export successful file: {path}");
            return path;
        }
    }
}
