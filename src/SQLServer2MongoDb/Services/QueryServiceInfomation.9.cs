/*
 * Turns Excel and CSV source files into grouped RowInfo lists for the sync. Each reader first
 * builds column lookups from the checked mappings and the chosen key columns. It then rebuilds the
 * shared _columnDataManager and records the current file, and for Excel the sheet, in trigger
 * data. Next it hands the file to ExcelHelper or CSVHelper with ParseExcelData or ParseCSVData as
 * the per-row callback; those build one RowInfo per source row through GetExcelDataValue, which
 * converts cell text to the mapped type. In folder mode the file list is kept in _syncingFiles
 * across calls and the per-file loop returns rows of one file at most, so reading a whole folder
 * takes repeated calls.
 */
using Newtonsoft.Json;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Returns the rows of one Excel source, or in folder mode the rows of the next file not
        /// yet synced. A successful read returns the grouped rows. An empty list comes back when
        /// grouping gives null, when a single-file read fails, or when the file is empty and no
        /// callback was passed. Null comes back when the file is empty and a callback was passed,
        /// or when the folder list is exhausted. isNeedGetAll bypasses the persisted synced-file
        /// record and relies on _syncedFiles instead, so no file is returned twice across calls.
        /// </summary>
        private List<RowInfo> ReadExcelFileData(QueryServiceInfomation queryService, CustomQueryFilter customFilter, MemoryOptimizationCallback callback, bool isNeedGetAll = false)
        {
            GetSelectColumn();

            // Maps each source column position (DataIndex) to its import names: the unsigned lower
            // form, the raw SQLColumnName and its plain lower case. Only checked, non-custom
            // mappings enter. When two mappings share a DataIndex the first one wins, because the
            // continue keeps Add from throwing on the duplicate key.
            var checkedIndex = new Dictionary<int, ColumnImportInfo>();
            foreach (var columnInfo in _query.MappingInfo.MappingColumnInfos)
            {//get create table column info(Enable read to merge)
                if (columnInfo.IsChecked && !columnInfo.IsCustomColumn)
                {
                    if (checkedIndex.ContainsKey(columnInfo.DataIndex))
                    {
                        continue;
                    }
                    var bullCol = new ColumnImportInfo(Util.Util.ToUnsignedLowerText(columnInfo.SQLColumnName), columnInfo.SQLColumnName, columnInfo.SQLColumnName.ToLower());
                    checkedIndex.Add(columnInfo.DataIndex, bullCol);
                }
            }

            // Maps the unsigned lower form of each key column's SQLColumnName back to the name
            // itself, and is handed to the reader. A key links to the first checked mapping whose
            // SelectedFieldItemText equals its Text. Keys with no such mapping or linked to a
            // custom column are left out, and a second key resolving to the same lower form is
            // ignored.
            var keyMapColumnDictionary = new Dictionary<string, string>();
            foreach (var keyCl in _query.InsertAndUpdateInfo.KeyColumnSelecteds)
            {
                var linkedSqlColumnInfo = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == keyCl.Text);
                if(linkedSqlColumnInfo != null && !linkedSqlColumnInfo.IsCustomColumn)
                {
                    var lowerField = Util.Util.ToUnsignedLowerText(linkedSqlColumnInfo.SQLColumnName);
                    if (!keyMapColumnDictionary.ContainsKey(lowerField))
                    {
                        keyMapColumnDictionary.Add(lowerField, linkedSqlColumnInfo.SQLColumnName);
                    }
                }
            }

            // Trigger data is created lazily and kept on the instance, so later calls reuse the
            // same ResponseDatas dictionary and overwrite its entries rather than starting fresh.
            if (_isNeedGetTriggerData && _triggerData == null)
            {
                _triggerData = new ExecTriggerData();
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }


            // The column manager is rebuilt on every call from the current mapping and
            // checkedIndex, and the parse callbacks receive it from the helper, so it has to exist
            // before ReadExcel runs.
            if (_columnDataManager != null)
            {
                ReleaseColumnDataObj();
            }
            _columnDataManager = new ColumnDataManager(_query.MappingInfo, checkedIndex) { Query = _query };
            // Folder mode walks a list of files, one file per call; the else branch reads a single
            // file.
            if (this._query.SQLConnectionInfo.IsFolderSync)
            {
                // The file list is computed only once and then kept in _syncingFiles, so later
                // calls walk the same list. A non-blank customFilter.File is split on commas into
                // explicit paths, so "a.xlsx,b.xlsx" gives two entries. Otherwise the folder named
                // by DatabaseName is scanned using the connection's sort, level and file-name
                // options.
                if (_syncingFiles == null)
                {
                    var folder = "";
                    _syncingFiles = customFilter != null && !string.IsNullOrWhiteSpace(customFilter.File)
                        ? customFilter.File.Split(',')
                        : ExcelHelper.GetAllFileOnFolder(this._query.SQLConnectionInfo.DatabaseName
                        , _query.SQLConnectionInfo.SortFileBy
                        , _query.SQLConnectionInfo.SyncFolderLevel
                        , _query.SQLConnectionInfo.EqualsFileName
                        , _query.SQLConnectionInfo.EnableFilterFileName
                        , _query.SQLConnectionInfo.FilterName
                        , out folder);
                    _query.AddLog(LogItem.Info("Found {0} excel files in the folder {1}", _syncingFiles.Length, folder));

                    // This only logs which listed files are already recorded as synced for this
                    // query; the loop below does the skipping. With isNeedGetAll nothing is
                    // logged, because those files will be read again.
                    if (this._query.SQLConnectionInfo.GetFilesSynced(_query.Query.Id) != null)
                    {
                        foreach (var file in _syncingFiles)
                        {
                            if (!isNeedGetAll && this._query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id))
                            {
                                _query.AddLog(LogItem.Normal("File {0} is synchronized", file));
                            }
                        }
                    }
                }
                // Each pass handles one file and returns from inside the try once that file has
                // been read, so a call yields at most one file's rows. Skipped and failed files
                // let the loop go on to the next file.
                foreach (var file in _syncingFiles)
                {
                    // Starts true and is never set false, so the finally block records the file as
                    // synced however the try ends once _syncingFilePath is set. That includes a
                    // normal return with rows and a caught exception.
                    var isRemoveSynced = true;
                    try
                    {
                        if (!isNeedGetAll && this._query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id))
                        {
                            continue;
                        }
                        // With isNeedGetAll the persisted synced record is ignored, and the
                        // in-memory _syncedFiles set takes its place so that repeated calls still
                        // move to a new file each time.
                        if(isNeedGetAll && _syncedFiles == null)
                        {
                            _syncedFiles = new HashSet<string>();
                        }
                        if(isNeedGetAll && _syncedFiles.Contains(file))
                        {
                            continue;
                        }
                        if (isNeedGetAll)
                        {
                            _syncedFiles.Add(file);
                        }
                        // _syncingFilePath drives the synced record in the finally block and is
                        // cleared there, while _currentSyncingFilePath keeps the path of the file
                        // being read.
                        _syncingFilePath = file;
                        _currentSyncingFilePath = file;
                        // Either branch leaves importFilePath holding the current file, and the
                        // block below leaves sheet holding NaturalTableName, whenever trigger data
                        // is wanted.
                        if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                        {
                            _triggerData.ResponseDatas.Add("importFilePath", file);
                        }
                        else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                        {
                            _triggerData.ResponseDatas["importFilePath"] = file;
                        }
                        if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("sheet"))
                        {
                            _triggerData.ResponseDatas.Add("sheet", _query.SQLConnectionInfo.NaturalTableName);
                        }
                        else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("sheet"))
                        {
                            _triggerData.ResponseDatas["sheet"] = _query.SQLConnectionInfo.NaturalTableName;
                        }
                        _query.AddLog(LogItem.Normal("Read file: {0}", file));
                        // ParseExcelData is passed in as the per-row callback. StartRowIndex and
                        // EndRowIndex bound the rows read. The last argument is TotalColumn when
                        // the file has no header row and -1 otherwise.
                        var excelRowDatas = ExcelHelper.ReadExcel(queryService, this._columnDataManager, file, _query.SQLConnectionInfo.NaturalTableName, _query.SQLConnectionInfo.FileEncoding, keyMapColumnDictionary, checkedIndex, callback, ParseExcelData
                            , this._query.SQLConnectionInfo.StartRowIndex
                            , this._query.SQLConnectionInfo.EndRowIndex
                            , this._query.SQLConnectionInfo.NoFileHeader ? this._query.SQLConnectionInfo.TotalColumn: -1);
                        // For an empty read with a callback present, this returns null with
                        // hasDataSync set true. That differs from the false set once the list runs
                        // out, since both cases return null.
                        if (excelRowDatas == null || excelRowDatas.Count == 0)
                        {
                            isRemoveSynced = true;
                            if (callback != null)
                            {
                                callback.hasDataSync = true;
                            }
                            return callback == null ? new List<RowInfo>() : null;
                        }
                        // Rows are grouped with GroupSqlRowData before they are returned, and a
                        // null from it yields an empty list instead of rows.
                        excelRowDatas = GroupSqlRowData(excelRowDatas, 0, this);
                        if (excelRowDatas == null)
                        {//kiem tra gia tri rong trong cot khoa chinh
                            isRemoveSynced = true;
                            return new List<RowInfo>();
                        }
                        return excelRowDatas;
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged and flagged on _getSyncDataFailed and in the trigger
                        // data. The all-error trigger handler takes precedence, so at most one
                        // handler runs. Because there is no return here, the loop continues with
                        // the next file.
                        _getSyncDataFailed = true;
                        this._query.AddLog(LogItem.Error(ex));
                        this.SetErrorKeyToTriggerData("ErrorGetData");
                        if (_hasTriggerCatchAllErr)
                        {
                            this.HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                        }
                        else if (_hasTriggerCatchDataErr)
                        {
                            this.HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                        }
                    }
                    finally
                    {
                        // Marks the file as synced for this query and clears the path, so on the
                        // next call the recorded file is skipped.
                        if (isRemoveSynced && _syncingFilePath != null)
                        {
                            this._query.SQLConnectionInfo.AddFileSynced(_syncingFilePath, _query.Query.Id);
                            _syncingFilePath = null;
                        }
                    }
                }
                // Reached only after every file was skipped or failed. Null with hasDataSync false
                // marks the list as exhausted.
                if(callback != null)
                {
                    callback.hasDataSync = false;
                }
                return null;
            }
            else
            {
                try
                {
                    // Single-file mode takes customFilter.File as one path without splitting on
                    // commas. Otherwise it takes the connection's DatabaseName, which is then
                    // passed as the file path.
                    _currentSyncingFilePath = customFilter != null && !string.IsNullOrWhiteSpace(customFilter.File)
                        ? customFilter.File
                        : this._query.SQLConnectionInfo.DatabaseName;
                    if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                    {
                        _triggerData.ResponseDatas.Add("importFilePath", _currentSyncingFilePath);
                    }
                    else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                    {
                        _triggerData.ResponseDatas["importFilePath"] = _currentSyncingFilePath;
                    }
                    if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("sheet"))
                    {
                        _triggerData.ResponseDatas.Add("sheet", _query.SQLConnectionInfo.NaturalTableName);
                    }
                    else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("sheet"))
                    {
                        _triggerData.ResponseDatas["sheet"] = _query.SQLConnectionInfo.NaturalTableName;
                    }
                    var excelRowDatas = ExcelHelper.ReadExcel(queryService, _columnDataManager, this._currentSyncingFilePath, this._query.SQLConnectionInfo.NaturalTableName, this._query.SQLConnectionInfo.FileEncoding, keyMapColumnDictionary, checkedIndex, callback, ParseExcelData
                        , this._query.SQLConnectionInfo.StartRowIndex
                        , this._query.SQLConnectionInfo.EndRowIndex
                        , this._query.SQLConnectionInfo.NoFileHeader ? this._query.SQLConnectionInfo.TotalColumn: -1);
                    // Unlike folder mode, nothing is marked as synced here and hasDataSync is left
                    // untouched.
                    if (excelRowDatas == null || excelRowDatas.Count == 0)
                    {
                        return callback == null ? new List<RowInfo>() : null;
                    }
                    excelRowDatas = GroupSqlRowData(excelRowDatas, 0, this);
                    if (excelRowDatas == null)
                    {//kiem tra gia tri rong trong cot khoa chinh
                        return new List<RowInfo>();
                    }
                    return excelRowDatas;
                }
                catch (Exception ex)
                {
                    // In single-file mode a failure ends the call with an empty list, after the
                    // same logging and trigger handling as the folder loop.
                    _getSyncDataFailed = true;
                    this._query.AddLog(LogItem.Error(ex));
                    this.SetErrorKeyToTriggerData("ErrorGetData");
                    if (_hasTriggerCatchAllErr)
                    {
                        this.HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                    }
                    else if (_hasTriggerCatchDataErr)
                    {
                        this.HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                    }
                    return new List<RowInfo>();
                }
            }
        }

        /// <summary>
        /// Builds one RowInfo from a sheet row. It has one slot per BaseColumnData entry in manager
        /// order plus a final slot for the row index, so 4 base columns give 5 slots with lineIndex
        /// in slot 4. Each column is converted inside its own try, so a bad field marks the row as
        /// errored, is logged and still lets the remaining columns fill. Custom columns get no
        /// source value here.
        /// </summary>
        private RowInfo ParseExcelData(ExcelRow row, ReadExcelProcessInfo processInfo, int lineIndex, ColumnDataManager columnDataManager)
        {
            var rowInfo = new RowInfo(columnDataManager.BaseColumnData.Length + 1);
            short i = 0;
            foreach (var baseColumnData in columnDataManager.BaseColumnData)
            {
                var columnObj = new ColumnDataObj(baseColumnData);
                var columnInfo = this._query.MappingInfo.MappingColumnInfos[columnObj.D.MappingColumnIdx];
                try
                {
                    if (!columnInfo.IsCustomColumn)
                    {
                        columnObj.SQLDataValue = GetExcelDataValue(row, columnInfo, processInfo);
                    }
                    // A required column fails when the converted value is null or prints as empty,
                    // so an empty cell in a string column fails too. The exception is caught below
                    // and becomes a field error.
                    if (!columnInfo.IsCustomColumn && columnObj.D.IsInsertNotNullChecked)
                    {//insert not null
                        if (columnObj.SQLDataValue == null || columnObj.SQLDataValue.ToString() == "")
                        {
                            throw new Exception(string.Format("Column {0} is required", columnObj.D.SQLColumnName));
                        }
                    }
                    // These flags are set only if the column got past conversion and the required
                    // check, because a throw jumps straight to the catch and skips them.
                    if (columnInfo.IsChecked && columnInfo.EnableConverter)
                    {
                        rowInfo.HasColumnConverter = true;
                    }
                    if (columnObj.D.IsInsertChecked)
                    {
                        rowInfo.HasInsertField = true;
                    }
                    if (columnObj.D.IsUpdateChecked)
                    {
                        rowInfo.HasUpdateField = true;
                    }
                }
                catch (Exception ex)
                {
                    rowInfo.IsError = true;
                    // Messages from several failing fields accumulate in ErrorMsg separated by
                    // newlines. Each one uses the inner exception's message when there is one, and
                    // the exception's own message otherwise.
                    if (rowInfo.ErrorMsg == null)
                    {
                        rowInfo.ErrorMsg = "Error at field " + columnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    else
                    {
                        rowInfo.ErrorMsg += "\nError at field " + columnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    _query.AddLog(LogItem.Error( ex, string.Format("Error at field {0}[{1}]", columnInfo.SelectedFieldItemText, columnInfo.Index)));
                }
                // The column object is stored even after an error, so every slot position stays
                // fixed.
                rowInfo.ColumnDatas[i] = columnObj;
                i++;
            }
            // Here i equals BaseColumnData.Length, which is the extra slot the constructor
            // reserved for the row index.
            rowInfo.ColumnDatas[i] = RowInfoHelper.CreateRowIndexColumn(lineIndex);

            return rowInfo;
        }

        /// <summary>
        /// Follows the same flow and return values as ReadExcelFileData, but for CSV files, with
        /// two additions. For fixed-length rows it gathers each column's ByteSize. When
        /// isGetNotYetSyncData and hasTriggerSyncFolder are both set, a trigger chooses the files
        /// and all of them are read in one call. In the per-file loop a file is recorded as synced
        /// only when it yields no rows or grouping returns null.
        /// </summary>
        private List<RowInfo> ReadCSVFileData(QueryServiceInfomation queryService, CustomQueryFilter customFilter, MemoryOptimizationCallback callback, bool isNeedGetAll = false, bool isGetNotYetSyncData = false)
        {
            GetSelectColumn();
            // Stays null unless the delimiter setting is FixedLengthCharacter; in that case it
            // maps DataIndex to the column's ByteSize for the reader.
            Dictionary<int, int> totalBytes = null;
            if (_query.SQLConnectionInfo.Delimiter == (int)Base.Enum.CSVRowDelimiterEnum.FixedLengthCharacter)
            {
                totalBytes = new Dictionary<int, int>();
            }
            var checkedIndex = new Dictionary<int, ColumnImportInfo>();
            foreach (var columnInfo in _query.MappingInfo.MappingColumnInfos)
            {//get create table column info(Enable read to merge)
                if (columnInfo.IsChecked && !columnInfo.IsCustomColumn)
                {
                    if (checkedIndex.ContainsKey(columnInfo.DataIndex))
                    {
                        continue;
                    }
                    var bullCol = new ColumnImportInfo(Util.Util.ToUnsignedLowerText(columnInfo.SQLColumnName), columnInfo.SQLColumnName, columnInfo.SQLColumnName.ToLower());
                    checkedIndex.Add(columnInfo.DataIndex, bullCol);
                }
                // Byte sizes come from every non-custom mapping whether checked or not, using the
                // first mapping per DataIndex. A checked duplicate is skipped by the continue
                // above, and its DataIndex was already added here on the first occurrence.
                if (!columnInfo.IsCustomColumn && totalBytes != null)
                {
                    if (totalBytes.ContainsKey(columnInfo.DataIndex))
                    {
                        continue;
                    }
                    totalBytes.Add(columnInfo.DataIndex, columnInfo.ByteSize);
                }
            }

            var keyMapColumnDictionary = new Dictionary<string, string>();
            foreach (var keyCl in _query.InsertAndUpdateInfo.KeyColumnSelecteds)
            {
                var linkedSqlColumnInfo = _query.MappingInfo.MappingColumnInfos.Find(x => x.IsChecked && x.SelectedFieldItemText == keyCl.Text);
                if (linkedSqlColumnInfo != null && !linkedSqlColumnInfo.IsCustomColumn)
                {
                    var lowerField = Util.Util.ToUnsignedLowerText(linkedSqlColumnInfo.SQLColumnName);
                    if (!keyMapColumnDictionary.ContainsKey(lowerField))
                    {
                        keyMapColumnDictionary.Add(lowerField, linkedSqlColumnInfo.SQLColumnName);
                    }
                }
            }
            if (_isNeedGetTriggerData && _triggerData == null)
            {
                _triggerData = new ExecTriggerData();
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }

            if (_columnDataManager != null)
            {
                ReleaseColumnDataObj();
            }
            _columnDataManager = new ColumnDataManager(_query.MappingInfo, checkedIndex) { Query = _query };

            if (this._query.SQLConnectionInfo.IsFolderSync)
            {
                if (_syncingFiles == null)
                {
                    var folder = "";
                    _syncingFiles = customFilter != null && !string.IsNullOrWhiteSpace(customFilter.File)
                        ? customFilter.File.Split(',')
                        : CSVHelper.GetAllFileOnFolder(this._query.SQLConnectionInfo.DatabaseName
                            , _query.SQLConnectionInfo.SortFileBy
                            , _query.SQLConnectionInfo.SyncFolderLevel
                            , _query.SQLConnectionInfo.EqualsFileName
                            , _query.SQLConnectionInfo.EnableFilterFileName
                            , _query.SQLConnectionInfo.FilterName
                            , out folder);
                    _query.AddLog(LogItem.Info("Found {0} csv files in the folder {1}", _syncingFiles.Length, folder));

                    if (this._query.SQLConnectionInfo.GetFilesSynced(this._query.Query.Id) != null)
                    {
                        foreach (var file in _syncingFiles)
                        {
                            // Already-synced files are not reported when hasTriggerSyncFolder is
                            // set.
                            if (!isNeedGetAll && this._query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id) && !hasTriggerSyncFolder)
                            {
                                _query.AddLog(LogItem.Normal("File {0} is synchronized", file));
                            }
                        }
                    }
                }
                // This path collects the files not yet synced, or every file with isNeedGetAll,
                // and publishes them under files in trigger data. ExecuteSyncFolder then fills
                // customFilter.Files, and all chosen files are read in one CSVHelper call. Any
                // empty step returns null, and nothing is recorded as synced on this path.
                if(isGetNotYetSyncData && hasTriggerSyncFolder)
                {
                    _syncingFilePath = null;
                    var notSyncFiles = new List<string>();
                    foreach(var file in _syncingFiles)
                    {
                        if (isNeedGetAll || !this._query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id))
                        {
                            notSyncFiles.Add(file);
                        }
                    }
                    if(notSyncFiles.Count == 0)
                    {
                        return null;
                    }
                    if (_triggerData.ResponseDatas.ContainsKey("files"))
                    {
                        _triggerData.ResponseDatas["files"] = notSyncFiles;
                    }
                    else
                    {
                        _triggerData.ResponseDatas.Add("files", notSyncFiles);
                    }
                    // A filter object is created when none was passed, giving ExecuteSyncFolder
                    // something to fill. Afterwards only its Files and AddFileNameField are read
                    // back.
                    if(customFilter == null)
                    {
                        customFilter = new CustomQueryFilter();
                    }
                    _query.Query.Trigger.ExecuteSyncFolder(_query, this, _triggerData, customFilter);
                    if (customFilter.Files == null || customFilter.Files.Count == 0)
                    {
                        return null;
                    }
                    _query.AddLog(LogItem.Info("Group {0} csv files", customFilter.Files.Count));
                    // The path and sheet arguments are null because the file list is passed
                    // instead, and AddFileNameField decides whether each row gets a file-name
                    // column.
                    var csvRowDatas = CSVHelper.ReadData(queryService, this._columnDataManager, null, null, this._query.SQLConnectionInfo.FileEncoding, this._query.SQLConnectionInfo.Delimiter, _query.InsertAndUpdateInfo.SyncThread, keyMapColumnDictionary, checkedIndex, totalBytes, customFilter.Files, customFilter.AddFileNameField, callback, ParseCSVData
                       , this._query.SQLConnectionInfo.StartRowIndex
                       , this._query.SQLConnectionInfo.NoFileHeader ? this._query.SQLConnectionInfo.TotalColumn : -1
                       , this._query.SQLConnectionInfo.AllowQuote
                       , _query.SQLConnectionInfo.FastRead);
                    if (csvRowDatas == null || csvRowDatas.Count == 0)
                    {
                        return null;
                    }
                    var rowsGroup = GroupSqlRowData(csvRowDatas, 0, this);
                    if (rowsGroup == null)
                    {//kiem tra gia tri rong trong cot khoa chinh
                        return null;
                    }

                    return rowsGroup;
                }
                foreach (var file in _syncingFiles)
                {
                    // Starts false, unlike in the Excel loop, so the finally block records the
                    // file only on the empty-read and null-grouping returns below.
                    var isRemoveSynced = false;
                    try
                    {
                        if (!isNeedGetAll && this._query.SQLConnectionInfo.ContainsFileSynced(file, _query.Query.Id))
                        {
                            continue;
                        }
                        if (isNeedGetAll && _syncedFiles == null)
                        {
                            _syncedFiles = new HashSet<string>();
                        }
                        if (isNeedGetAll && _syncedFiles.Contains(file))
                        {
                            continue;
                        }
                        if (isNeedGetAll)
                        {
                            _syncedFiles.Add(file);
                        }
                        _syncingFilePath = file;
                        _currentSyncingFilePath = file;
                        if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                        {
                            _triggerData.ResponseDatas.Add("importFilePath", file);
                        }
                        else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                        {
                            _triggerData.ResponseDatas["importFilePath"] = file;
                        }

                        _query.AddLog(LogItem.Normal("Read file: {0}", file));
                        // Passes null and false for the file list and the file-name flag, so each
                        // call reads only this file. The header argument is TotalColumn or -1, as
                        // in the Excel reader.
                        var csvRowDatas = CSVHelper.ReadData(queryService, this._columnDataManager, file, this._query.SQLConnectionInfo.NaturalTableName, this._query.SQLConnectionInfo.FileEncoding, this._query.SQLConnectionInfo.Delimiter, _query.InsertAndUpdateInfo.SyncThread, keyMapColumnDictionary, checkedIndex, totalBytes, null, false, callback, ParseCSVData
                            , this._query.SQLConnectionInfo.StartRowIndex
                            , this._query.SQLConnectionInfo.NoFileHeader ? this._query.SQLConnectionInfo.TotalColumn : -1
                            , this._query.SQLConnectionInfo.AllowQuote
                            , _query.SQLConnectionInfo.FastRead);
                        // An empty file is recorded as synced through the finally block. It
                        // returns null with hasDataSync true when a callback is present, and an
                        // empty list otherwise.
                        if (csvRowDatas == null || csvRowDatas.Count == 0)
                        {
                            isRemoveSynced = true;
                            if (callback != null)
                            {
                                callback.hasDataSync = true;
                            }
                            return callback == null ? new List<RowInfo>() : null;
                        }
                        var rowsGroup = GroupSqlRowData(csvRowDatas, 0, this);
                        if (rowsGroup == null)
                        {//kiem tra gia tri rong trong cot khoa chinh
                            isRemoveSynced = true;
                            return new List<RowInfo>();
                        }
                        // Returning rows leaves isRemoveSynced false, so this call does not record
                        // the file and _syncingFilePath stays set.
                        return rowsGroup;
                    }
                    catch (Exception ex)
                    {
                        // Error handling matches the Excel loop: the file is not recorded as
                        // synced, and the loop moves on to the next file.
                        _getSyncDataFailed = true;
                        this._query.AddLog(LogItem.Error(ex));
                        this.SetErrorKeyToTriggerData("ErrorGetData");
                        if (_hasTriggerCatchAllErr)
                        {
                            this.HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                        }
                        else if (_hasTriggerCatchDataErr)
                        {
                            this.HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                        }
                    }
                    finally
                    {
                        if (isRemoveSynced && _syncingFilePath != null)
                        {
                            this._query.SQLConnectionInfo.AddFileSynced(_syncingFilePath, _query.Query.Id);
                            _syncingFilePath = null;
                        }
                    }
                }
                if (callback != null)
                {
                    callback.hasDataSync = false;
                }
                return null;
            }
            else
            {
                try
                {
                    // Single-file CSV mode writes only importFilePath; no sheet entry is added,
                    // unlike in the Excel reader.
                    _currentSyncingFilePath = customFilter != null && !string.IsNullOrWhiteSpace(customFilter.File)
                        ? customFilter.File
                        : this._query.SQLConnectionInfo.DatabaseName;
                    if (_isNeedGetTriggerData && !_triggerData.ResponseDatas.ContainsKey("importFilePath"))
                    {
                        _triggerData.ResponseDatas.Add("importFilePath", _currentSyncingFilePath);
                    }
                    else if (_isNeedGetTriggerData && _triggerData.ResponseDatas.ContainsKey("importFilePath"))
                    {
                        _triggerData.ResponseDatas["importFilePath"] = _currentSyncingFilePath;
                    }
                    var csvRowDatas = CSVHelper.ReadData(queryService, _columnDataManager, this._currentSyncingFilePath, this._query.SQLConnectionInfo.NaturalTableName, this._query.SQLConnectionInfo.FileEncoding, this._query.SQLConnectionInfo.Delimiter, _query.InsertAndUpdateInfo.SyncThread, keyMapColumnDictionary, checkedIndex, totalBytes, null, false, callback, ParseCSVData
                       , this._query.SQLConnectionInfo.StartRowIndex
                       , this._query.SQLConnectionInfo.NoFileHeader ? this._query.SQLConnectionInfo.TotalColumn:-1
                       , this._query.SQLConnectionInfo.AllowQuote
                       , _query.SQLConnectionInfo.FastRead);
                    if (csvRowDatas == null || csvRowDatas.Count == 0)
                    {
                        return callback == null ? new List<RowInfo>() : null;
                    }
                    var rowsGroup = GroupSqlRowData(csvRowDatas, 0, this);
                    if (rowsGroup == null)
                    {//kiem tra gia tri rong trong cot khoa chinh
                        return new List<RowInfo>();
                    }

                    return rowsGroup;
                }
                catch (Exception ex)
                {
                    _getSyncDataFailed = true;
                    this._query.AddLog(LogItem.Error(ex));
                    this.SetErrorKeyToTriggerData("ErrorGetData");
                    if (_hasTriggerCatchAllErr)
                    {
                        this.HandleTriggerCatchErr(ex, "GET_SYNC_DATA");
                    }
                    else if (_hasTriggerCatchDataErr)
                    {
                        this.HandleTriggerCatchDataErr(ex, "GET_SYNC_DATA");
                    }
                    return new List<RowInfo>();
                }
            }
        }

        /// <summary>
        /// Works like ParseExcelData, but the slot count depends on lineIndex and AddFileNameField,
        /// with lineIndex -2 meaning no row-index slot. With 5 base columns, lineIndex 7 and a
        /// file-name field there are 7 slots, row index in 5 and file name in 6. With lineIndex -2
        /// and a file-name field there are 6 slots, file name in 5; with neither there are exactly
        /// 5.
        /// </summary>
        private RowInfo ParseCSVData(MyDataRow row, ReadExcelProcessInfo processInfo, int lineIndex, ColumnDataManager columnDataManager)
        {
            var rowInfo = new RowInfo(columnDataManager.BaseColumnData.Length + (lineIndex == -2 ? (processInfo.AddFileNameField ? 1 : 0) : (processInfo.AddFileNameField ? 2 : 1)));
            short i = 0;
            foreach (var baseColumnData in columnDataManager.BaseColumnData)
            {
                var columnObj = new ColumnDataObj(baseColumnData);
                var columnInfo = this._query.MappingInfo.MappingColumnInfos[columnObj.D.MappingColumnIdx];
                try
                {
                    if (!columnInfo.IsCustomColumn)
                    {
                        // The CSV row goes through the same converter as Excel cells, keyed by the
                        // mapping's DataIndex.
                        columnObj.SQLDataValue = GetExcelDataValue(row, columnInfo, processInfo);
                    }
                    if (!columnInfo.IsCustomColumn && columnObj.D.IsInsertNotNullChecked)
                    {//insert not null
                        if (columnObj.SQLDataValue == null || columnObj.SQLDataValue.ToString() == "")
                        {
                            throw new Exception(string.Format("Column {0} is required", columnObj.D.SQLColumnName));
                        }
                    }
                    if (columnInfo.IsChecked && columnInfo.EnableConverter)
                    {
                        rowInfo.HasColumnConverter = true;
                    }
                    if (columnObj.D.IsInsertChecked)
                    {
                        rowInfo.HasInsertField = true;
                    }
                    if (columnObj.D.IsUpdateChecked)
                    {
                        rowInfo.HasUpdateField = true;
                    }
                }
                catch (Exception ex)
                {
                    rowInfo.IsError = true;
                    if (rowInfo.ErrorMsg == null)
                    {
                        rowInfo.ErrorMsg = "Error at field " + columnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    else
                    {
                        rowInfo.ErrorMsg += "\nError at field " + columnInfo.SelectedFieldItemText + ": " + (ex?.InnerException?.Message ?? ex.Message);
                    }
                    _query.AddLog(LogItem.Error( ex, string.Format("Error at field {0}[{1}]", columnInfo.SelectedFieldItemText, columnInfo.Index)));
                }
                rowInfo.ColumnDatas[i] = columnObj;
                i++;
            }

            // i is advanced after the row-index slot so the file-name column lands in the next
            // slot rather than overwriting it.
            if (lineIndex != -2)
            {
                rowInfo.ColumnDatas[i] = RowInfoHelper.CreateRowIndexColumn(lineIndex);
                i++;
            }

            if (processInfo.AddFileNameField)
            {
                rowInfo.ColumnDatas[i] = RowInfoHelper.CreateFileNameColumn(processInfo.FileName);
            }
            return rowInfo;
        }

        /// <summary>
        /// Reads the cell at DataIndex as text and converts it according to SQLColumnDataType.
        /// Nullable numeric and date types give null for empty text, and for unparsable text they
        /// log a warning and give null. Non-nullable types use Parse, and its failure is rethrown
        /// as a Parse value failed exception. For example, "abc" gives null plus a warning in a
        /// nullable int32, but marks the row as errored in a non-nullable one.
        /// </summary>
        private object GetExcelDataValue(ExcelRow row, MappingColumnInfo columnInfo, ReadExcelProcessInfo processInfo)
        {
            var value = GetStringColumnValue(columnInfo.DataIndex, row, processInfo, "");

            // Null text is normalised to empty, so the string and default cases return "" rather
            // than null.
            if (string.IsNullOrEmpty(value))
            {
                value = string.Empty;
            }
            try
            {
                switch (columnInfo.SQLColumnDataType)
                {
                    case "string":
                        return value;
                    case "int32":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            // TryParse and Parse use the current culture, so decimal separators
                            // and date formats follow the machine's regional settings.
                            if (int.TryParse(value, out int val))
                            {
                                return val;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid", columnInfo.SelectedFieldItemText, columnInfo.Index, value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        // Empty text also reaches here for non-nullable columns, so an empty int32
                        // cell throws and ends up as a field error on the row.
                        return int.Parse(value);
                    case "int64":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            if (long.TryParse(value, out long val))
                            {
                                return val;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid", columnInfo.SelectedFieldItemText, columnInfo.Index, value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        return long.Parse(value);
                    case "double":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            if (double.TryParse(value, out double val))
                            {
                                return val;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid", columnInfo.SelectedFieldItemText, columnInfo.Index, value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        return double.Parse(value);
                    case "decimal":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            if (decimal.TryParse(value, out decimal val))
                            {
                                return val;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid", columnInfo.SelectedFieldItemText, columnInfo.Index, value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        return decimal.Parse(value);
                    case "datetime":
                    case "date":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return null;
                            }
                            if (DateTime.TryParse(value, out DateTime val))
                            {
                                return val;
                            }
                            else
                            {
                                _query.AddLog(LogItem.Warning(string.Format("Warning at field {0}[{1}] - Convert {2} to {3} invalid", columnInfo.SelectedFieldItemText, columnInfo.Index, value, columnInfo.SQLColumnDataType)));
                                return null;
                            }
                        }
                        return DateTime.Parse(value);

                    // Types not listed here keep the raw text, the same as the string case.
                    default:
                        return value;
                }
            }
            catch (Exception ex)
            {
                // The rethrown exception carries no inner exception, so the row parsers report
                // this message as it is, naming the value and the type.
                throw new Exception("Parse value failed: " + value + ", data type: " + columnInfo.SQLColumnDataType + ", exception: " + ex.Message);
            }
        }
    }
}
