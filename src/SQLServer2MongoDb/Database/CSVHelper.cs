using Microsoft.VisualBasic.FileIO;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SQLServer2MongoDb.Database
{
    public static class CSVHelper
    {
        static string excelOldVersionConnectionString;

        private static string FormatFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return string.Empty;

            if (fileName.Contains(";Data Source="))
            {
                int index = fileName.IndexOf(";Data Source=") + 13;
                int idxEnd = fileName.IndexOf(";Extended", index + 1);
                if (idxEnd != -1) fileName = fileName.Substring(index, idxEnd - index);
            }
            if (fileName.Contains("\\") || fileName.Contains("/"))
            {
                var idx = fileName.LastIndexOf("\\");
                if (idx == -1) idx = fileName.LastIndexOf("/");
                fileName = fileName.Substring(idx + 1);
            }
            return fileName;
        }

        private static void ShowMessage(bool isShowMsgBox, string fileName, string msg, params object[] list)
        {
            if (isShowMsgBox) MessageBox.Show(FormatFileName(fileName) + ": " + string.Format(msg, list));
            else throw new Exception(FormatFileName(fileName) + ": " + string.Format(msg, list));
        }

        private static void ShowErrorMessage(bool isShowMsgBox, string fileName, string msg, params object[] list)
        {
            if (isShowMsgBox) MessageBox.Show(FormatFileName(fileName) + ": " + string.Format(msg, list), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            else throw new Exception(FormatFileName(fileName) + ": " + string.Format(msg, list));
        }

        public static FileStream GetConnection(FileInfo file)
        {
            return new FileStream(file.FullName, FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
        }

        public static int GetEncodingCodePage(int fileEncoding)
        {
            switch (fileEncoding)
            {
                case 0: return 65001; // UTF8 default
                case 1: return 1200;
                case 2: return 1104;
                case 3: return 10001;
                default: return 65001; // UTF8 default
            }
        }

        private static string GetExcelTempPath(string filePath, bool isShowMsgBox)
        {
            return filePath;
        }

        private static void RemoveExcelTempPath(string filePath)
        {
            // Do nothing
        }

        public static string[] GetSheets(string filePath, int fileEncoding, bool isShowMsgBox)
        {
            string path = GetExcelTempPath(filePath, isShowMsgBox);
            if (path == null) return null;

            List<string> sheets = null;
            try
            {
                FileInfo file = new FileInfo(path);

                sheets = new List<string>();
                sheets.Add(file.Name);

                return sheets == null ? null : sheets.ToArray();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(isShowMsgBox, filePath, string.Format("Read sheet fail: {0}", ex.Message));
                return new string[0];
            }
            finally
            {
                RemoveExcelTempPath(path);
            }
        }

        public static Task<TestConnectDbResult> GetSheetsAsync(string filePath, int fileEncoding, bool isShowMsgBox)
        {
            return Task.Factory.StartNew(() =>
            {
                Thread.Sleep(1000);
                try
                {
                    string[] sheets = GetSheets(filePath, fileEncoding, isShowMsgBox);
                    List<SQLTableAndViewModel> databaseList = new List<SQLTableAndViewModel>();
                    SQLTableAndViewModel rootWorkbook = SQLTableAndViewModel.MakeRoot("File");

                    foreach (var v in sheets) rootWorkbook.Children.Add(SQLTableAndViewModel.MakeTable("", v, false));

                    databaseList.Add(rootWorkbook);
                    return new TestConnectDbResult { TableAndViewList = databaseList, SQLServerTimeZone = TimeZoneInfo.Local };
                }
                catch (Exception ex)
                {
                    return new TestConnectDbResult { ErrorMsg = ex.Message };
                }
            });
        }

        public static string ToUnsignedLowerText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            text = text.ToLower();
            string normalizedString = text.Normalize(NormalizationForm.FormD);
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < normalizedString.Length; i++)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(normalizedString[i]) != UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(normalizedString[i]);
                }
            }
            stringBuilder = stringBuilder.Replace('đ', 'd');

            return stringBuilder.ToString().Normalize(NormalizationForm.FormD);
        }

        private static Dictionary<int, int> ParseSupportColumnsIndex(Dictionary<int, ColumnImportInfo> supportColumns)
        {
            Dictionary<int, int> result = new Dictionary<int, int>();
            foreach (var f in supportColumns)
            {
                result.Add(f.Key, f.Key - 1);
            }
            return result;
        }

        private static string GetDelimiter(int delimiter)
        {
            switch (delimiter)
            {
                case 0: return ",";
                case 1: return "\t";
                case 2: return ";";
                case 3: return "|";
                default: return ",";
            }
        }

        private static char GetDelimiterChar(int delimiter)
        {
            switch (delimiter)
            {
                case 0: return ',';
                case 1: return '\t';
                case 2: return ';';
                case 3: return '|';
                default: return ',';
            }
        }

        private static List<QueryServiceInfomation.RowInfo> GetFull(QueryServiceInfomation queryService, FileStream fileStream, int fileCoding, int totalColumn, Func_DataRowToItem<QueryServiceInfomation.RowInfo> func, ReadExcelProcessInfo processInfo, ColumnDataManager columnDataManager)
        {
            List<QueryServiceInfomation.RowInfo> retItems = new List<QueryServiceInfomation.RowInfo>();
            Encoding enconding = Encoding.GetEncoding(GetEncodingCodePage(fileCoding));
            queryService?.QueryV.UpdateQueryStatusText("Read csv data...");
            int numberOfCol = totalColumn;
            if (numberOfCol == -1) numberOfCol = 1;

            using (StreamReader csvReader = new StreamReader(fileStream, enconding))
            {
                var content = csvReader.ReadToEnd();
                MyDataRow row = new MyDataRow(numberOfCol);
                for (int j = 0; j < numberOfCol; j++)
                {
                    if (j < numberOfCol)
                        row.ItemArray[j] = content;
                    else
                        row.ItemArray[j] = null;
                }
                var item = func(row, processInfo, 1, columnDataManager);
                if (item != null) retItems.Add(item);

                row.ItemArray = null;
                row = null;
            }
            return retItems;
        }

        private static List<QueryServiceInfomation.RowInfo> GetRows(QueryServiceInfomation queryService, MemoryOptimizationCallback callback, bool isCallBeforeSync, bool isCallAfterSync, FileStream fileStream, int fileCoding, int delimiter, int startRowIndex, int totalColumn, bool allowQuote, bool fastRead, Dictionary<int, int> columnByteSizes, Func_DataRowToItem<QueryServiceInfomation.RowInfo> func, ReadExcelProcessInfo processInfo, ColumnDataManager columnDataManager, bool isFirstError = true)
        {
            if (delimiter == 5) return GetFull(queryService, fileStream, fileCoding, totalColumn, func, processInfo, columnDataManager);

            bool isReadParseErr = false;
            List<QueryServiceInfomation.RowInfo> retItems = new List<QueryServiceInfomation.RowInfo>();
            int numberOfCol = totalColumn;
            Encoding enconding = Encoding.GetEncoding(GetEncodingCodePage(fileCoding));

            if (isCallBeforeSync || callback == null) queryService?.QueryV.UpdateQueryStatusText("Read csv data...");

            bool isOnBeforeReadRowLine = false;
            if (columnByteSizes != null)
            {
                int rowIndex = -1;
                while (queryService == null || queryService.IsRunning)
                {
                    rowIndex++;
                    if (startRowIndex > 0 && rowIndex < startRowIndex)
                    {
                        bool isBreakLoopByEndOfFile = false;
                        while (true)
                        {
                            var bs = new byte[1];
                            if (fileStream.Read(bs, 0, bs.Length) == 1)
                            {
                                if (enconding.GetString(bs) == "\n") break;//newline
                            }
                            else
                            {
                                isBreakLoopByEndOfFile = true;
                                break;
                            }
                        }
                        if (isBreakLoopByEndOfFile) break;
                        continue;
                    }
                    try
                    {
                        MyDataRow row = null;
                        foreach (var colPosition in columnByteSizes)
                        {
                            byte[] oneCharByte = new byte[colPosition.Value];
                            if (fileStream.Read(oneCharByte, 0, oneCharByte.Length) == oneCharByte.Length)
                            {
                                if (row == null) row = new MyDataRow(numberOfCol);
                                enconding.GetString(oneCharByte);
                                row.ItemArray[colPosition.Key - 1] = enconding.GetString(oneCharByte);
                            }
                        }
                        if (row != null)
                        {
                            if (!isOnBeforeReadRowLine)
                            {
                                isOnBeforeReadRowLine = true;
                                if (isCallBeforeSync && callback != null && !callback.beforeSync(true, true)) break;
                            }
                            var item = func(row, processInfo, rowIndex - 1, columnDataManager);
                            if (item != null)
                            {
                                if (callback != null)
                                {
                                    callback.syncItem(item);
                                    callback.releaseItem(item);
                                }
                                else retItems.Add(item);
                            }
                            row.ItemArray = null;
                            if (callback == null) queryService?.QueryV.UpdateQueryStatusText($"Parse csv data {rowIndex}...");
                        }
                        else break;

                        bool isBreakLoopByEndOfFile2 = false;
                        while (true)
                        {
                            var bs = new byte[1];
                            if (fileStream.Read(bs, 0, bs.Length) == 1)
                            {
                                if (enconding.GetString(bs) == "\n") break;//newline
                            }
                            else
                            {
                                isBreakLoopByEndOfFile2 = true;
                                break;
                            }
                        }
                        if (isBreakLoopByEndOfFile2) break;//end
                    }
                    catch (Exception exc)
                    {
                        throw new Exception("Parse csv format invalid: " + exc.Message + ", at line " + (rowIndex + 1));
                    }
                }
                if (isCallBeforeSync && !isOnBeforeReadRowLine) callback?.beforeSync(false, false);
                if (isCallAfterSync) callback?.afterSync(rowIndex);
            }
            else if (fastRead && callback == null)
            {
                int batchSize = 10000;
                var batches = new ConcurrentQueue<List<MyDataRow>>();

                int rowIndex = 0;
                queryService?.QueryV.UpdateQueryStatusText("Open csv file...");

                using (var reader = new StreamReader(fileStream, enconding))
                {
                    var csvConfig = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture)
                    {
                        Delimiter = GetDelimiter(delimiter),
                        HasHeaderRecord = totalColumn == -1,
                        TrimOptions = CsvHelper.Configuration.TrimOptions.None,
                        Quote = allowQuote ? '\uA4B3' : '"',
                        BadDataFound = null,
                        MissingFieldFound = null
                    };

                    using (var csv = new CsvHelper.CsvReader(reader, csvConfig))
                    {
                        if (numberOfCol == -1 || startRowIndex != -1)
                        {
                            while (queryService == null || queryService.IsRunning)
                            {
                                if (csv.Read())
                                {
                                    rowIndex++;
                                    if (startRowIndex == -1 || rowIndex >= startRowIndex)
                                    {
                                        if (numberOfCol == -1 && numberOfCol == -1) numberOfCol = csv.Parser.Record.Length;
                                        break;
                                    }
                                    else continue;
                                }
                                break;
                            }
                        }
                        while (queryService == null || queryService.IsRunning)
                        {
                            var localBatch = new List<MyDataRow>();
                            for (int i = 0; i < batchSize && csv.Read(); i++)
                            {
                                var dataRow = new MyDataRow(numberOfCol);
                                for (int j = 0; j < numberOfCol; j++)
                                {
                                    if (j < numberOfCol)
                                        dataRow.ItemArray[j] = csv.GetField(j);
                                    else
                                        dataRow.ItemArray[j] = null;
                                }
                                if (queryService != null && !queryService.IsRunning) break;
                                localBatch.Add(dataRow);
                            }
                            if (localBatch.Count > 0) batches.Enqueue(localBatch);
                            if (localBatch.Count < batchSize) break;
                        }
                    }
                }

                if (queryService != null && !queryService.IsRunning)
                {
                    foreach (var b in batches) b.Clear();
                    batches = null;
                    return retItems;
                }
                object lockAll = new object();
                Task.WhenAll(batches.Select(batch =>
                {
                    return Task.Run(() =>
                    {
                        foreach (var row in batch)
                        {
                            var item = func(row, processInfo, -2, columnDataManager);
                            if (item != null)
                            {
                                lock (lockAll) retItems.Add(item);
                            }
                            row.ItemArray = null;
                        }
                        batch.Clear();
                        batch = null;
                    });
                })).Wait();

                batches = null;
            }
            else if (fastRead == false || callback != null)
            {
                int rowIndex = 0;
                using (var reader = new StreamReader(fileStream, enconding))
                {
                    var csvConfig = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.InvariantCulture)
                    {
                        Delimiter = GetDelimiter(delimiter),
                        HasHeaderRecord = totalColumn == -1,
                        TrimOptions = CsvHelper.Configuration.TrimOptions.None,
                        Quote = allowQuote ? '\uA4B3' : '"',
                        BadDataFound = null,
                        MissingFieldFound = null
                    };

                    using (var csv = new CsvHelper.CsvReader(reader, csvConfig))
                    {
                        while (csv.Read())
                        {
                            if (queryService != null && !queryService.IsRunning) break;

                            rowIndex++;
                            if (startRowIndex != -1 && rowIndex < startRowIndex) continue;

                            if (numberOfCol == -1)
                            {
                                numberOfCol = csv.Parser.Record.Length;
                            }
                            else
                            {
                                var row = new MyDataRow(numberOfCol);
                                for (int j = 0; j < numberOfCol; j++)
                                {
                                    if (j < numberOfCol)
                                        row.ItemArray[j] = csv.GetField(j);
                                    else
                                        row.ItemArray[j] = null;
                                }
                                if (!isOnBeforeReadRowLine)
                                {
                                    isOnBeforeReadRowLine = true;
                                    if (isCallBeforeSync && callback != null && !callback.beforeSync(true, true)) break;
                                }
                                var item = func(row, processInfo, rowIndex - (totalColumn == -1 ? 1 : 0), columnDataManager);
                                if (item != null)
                                {
                                    if (callback != null)
                                    {
                                        callback.syncItem(item);
                                        callback.releaseItem(item);
                                    }
                                    else retItems.Add(item);
                                }
                                row.ItemArray = null;
                                row = null;
                                if (queryService != null && callback == null && rowIndex % 100 == 0)
                                {
                                    queryService?.QueryV.UpdateQueryStatusText($"Parse csv data {rowIndex}...");
                                }
                            }
                        }
                        if (isCallBeforeSync && !isOnBeforeReadRowLine) callback?.beforeSync(false, false);
                        if (callback != null)
                        {
                            if (isCallAfterSync) callback?.afterSync(rowIndex);
                        }
                        else queryService?.QueryV.UpdateQueryStatusText($"Parse csv data {rowIndex}...");
                    }
                }
            }

            if (isReadParseErr && isFirstError)
            {
                using (FileStream fs = new FileStream(fileStream.Name, FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    return GetRows(queryService, callback, isCallBeforeSync, isCallAfterSync, fs, fileCoding, delimiter, startRowIndex, totalColumn, allowQuote, fastRead, columnByteSizes, func, processInfo, columnDataManager, false);
                }
            }
            return retItems;
        }

        private static DataTable GetColumnRows(FileStream fileStream, int fileCoding, int delimiter, int startRowIndex, bool isFirstError = true)
        {
            bool isReadParseErr = false;
            DataTable columnTable = new DataTable();

            columnTable.Columns.Add("ORDINAL_POSITION", typeof(string));
            columnTable.Columns.Add("COLUMN_NAME", typeof(string));
            columnTable.Columns.Add("IS_NULLABLE", typeof(string));

            int numberOfCol = -1;
            Encoding enconding = Encoding.GetEncoding(GetEncodingCodePage(fileCoding));
            using (var parser = new TextFieldParser(fileStream, enconding))
            {
                int rowIndex = 0;
                try
                {
                    parser.TextFieldType = FieldType.Delimited;
                    parser.SetDelimiters(GetDelimiter(delimiter));
                    if (!isFirstError) parser.HasFieldsEnclosedInQuotes = false;
                    while (!parser.EndOfData)
                    {
                        rowIndex++;
                        string[] fields = parser.ReadFields();
                        if (startRowIndex != -1 && rowIndex < startRowIndex) continue;
                        numberOfCol = fields.Length;
                        for (int i = 0; i < numberOfCol; i++)
                        {
                            DataRow column = columnTable.NewRow();
                            column["ORDINAL_POSITION"] = i.ToString();
                            if (string.IsNullOrWhiteSpace(fields[i]))
                                column["COLUMN_NAME"] = (i + 1).ToString();
                            else
                                column["COLUMN_NAME"] = fields[i];
                            column["IS_NULLABLE"] = true.ToString();
                            columnTable.Rows.Add(column);
                        }
                        break;
                    }
                }
                catch (Exception ex)
                {
                    if (!isFirstError) throw new Exception("Parse csv format invalid: " + ex.Message + ", at line " + rowIndex);
                    else isReadParseErr = true;
                }
            }

            if (isReadParseErr && isFirstError)
            {
                using (FileStream fs = new FileStream(fileStream.Name, FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    return GetColumnRows(fs, fileCoding, delimiter, startRowIndex, false);
                }
            }
            return columnTable;
        }

        private static List<string> ParseLine(string line, int lineIndex, int numOfCol = -1)
        {
            string origLine = line ?? "";
            if (line.Contains("\"\""))
            {
                if (numOfCol > 1 && line.StartsWith("\"") && line.EndsWith("\"") && (line.Count(x => { return x == '\"'; }) / 2) > numOfCol)
                {
                    line = line.Substring(1, line.Length - 2);
                }
                else if (numOfCol == -1) throw new Exception("Parse csv format invalid: " + origLine + " at line " + lineIndex);
            }
            line = line.Replace("\"\"", "\"");

            List<string> strs = new List<string>();
            while (true)
            {
                if (string.IsNullOrWhiteSpace(line) || line.Trim() == "NULL")
                {
                    if (numOfCol != -1 && strs.Count != numOfCol)
                        throw new Exception("Parse csv format invalid: " + origLine + " at line " + lineIndex);
                    return strs;
                }

                if (line.StartsWith("\","))
                {
                    strs.Add(string.Empty);
                    line = line.Substring(2);
                    if (line.Trim() == ",")
                    {
                        strs.Add(string.Empty);
                        return strs;
                    }
                    else if (line.StartsWith(",")) line = line.Substring(1);
                    continue;
                }
                else if (line.StartsWith("\""))
                {
                    if (line == "\"")
                    {
                        strs.Add(string.Empty);
                        return strs;
                    }
                    int idx = line.IndexOf("\",", 1);
                    if (idx == -1)
                    {
                        if (line.EndsWith("\"")) idx = line.IndexOf("\"", 1);
                        else throw new Exception("Parse csv format invalid: " + origLine + " at line " + lineIndex);
                    }
                    if (idx == -1)
                    {
                        throw new Exception("Parse csv format invalid: " + origLine + " at line " + lineIndex);
                    }
                    else if (idx == 2)
                    {
                        strs.Add(string.Empty);
                        line = line.Substring(idx + 1);
                        if (line.Trim() == ",")
                        {
                            strs.Add(string.Empty);
                            return strs;
                        }
                        else if (line.StartsWith(",")) line = line.Substring(1);
                    }
                    else
                    {
                        string c = line.Substring(1, idx - 1);
                        if (c == " ") strs.Add(string.Empty);
                        else strs.Add(c);
                        line = line.Substring(idx + 1);
                        if (line.Trim() == ",")
                        {
                            strs.Add(string.Empty);
                            return strs;
                        }
                        else if (line.StartsWith(",")) line = line.Substring(1);
                    }
                }
                else
                {
                    int idx = line.IndexOf(",");
                    if (idx == -1)
                    {
                        strs.Add(line);
                        return strs;
                    }
                    else
                    {
                        string c = line.Substring(0, idx);
                        if (c == "NULL" || c == " ") strs.Add(string.Empty);
                        else strs.Add(c);

                        if (line.Trim().EndsWith(",") && line.Substring(idx + 1).Trim() == "")
                        {
                            strs.Add(string.Empty);
                            return strs;
                        }
                        else if (line.Trim() == "\"")
                        {
                            strs.Add(string.Empty);
                            return strs;
                        }
                        else line = line.Substring(idx + 1);
                    }
                }
            }
        }

        public static List<QueryServiceInfomation.RowInfo> ReadData(QueryServiceInfomation queryService, ColumnDataManager columnDataManager, string filePath, string sheetName, int fileEncoding, int delimiter, int nThread, Dictionary<string, string> requiredColumns, Dictionary<int, ColumnImportInfo> supportColumns, Dictionary<int, int> columnByteSizes, List<string> files, bool addFileNameField, MemoryOptimizationCallback callback, Func_DataRowToItem<QueryServiceInfomation.RowInfo> func, int startRowIndex, int totalColumn, bool allowQuote, bool fastRead, Action<string> onBeforeReadRow = null, bool isShowMsgBox = true)
        {
            List<QueryServiceInfomation.RowInfo> items = new List<QueryServiceInfomation.RowInfo>();
            try
            {
                if (files == null || files.Count == 0)
                {
                    FileInfo file = new FileInfo(filePath);

                    ReadExcelProcessInfo processInfo = new ReadExcelProcessInfo();
                    processInfo.FileName = file.Name;
                    processInfo.SheetName = sheetName;

                    using (FileStream fileStream = GetConnection(file))
                    {
                        processInfo.IsFoundFirstRow = true;
                        processInfo.SupportColumnsIndex = ParseSupportColumnsIndex(supportColumns);
                        processInfo.SupportColumnsInfo = supportColumns;
                        items = GetRows(queryService, callback, true, true, fileStream, fileEncoding, delimiter, startRowIndex, totalColumn, allowQuote, fastRead, columnByteSizes, func, processInfo, columnDataManager);
                        fileStream.Close();
                    }
                }
                else
                {
                    if (callback != null && !callback.HasCallBeforeSync) callback.beforeSync(true, true);
                    object lockItems = new object();

                    Parallel.ForEach(files, new ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount * 2 }, file =>
                    {
                        if (queryService != null && !queryService.IsRunning) return;

                        try
                        {
                            ReadExcelProcessInfo processInfo = new ReadExcelProcessInfo();
                            processInfo.FileName = new FileInfo(file).Name;
                            processInfo.SheetName = sheetName;
                            processInfo.AddFileNameField = addFileNameField;

                            using (FileStream fileStream = new FileStream(file, FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 4096, FileOptions.SequentialScan))
                            {
                                processInfo.IsFoundFirstRow = true;
                                processInfo.SupportColumnsIndex = ParseSupportColumnsIndex(supportColumns);
                                processInfo.SupportColumnsInfo = supportColumns;
                                var localItems = GetRows(queryService, callback, false, false, fileStream, fileEncoding, delimiter, startRowIndex, totalColumn, allowQuote, fastRead, columnByteSizes, func, processInfo, columnDataManager);
                                if (localItems != null)
                                {
                                    lock (lockItems) items.AddRange(localItems);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error read " + file + ": " + ex.Message);
                        }
                    });
                    if (callback != null && !callback.HasCallBeforeSync) callback.beforeSync(false, false);
                    if (callback != null) callback.afterSync(items.Count + 1);
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(isShowMsgBox, filePath, ex.Message);
            }
            return items;
        }

        public static DataTable ReadColumns(string filePath, string sheetName, int fileEncoding, int delimiter, int startRowIndex, int totalColumns, bool isShowMsgBox)
        {
            string path = GetExcelTempPath(filePath, isShowMsgBox);
            if (path == null) return null;

            DataTable columnTable = new DataTable();
            columnTable.Columns.Add("INDEX", typeof(string));
            columnTable.Columns.Add("COLUMN_NAME", typeof(string));
            columnTable.Columns.Add("DATA_TYPE", typeof(string));
            columnTable.Columns.Add("IS_NULLABLE", typeof(string));
            columnTable.Columns.Add("ALLOW_CHANGE_NAME", typeof(string));
            columnTable.Columns.Add("BYTESIZE", typeof(string));

            if (totalColumns == -1)
            {
                try
                {
                    FileInfo file = new FileInfo(path);

                    ReadExcelProcessInfo processInfo = new ReadExcelProcessInfo();
                    processInfo.FileName = file.Name;
                    processInfo.SheetName = sheetName;

                    using (FileStream fileStream = GetConnection(file))
                    {
                        var tmp = GetColumnRows(fileStream, fileEncoding, delimiter, startRowIndex);
                        fileStream.Close();

                        SortedList<int, int> siNdx = new SortedList<int, int>();
                        for (int i = 0; i < tmp.Rows.Count; i++)
                        {
                            if (int.TryParse(tmp.Rows[i]["ORDINAL_POSITION"].ToString(), out int id_))
                            {
                                if (!siNdx.ContainsKey(id_))
                                {
                                    siNdx.Add(id_, i);
                                }
                            }
                        }

                        int idx = 1;
                        foreach (KeyValuePair<int, int> pair in siNdx)
                        {
                            DataRow rs = tmp.Rows[pair.Value];
                            DataRow row = columnTable.NewRow();
                            row["INDEX"] = idx.ToString();
                            row["COLUMN_NAME"] = rs["COLUMN_NAME"].ToString().Trim().Replace("ï»¿", ""); //with ﻿ , some wrong case if utf8 file is encoded as asci => wrong column name
                            row["DATA_TYPE"] = "string";
                            row["IS_NULLABLE"] = rs["IS_NULLABLE"].ToString();
                            columnTable.Rows.Add(row);
                            idx++;
                        }

                        return columnTable;
                    }
                }
                catch (Exception ex)
                {
                    ShowErrorMessage(isShowMsgBox, filePath, ex.Message);
                }
                finally
                {
                    RemoveExcelTempPath(path);
                }
            }
            else
            {
                int index = 1;
                for (int i = 0; i < totalColumns; i++)
                {
                    DataRow row = columnTable.NewRow();
                    row["INDEX"] = index.ToString();
                    row["COLUMN_NAME"] = (i + 1).ToString();
                    row["DATA_TYPE"] = "string";
                    row["IS_NULLABLE"] = true.ToString();
                    row["ALLOW_CHANGE_NAME"] = "1";
                    if (delimiter == 4) row["BYTESIZE"] = "1";
                    columnTable.Rows.Add(row);
                    index++;
                }
            }

            return columnTable;
        }

        public static string GetExportFilePath(string root, string fileName, string extFile)
        {
            if (string.IsNullOrWhiteSpace(fileName)) fileName = DateTime.Now.ToString("yyyy_MM_dd HH_mm_ss_fff") + extFile.Substring(1);
            else
            {
                if (extFile == "*.csv" && !fileName.ToLower().EndsWith(".csv")) fileName += extFile.Substring(1);
                else if (extFile == "*.txt" && !fileName.ToLower().EndsWith(".txt")) fileName += extFile.Substring(1);
                else if (extFile == "*.xlsx" && !fileName.ToLower().EndsWith(".xlsx")) fileName += extFile.Substring(1);
                else if (extFile == "*.xls" && !fileName.ToLower().EndsWith(".xls")) fileName += extFile.Substring(1);
            }

            if (root == null) return fileName;

            return Path.Combine(root, fileName);
        }

        public static string ExportFile(string root, string fileName, string extFile, int fileEnconding, int delimiter, int newLineType, bool exportHeader, bool quotes, bool isExportEmpty, List<Dictionary<string, object>> data, Action<LogTypeEnum, string> log)
        {
            if (data == null)
            {
                log(LogTypeEnum.Info, "No data to export");
                return string.Empty;
            }
            if (!isExportEmpty && data.Count == 0)
            {
                log(LogTypeEnum.Info, "No data to export");
                return string.Empty;
            }

            if (string.IsNullOrEmpty(extFile)) extFile = "*.csv";
            string path = GetExportFilePath(root, fileName, extFile);
            log(LogTypeEnum.Info, string.Format("Start export {0} items to file {1}", data.Count, path));

            string delimiterStr = GetDelimiter(delimiter);
            string newLine = newLineType == 0 ? "\r\n" : "\n";
            StringBuilder sb = new StringBuilder();
            if (exportHeader)
            {
                StringBuilder sbHeader = new StringBuilder();
                foreach (KeyValuePair<String, Object> pair in data[0])
                {
                    if (quotes == false)
                    {
                        sbHeader.Append("\"");
                        sbHeader.Append(pair.Key);
                        sbHeader.Append("\"");
                    }
                    else
                    {
                        sbHeader.Append(AddQuotes(pair.Key, delimiterStr));
                    }
                    sbHeader.Append(delimiterStr);
                }
                if (sbHeader.Length > 0)
                {
                    sb.Append(sbHeader.ToString().Substring(0, sbHeader.Length - 1));
                    sb.Append(newLine);
                }
            }
            if (isExportEmpty) data.Clear();
            foreach (var row in data)
            {
                StringBuilder sbRow = new StringBuilder();
                foreach (KeyValuePair<String, Object> pair in row)
                {
                    if (pair.Value is string)
                    {
                        if (quotes == false)
                        {
                            sbRow.Append("\"");
                            sbRow.Append(pair.Value);
                            sbRow.Append("\"");
                        }
                        else
                        {
                            sbRow.Append(AddQuotes((string)pair.Value, delimiterStr));
                        }
                    }
                    else if (pair.Value is DateTime)
                    {
                        if (quotes == false)
                        {
                            sbRow.Append("\"");
                            sbRow.Append(((DateTime)pair.Value).ToUniversalTime().ToString("o"));
                            sbRow.Append("\"");
                        }
                        else
                        {
                            sbRow.Append(((DateTime)pair.Value).ToUniversalTime().ToString("o"));
                        }
                    }
                    else if (pair.Value is bool) sbRow.Append(pair.Value.ToString().ToLower());
                    else if (pair.Value is double) sbRow.Append(pair.Value.ToString().Replace(",", "."));
                    else if (pair.Value is float) sbRow.Append(pair.Value.ToString().Replace(",", "."));
                    else if (pair.Value != null) sbRow.Append(AddQuotes(pair.Value.ToString(), delimiterStr));
                    sbRow.Append(delimiterStr);
                }
                if (sbRow.Length > 0)
                {
                    sb.Append(sbRow.ToString().Substring(0, sbRow.Length - 1));
                    sb.Append(newLine);
                }
            }

            Encoding enconding = fileEnconding == 4 ? new UTF8Encoding(false) : Encoding.GetEncoding(GetEncodingCodePage(fileEnconding));
            File.WriteAllText(path, sb.ToString(), enconding);
            log(LogTypeEnum.Success, $"Export successful file: {path}");
            return path;
        }

        public static string AddQuotes(string text, string delimiterStr)
        {
            if (text == null) return text;
            if (text.Contains(delimiterStr)) return "\"" + text + "\"";
            return text;
        }

        public static string ParseParam(object var)
        {
            string param = "''";
            if (var == null) param = "''";
            else if (var.GetType() == typeof(DateTime)) param = string.Format("'{0}'", ((DateTime)var).ToString("dd-MM-yyyy HH:mm:ss"));
            else if (var.GetType() == typeof(string) || var.GetType() == typeof(string)) param = string.Format("'{0}'", (string)var);
            else if (var.GetType() == typeof(Guid)) param = string.Format("'{0}'", var.ToString());
            else if (var.GetType().IsEnum) param = string.Format("{0}", (int)var);
            else if (var.GetType() == typeof(double)) param = ((double)var).ToString("N2");
            else param = var.ToString();

            return param;
        }

        public static string GetFormattedFilterFileName(string filterName)
        {
            const string cYYYY = "[YYYY]";
            const string cYY = "[YY]";
            const string cMM = "[MM]";
            const string c_M = "[M]";
            const string cDD = "[DD]";
            const string c_D = "[D]";
            const string cHH = "[HH]";
            const string c_H = "[H]";
            const string cmm = "[mm]";
            const string c_m = "[m]";
            const string css = "[ss]";
            const string c_s = "[s]";
            const string cfff = "[fff]";
            const string c_f = "[f]";

            DateTime now = DateTime.Now;
            filterName = filterName.Replace(cYYYY, now.Year.ToString());
            filterName = filterName.Replace(cYY, now.Year.ToString().Substring(2));
            filterName = filterName.Replace(cMM, now.Month.ToString().PadLeft(2, '0'));
            filterName = filterName.Replace(c_M, now.Month.ToString());
            filterName = filterName.Replace(cDD, now.Day.ToString().PadLeft(2, '0'));
            filterName = filterName.Replace(c_D, now.Day.ToString());
            filterName = filterName.Replace(cHH, now.Hour.ToString().PadLeft(2, '0'));
            filterName = filterName.Replace(c_H, now.Hour.ToString());
            filterName = filterName.Replace(cmm, now.Minute.ToString().PadLeft(2, '0'));
            filterName = filterName.Replace(c_m, now.Minute.ToString());
            filterName = filterName.Replace(css, now.Second.ToString().PadLeft(2, '0'));
            filterName = filterName.Replace(c_s, now.Second.ToString());
            filterName = filterName.Replace(cfff, now.Millisecond.ToString().PadLeft(3, '0'));
            filterName = filterName.Replace(c_f, now.Millisecond.ToString());
            return filterName;
        }

        public static string[] GetAllFileOnFolder(string rootFilePath, int sortFileBy, int folderLevel, bool equalsFileName, bool enableFilterName, string filterName, out string folderPath)
        {
            folderPath = GetRootFolderPathByLevel(rootFilePath, folderLevel);

            string[] allFiles = null;
            if (equalsFileName)
            {
                string aFileName = Path.GetFileName(rootFilePath);
                allFiles = Directory.GetFiles(folderPath, "*.*", folderLevel > 0 ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly).Where(s => Path.GetFileName(s).Equals(aFileName, StringComparison.OrdinalIgnoreCase) && (s.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))).OrderBy(x => x).ToArray();
            }
            else if (enableFilterName)
            {
                string[] fl = GetFormattedFilterFileName(filterName.Trim()).Split(";".ToCharArray());
                List<string> fs = new List<string>();
                foreach (string p in fl)
                {
                    var a = Directory.GetFiles(folderPath, p, folderLevel > 0 ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly).OrderBy(x => x).ToArray();
                    if (a != null && a.Length > 0) fs.AddRange(a);
                }
                allFiles = fs.ToArray();
            }
            else allFiles = Directory.GetFiles(folderPath, "*.*", folderLevel > 0 ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly).Where(s => s.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)).OrderBy(x => x).ToArray();

            if (allFiles == null) return new string[0];
            if (sortFileBy == 0)
            {
                Array.Sort(allFiles, new MyComparer());
                return allFiles;
            }
            else if (sortFileBy == 1)
            {
                List<FileInfo> lst = new List<FileInfo>();
                foreach (var f in allFiles)
                {
                    FileInfo aFile = new FileInfo(f);
                    if (aFile != null) lst.Add(aFile);
                }
                return lst.OrderBy(x => x.CreationTime).Select(x => x.FullName).ToArray();
            }
            else if (sortFileBy == 2)
            {
                List<FileInfo> lst = new List<FileInfo>();
                foreach (var f in allFiles)
                {
                    FileInfo aFile = new FileInfo(f);
                    if (aFile != null) lst.Add(aFile);
                }
                return lst.OrderBy(x => x.LastWriteTime).Select(x => x.FullName).ToArray();
            }

            return allFiles;
        }

        public static string GetRootFolderPathByLevel(string rootFilePath, int level)
        {
            var folderPath = new FileInfo(rootFilePath).DirectoryName;
            if (level == 0) level = 1;
            for (int i = 2; i <= level; i++)
            {
                folderPath = new FileInfo(folderPath).DirectoryName;
            }

            return folderPath;
        }

        /*
         *  Func_DataRowToItem => tạo 1 đối tượng từ DataRow và tham số processInfo (thông tin khi đọc row trong 1 sheet,....)
         * */
        public delegate T Func_DataRowToItem<T>(MyDataRow tbl, ReadExcelProcessInfo processInfo, int line, ColumnDataManager columnDataManager);

        /*
         * Func_DataToObjectArray => tạo 1 mảng chứa giá trị của 1 đối tượng (mỗi dòng đọc từ file Excel)
         * */
        public delegate void Func_DataToObjectArray<T>(T item, object[] output);
    }
}
