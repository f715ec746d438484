/*
 * Holds the screen-side state of one source-to-MongoDB column mapping: the MappingColumnInfo rows
 * inherited from MappingModel, the source fields those rows can pick from, and a filtered, lazily
 * filled copy of the rows for a list box. LoadMappingColumnInfos drives loading. It reads the
 * source schema on a worker task through GetSQLServerColumn, adds the schema columns to
 * MongoDbCollectionFields, and builds mapping rows from the ReportTableDataSource columns. A
 * snapshot of the connection settings, taken after each load, lets the next call skip work when
 * nothing relevant has changed. The edit methods (add, duplicate, custom, join, remove, check)
 * change MappingColumnInfos and then call SetNumOfItemChecked and SearchColumn. SearchColumn
 * rebuilds AllDisplayMappingColumnInfos and moves a first batch into DisplayMappingColumnInfos,
 * and HandleWhenScrollChange appends more rows when it receives a larger scroll height. Several
 * tables of type names turn source type names into field type names.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using Oracle.DataAccess.Client;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Views.Query;
using MySqlHelper = SQLServer2MongoDb.Database.MySQLHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Data.Odbc;
using SQLServer2MongoDb.Views;
using ObdeNix.CrossSync.Windows;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using SQLServer2MongoDb.Windows;
using SQLServer2MongoDb.Services;
using ObdeNix.Report.ViewModels;

namespace SQLServer2MongoDb.Models
{
    public class MappingModelUI : MappingModel
    {
        #region props

        /// <summary>
        /// Live source settings. GetSQLServerColumn, IsAllowNull and the add-field handlers read
        /// ServerType, NoFileHeader, TotalColumn and the other values from it at the moment they
        /// run, so edits made between loads take effect on the next load.
        /// </summary>
        private SQLConnectionModelUI _sqlConnectionInfo;
        [JsonIgnore]
        public SQLConnectionModelUI SQLConnectionInfo => _sqlConnectionInfo;

        /// <summary>
        /// Copy of the source settings as they were after the last completed load. It stays null
        /// until the first LoadMappingColumnInfos call clones it. LoadMappingColumnInfos and
        /// LoadSQLTableColumnInfosProc pass it to IsChange, and the CSV branch of
        /// GetSQLServerColumn compares fields with it, to decide whether the schema must be read
        /// again.
        /// </summary>
        private SQLConnectionModelUI _lastSqlConnectionInfo;

        private MongoDBConnectionModelUI _mongoConnectionInfo;
        [JsonIgnore]
        public MongoDBConnectionModelUI MongoConnectionInfo => _mongoConnectionInfo;

        private QueryViewModel _query;
        [JsonIgnore]
        public QueryViewModel Query => _query;
        /// <summary>
        /// Supplies the columns that mapping rows are built from, the IsUpdateMode and IsFilled
        /// flags that steer reloading, and the Name that becomes MongoCollectionName. The loading
        /// methods read it, and only the ReportTableDataSource constructor assigns it.
        /// </summary>
        private ReportTableDataSource _tableDataSrc;

        /// <summary>
        /// Set by LoadMappingColumnInfos for the length of a load. A second call that arrives while
        /// it is true returns at once, so two loads never overlap through that entry point.
        /// </summary>
        private bool _isLoading;
        [JsonIgnore]
        public bool IsLoading
        {
            get { return _isLoading; }
            set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); }
        }

        /// <summary>
        /// Display text built by SetNumOfItemChecked, for example "Select 3/10 column".
        /// </summary>
        private string _numOfItemChecked;
        [JsonIgnore]
        public string NumOfItemChecked
        {
            get { return _numOfItemChecked; }
            set { _numOfItemChecked = value; OnPropertyChanged(nameof(NumOfItemChecked)); }
        }

        private bool _isApiServerType;
        [JsonIgnore]
        public bool IsApiServerType
        {
            get { return _isApiServerType; }
            set { _isApiServerType = value; OnPropertyChanged(nameof(IsApiServerType)); }
        }

        private bool _isMongoDbServerType;
        [JsonIgnore]
        public bool IsMongoDbServerType
        {
            get { return _isMongoDbServerType; }
            set { _isMongoDbServerType = value; OnPropertyChanged(nameof(IsMongoDbServerType)); }
        }

        /// <summary>
        /// GetSQLServerColumn sets this, together with the four flags around it, from the source
        /// server type before it reads the schema.
        /// </summary>
        private bool _allowAddNewField;
        [JsonIgnore]
        public bool AllowAddNewField
        {
            get { return _allowAddNewField; }
            set { _allowAddNewField = value; OnPropertyChanged(nameof(AllowAddNewField)); }
        }

        private bool _allowChangeDataIndex;
        [JsonIgnore]
        public bool AllowChangeDataIndex
        {
            get { return _allowChangeDataIndex; }
            set { _allowChangeDataIndex = value; OnPropertyChanged(nameof(AllowChangeDataIndex)); }
        }

        /// <summary>
        /// Unlike most neighbouring properties, this one, ListBoxHeight and MongoDbCollectionFields
        /// have no JsonIgnore, so Json.NET writes them out with the model. DeepCopyFrom copies this
        /// flag, and each MappingColumnInfo.Parse call receives it.
        /// </summary>
        private bool _allowMakeJoinColumn;
        public bool AllowMakeJoinColumn
        {
            get { return _allowMakeJoinColumn; }
            set { _allowMakeJoinColumn = value; OnPropertyChanged(nameof(AllowMakeJoinColumn)); }
        }

        /// <summary>
        /// Height given to the list box. LazyLoadMappingColumn sets it to 30 units per row plus 10,
        /// and never lets it fall below this starting value of 330.
        /// </summary>
        private double _listBoxHeight = 330;
        public double ListBoxHeight
        {
            get { return _listBoxHeight; }
            set { _listBoxHeight = value; OnPropertyChanged(nameof(ListBoxHeight)); }
        }

        /// <summary>
        /// Rows that pass the current search key and the "selected only" filter, in
        /// MappingColumnInfos order. SearchColumn rebuilds it, and it is the pool that
        /// DisplayMappingColumnInfos is filled from.
        /// </summary>
        private List<MappingColumnInfo> _allDisplayMappingColumnInfos;
        [JsonIgnore]
        public List<MappingColumnInfo> AllDisplayMappingColumnInfos
        {
            get { return _allDisplayMappingColumnInfos; }
            set { _allDisplayMappingColumnInfos = value; OnPropertyChanged(nameof(AllDisplayMappingColumnInfos)); }
        }


        /// <summary>
        /// The part of AllDisplayMappingColumnInfos that has actually been handed out for display.
        /// LazyLoadMappingColumn refills it from the start, and HandleWhenScrollChange appends to
        /// it.
        /// </summary>
        private ObservableCollection<MappingColumnInfo> _displayMappingColumnInfos;
        [JsonIgnore]
        public ObservableCollection<MappingColumnInfo> DisplayMappingColumnInfos
        {
            get { return _displayMappingColumnInfos; }
            set { _displayMappingColumnInfos = value; OnPropertyChanged(nameof(DisplayMappingColumnInfos)); }
        }

        /// <summary>
        /// Source fields the mapping rows can choose from. Each MappingColumnInfo receives this
        /// list when it is built or cloned, and the loaders add one entry per schema column, never
        /// adding a name that is already present.
        /// </summary>
        private List<MongoDBFieldInfo> _mongoDbCollectionFields;
        public List<MongoDBFieldInfo> MongoDbCollectionFields
        {
            get { return _mongoDbCollectionFields; }
            set { _mongoDbCollectionFields = value; OnPropertyChanged(nameof(MongoDbCollectionFields)); }
        }

        private Action<bool> _onErrorValueChanged;
        /// <summary>
        /// Forwards the flag to the callback given to the constructor, or does nothing when that
        /// callback is null. LoadMappingColumnInfos calls it with true after every completed load.
        /// </summary>
        public override void ErrorValueChanged(bool isError)
        {
            if (_onErrorValueChanged != null)
            {
                _onErrorValueChanged(isError);
            }
        }

        /// <summary>
        /// Starts as true. After each load it is recomputed from the MongoDB connection's
        /// ServerType, where any value other than 0 allows editing.
        /// </summary>
        private bool _allowEditMongoDBFieldName = true;
        [JsonIgnore]
        public bool AllowEditMongoDBFieldName
        {
            get { return _allowEditMongoDBFieldName; }
            set { _allowEditMongoDBFieldName = value; OnPropertyChanged(nameof(AllowEditMongoDBFieldName)); }
        }

        private bool _enableFastExport;
        [JsonIgnore]
        public bool EnableFastExport
        {
            get { return _enableFastExport; }
            set { _enableFastExport = value; OnPropertyChanged(nameof(EnableFastExport)); }
        }
        #endregion

        #region ICommands
        /// <summary>
        /// The constructors bind these commands to HandleAddNewFieldClick and HandleCloneFromClick.
        /// </summary>
        [JsonIgnore]
        public ICommand OnAddNewFieldClick { get; set; }
        [JsonIgnore]
        public ICommand OnCloneFromClick { get; set; }
        #endregion
        #region Methods
        /// <summary>
        /// Shallow copy. The list reference itself is assigned, so both models then share one
        /// MappingColumnInfos list and see each other's row changes. The field list and the flags
        /// are not copied.
        /// </summary>
        public void CopyFrom(MappingModelUI src)
        {
            MappingColumnInfos = src.MappingColumnInfos;
            SQLTableName = src.SQLTableName;
            MongoCollectionName = src.MongoCollectionName;
        }

        /// <summary>
        /// Copies the field list first and then clones each row against the new list. This order
        /// gives the cloned rows the copy's fields rather than the source model's. A null list on
        /// the source side becomes null here too.
        /// </summary>
        public void DeepCopyFrom(MappingModelUI src)
        {
            if (src.MongoDbCollectionFields != null)
            {
                MongoDbCollectionFields = new List<MongoDBFieldInfo>();
                foreach (var item in src.MongoDbCollectionFields)
                {
                    MongoDbCollectionFields.Add(new MongoDBFieldInfo(item));
                }
            }
            else
            {
                MongoDbCollectionFields = null;
            }

            if (src.MappingColumnInfos != null)
            {
                MappingColumnInfos = new List<MappingColumnInfo>();
                foreach (var item in src.MappingColumnInfos)
                {
                    MappingColumnInfos.Add(item.Clone(null, this, MongoDbCollectionFields));
                    
                }
            }
            else
            {
                MappingColumnInfos = null;
            }

            SQLTableName = src.SQLTableName;
            MongoCollectionName = src.MongoCollectionName;
            AllowMakeJoinColumn = src.AllowMakeJoinColumn;
            ListBoxHeight = src.ListBoxHeight;
        }
        #endregion
        #region Ctor
        /// <summary>
        /// Builds a model for a QueryViewModel. _tableDataSrc stays unset in this case.
        /// </summary>
        public MappingModelUI(QueryViewModel query, SQLConnectionModelUI sqlConnectionInfo, MongoDBConnectionModelUI mongoConnectionInfo, Action<bool> OnErrorValueChanged)
        {
            _query = query;
            _onErrorValueChanged = OnErrorValueChanged;
            _sqlConnectionInfo = sqlConnectionInfo;
            _mongoConnectionInfo = mongoConnectionInfo;
            OnAddNewFieldClick = new MyICommand(HandleAddNewFieldClick);
            OnCloneFromClick = new MyICommand(HandleCloneFromClick);
        }
        /// <summary>
        /// Builds a model for a ReportTableDataSource, the only constructor that sets
        /// _tableDataSrc, which LoadMappingColumnInfos and its helpers read.
        /// </summary>
        public MappingModelUI(ReportTableDataSource query, SQLConnectionModelUI sqlConnectionInfo, MongoDBConnectionModelUI mongoConnectionInfo, Action<bool> OnErrorValueChanged)
        {
            _tableDataSrc = query;
            _onErrorValueChanged = OnErrorValueChanged;
            _sqlConnectionInfo = sqlConnectionInfo;
            _mongoConnectionInfo = mongoConnectionInfo;
            OnAddNewFieldClick = new MyICommand(HandleAddNewFieldClick);
            OnCloneFromClick = new MyICommand(HandleCloneFromClick);
        }

        #endregion
        #region Implementations
        /// <summary>
        /// Appends one blank row and then refreshes the checked count and the filtered view. Its
        /// Index follows the last row in the list, so if that row has Index 7 the new one gets 8;
        /// with no rows it gets 1. The last row is used, not the highest Index.
        /// </summary>
        public void HandleAddNewFieldClick()
        {
            var curMaxIndexField = MappingColumnInfos != null && MappingColumnInfos.Count > 0 ? MappingColumnInfos[MappingColumnInfos.Count - 1] : null;
            var isFileTypeCSVOrExcel = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.Excel;
            // The source column position applies only to CSV and Excel sources: it is one past the
            // highest DataIndex in use, or 0 when the list is empty. For example, DataIndex values
            // 0, 1 and 4 give 5. Other sources get -1.
            var indexOfColumnInFile = isFileTypeCSVOrExcel ?
                                        MappingColumnInfos.Count > 0 ? MappingColumnInfos.Max(x => x.DataIndex) + 1 : 0 : -1;
            var newField = new MappingColumnInfo(MongoDbCollectionFields, this);
                newField.AddNew(curMaxIndexField != null ? curMaxIndexField.Index + 1 : 1, indexOfColumnInFile);
            if (_sqlConnectionInfo.Delimiter == 4 && _sqlConnectionInfo.ServerType == 3)
            {
                newField.VByteSize = true;
            }
            MappingColumnInfos.Add(newField);
            // For a CSV or Excel file without a header row, the column count follows the row
            // count. The snapshot is updated as well, so the TotalColumn comparison in
            // GetSQLServerColumn's CSV branch does not see the new row as a change in the
            // settings.
            if (isFileTypeCSVOrExcel &&_sqlConnectionInfo.NoFileHeader)
            {
                _sqlConnectionInfo.TotalColumn = MappingColumnInfos.Count;
                if (_lastSqlConnectionInfo != null)
                {
                    _lastSqlConnectionInfo.TotalColumn = MappingColumnInfos.Count;
                }
            }
            SetNumOfItemChecked();
            SearchColumn(_lastSearchColumnKey, false);
        }

        /// <summary>
        /// Opens a text dialog and adds one checked row per field name it receives. The text can be
        /// a JSON object or a plain list of names, one per line. An empty or blank result adds
        /// nothing and leaves the view untouched.
        /// </summary>
        public void HandleAddNewFieldsClick()
        {
            var win = new ViewFullScreenCustomWhereQuery(null, "", ServerTypeEnum.MongoDB, "Add New Fields");
            win.ShowDialog();

            var newFields = win.TextContent;

            if (string.IsNullOrWhiteSpace(newFields))
            {
                return;
            }

            Dictionary<string, object> objectToField = null;
            try
            {
                // A JSON object gives field names together with sample values. Json.NET reads
                // integers as Int64 and, with its default date handling, reads date-like strings
                // as DateTime; AddNewField uses these value types to choose the row's type. Input
                // that is not a JSON object throws, and the catch sends it to the line-based path.
                objectToField = JsonConvert.DeserializeObject<Dictionary<string, object>>(newFields);
            }
            catch
            {
                objectToField = null;
            }

            // Line-based path. Text such as "a", "b", "a" on separate lines gives the fields a and
            // b, because a repeated name is added only once and its value stays null.
            if (objectToField == null)
            {
                objectToField = new Dictionary<string, object>();
                var nameSplits = newFields.Split('\n');
                foreach (var item in nameSplits)
                {
                    if (!objectToField.ContainsKey(item))
                    {
                        objectToField.Add(item, null);
                    }

                }
            }


            foreach (var item in objectToField)
            {
                AddNewField(item.Key, item.Value);
            }

            // Same column-count update as in HandleAddNewFieldClick, done once after all the new
            // fields have been added.
            var isFileTypeCSVOrExcel = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.Excel;

            if (isFileTypeCSVOrExcel &&_sqlConnectionInfo.NoFileHeader)
            {
                _sqlConnectionInfo.TotalColumn = MappingColumnInfos.Count;
                if (_lastSqlConnectionInfo != null)
                {
                    _lastSqlConnectionInfo.TotalColumn = MappingColumnInfos.Count;
                }
            }
            SetNumOfItemChecked();
            SearchColumn(_lastSearchColumnKey, false);
        }

        /// <summary>
        /// Adds one checked row with the given name. Index and DataIndex are worked out as in
        /// HandleAddNewFieldClick, so each call bases them on the row just added before it. This
        /// method does not refresh the count or the view; the caller does that after the whole
        /// batch.
        /// </summary>
        private void AddNewField(string fieldName, object value)
        {
            var curMaxIndexField = MappingColumnInfos != null && MappingColumnInfos.Count > 0 ? MappingColumnInfos[MappingColumnInfos.Count - 1] : null;
            var indexOfColumnInFile = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.Excel ?
                                        MappingColumnInfos.Count > 0 ? MappingColumnInfos.Max(x => x.DataIndex) + 1 : 0 : -1;
            var newField = new MappingColumnInfo(MongoDbCollectionFields, this);
            newField.AddNew(curMaxIndexField != null ? curMaxIndexField.Index + 1 : 1, indexOfColumnInFile);
            newField.SQLColumnName = fieldName;
            // Only Int64 and DateTime values set a type, as "int32" and "datetime". A null or any
            // other value keeps the type chosen by AddNew.
            if (value != null && value.GetType().Name == "Int64")
            {
                newField.SQLColumnDataType = "int32";
            }
            else if (value != null && value.GetType().Name == "DateTime")
            {
                newField.SQLColumnDataType = "datetime";
            }

            // This uses the same ServerType and Delimiter test as HandleAddNewFieldClick.
            if (_sqlConnectionInfo.Delimiter == 4 && _sqlConnectionInfo.ServerType == 3)
            {
                newField.VByteSize = true;
            }

            newField.IsChecked = true;
            MappingColumnInfos.Add(newField);
        }

        private async void HandleCloneFromClick()
        {
        }

        public void HandleSrcColumnChanged(MappingColumnInfo mappingColumnInfo, MongoDBFieldInfo field)
        {
            // Showing a row's current column raises this too; only a change of type goes on.
            if (field.MongoFieldDataType == null || field.MongoFieldDataType == mappingColumnInfo.SQLColumnDataType)
            {
                return;
            }
            // Only a real change of type gets this far. The field's nullability is copied together
            // with its type.
            mappingColumnInfo.SQLDataTypeIsNullable = field.AllowNull;
            mappingColumnInfo.SQLColumnDataTypeChange = field.MongoFieldDataType;
        }

        /// <summary>
        /// Keeps duplicated rows on the same source column as the row they follow. Starting after
        /// the changed row, custom and join rows are passed over, duplicate rows take the changed
        /// row's DataIndex, and the first ordinary row that is not a duplicate ends the scan. For
        /// example, in [A, A-dup, custom, A-dup2, B], changing A updates both duplicates and stops
        /// at B. A row that is not in the list is ignored.
        /// </summary>
        public void HandleWhenDataIndexChanged(MappingColumnInfo mappingColumnInfo)
        {
            var indexColumn = MappingColumnInfos.IndexOf(mappingColumnInfo);
            if (indexColumn == -1)
            {
                return;
            }
            for (int i = indexColumn + 1; i < MappingColumnInfos.Count; i++)
            {
                if ((!MappingColumnInfos[i].IsCustomColumn && !MappingColumnInfos[i].IsJoinColumn))
                {
                    if (!MappingColumnInfos[i].IsDuplicateColumn)
                    {
                        break;
                    }
                    else
                    {
                        MappingColumnInfos[i].DataIndex = mappingColumnInfo.DataIndex;
                    }
                }
            }
        }

        private void UpdateForFastExport()
        {
            EnableFastExport = false;
        }

        /// <summary>
        /// Entry point for filling the mapping. It can return early because a load is already
        /// running, or because rows exist, the settings match the snapshot, the data source is not
        /// in update mode and no reload is forced. Otherwise it runs LoadSQLTableColumnInfosProc on
        /// a worker and awaits the new row list. It then rebuilds the filtered view, updates the
        /// count, takes a new snapshot and sends ErrorValueChanged(true).
        /// </summary>
        public async void LoadMappingColumnInfos()
        {
            if (IsLoading)
            {
                return;
            }
            SQLTableName = _sqlConnectionInfo.TableName;
            MongoCollectionName = _tableDataSrc.Name;

            UpdateForFastExport();
            // On the first call there is nothing to compare with, so the current settings become
            // the snapshot. IsChange is therefore false on that call, and the rows alone decide
            // whether the method returns early.
            if (_lastSqlConnectionInfo == null)
                _lastSqlConnectionInfo = _sqlConnectionInfo.Clone();
            if (MappingColumnInfos != null && !_lastSqlConnectionInfo.IsChange(_sqlConnectionInfo) && !_tableDataSrc.IsUpdateMode && !this._tableDataSrc.SQLConnectionInfo.IsForceReloadMapping)
                return;

            if (AllDisplayMappingColumnInfos == null)
            {
                AllDisplayMappingColumnInfos = new List<MappingColumnInfo>();
            }

            if (DisplayMappingColumnInfos == null)
            {
                DisplayMappingColumnInfos = new ObservableCollection<MappingColumnInfo>();
            }
            // Emptying the filtered list makes its count differ from any non-empty new row list,
            // so the SearchColumn call after the load rebuilds the view instead of taking its
            // early return.
            AllDisplayMappingColumnInfos.Clear();

            IsLoading = true;
            // The loaders add to this list and search it without checking for null, so it has to
            // exist before the worker task starts.
            if (MongoDbCollectionFields == null)
            {
                MongoDbCollectionFields = new List<MongoDBFieldInfo>();
            }
            var taskGetMappingColumnInfos = LoadSQLTableColumnInfosAsync();
            MappingColumnInfos = await taskGetMappingColumnInfos;
            await SearchColumnAsync(_lastSearchColumnKey);
            SetNumOfItemChecked();
            // The snapshot is taken only after the rows are in place. Until then,
            // GetSQLServerColumn and IsChange compare against the settings of the previous load.
            _lastSqlConnectionInfo = _sqlConnectionInfo.Clone();
            IsLoading = false;
            AllowEditMongoDBFieldName = _mongoConnectionInfo.ServerType != 0;
            ErrorValueChanged(true);
            // MapEmptyFields runs only when EnableFastExport is true after the load.
            if (EnableFastExport)
            {
                MapEmptyFields();
            }
        }

        /// <summary>
        /// Runs the same loader on a task, but assigns MappingColumnInfos inside the task instead
        /// of returning the list. It does not make sure MongoDbCollectionFields exists first.
        /// </summary>
        public Task LoadSQLTableColumnInfos()
        {
            return Task.Factory.StartNew(async () =>
            {
                MappingColumnInfos = LoadSQLTableColumnInfosProc();
            });
        }

        /// <summary>
        /// Worker wrapper used by LoadMappingColumnInfos. The row list is returned through the task
        /// and assigned after the await.
        /// </summary>
        private Task<List<MappingColumnInfo>> LoadSQLTableColumnInfosAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                return LoadSQLTableColumnInfosProc();
            });
        }

        /// <summary>
        /// Chooses between merging and rebuilding. In update mode, when the settings are unchanged,
        /// a reload is forced, or there are no rows yet, existing rows are kept and rows are added
        /// for new data source columns. In every other case LoadSQLServerColumn builds the rows
        /// again from scratch.
        /// </summary>
        private List<MappingColumnInfo> LoadSQLTableColumnInfosProc()
        {
            if (_tableDataSrc.IsUpdateMode)
            {
                if (!_lastSqlConnectionInfo.IsChange(_sqlConnectionInfo)
                    || this._tableDataSrc.SQLConnectionInfo.IsForceReloadMapping
                    || MappingColumnInfos == null || MappingColumnInfos.Count == 0)
                {
                    // The force flag is cleared before the reload happens, so each request to
                    // force a reload applies to one load only.
                    this._tableDataSrc.SQLConnectionInfo.IsForceReloadMapping = false;
                    if (MappingColumnInfos == null)
                    {
                        MappingColumnInfos = new List<MappingColumnInfo>();
                    }
                    // A null or empty schema, for example a CSV or API source that
                    // GetSQLServerColumn skips because nothing changed, does not empty the
                    // mapping. The existing rows are cloned, or default rows are built when there
                    // are none.
                    DataTable dtbGetinfomationOfColumns = GetSQLServerColumn();
                    if (dtbGetinfomationOfColumns == null || dtbGetinfomationOfColumns.Rows.Count == 0)
                    {
                        return LoadMappingColInfoOrDefault();
                    }
                    // Schema columns become selectable source fields, with their type names
                    // normalized by ConvertDataTypeToSrc. A name that is already in the list keeps
                    // its earlier entry, including the type it had.
                    if (_mongoDbCollectionFields == null)
                    {
                        _mongoDbCollectionFields = new List<MongoDBFieldInfo>();
                    }
                    foreach (DataRow item in dtbGetinfomationOfColumns.Rows)
                    {
                        var columnName = item["COLUMN_NAME"].ToString();
                        var sqlDataType = item["DATA_TYPE"].ToString();

                        if (_mongoDbCollectionFields.Find(x => x.MongoFieldName == columnName) == null)
                        {
                            _mongoDbCollectionFields.Add(new MongoDBFieldInfo
                            {
                                MongoFieldName = columnName,
                                MongoFieldDataType = ConvertDataTypeToSrc(sqlDataType),
                                AllowNull = IsAllowNull(item)
                            });
                        }
                    }

                    var finalMappingColumnInfos = new List<MappingColumnInfo>();

                    // First pass: for each data source column, in data source order, keep a clone
                    // of the existing row whose selected field has the column's name. Rows that
                    // match no data source column are dropped.
                    foreach (var item in _tableDataSrc.Columns)
                    {
                        var existMappingColInfo = MappingColumnInfos.Find(x => x.SelectedFieldItemText == item.Name);
                        if (existMappingColInfo != null)
                        {
                            var newMapping = existMappingColInfo.Clone(null, this, this.MongoDbCollectionFields);
                            finalMappingColumnInfos.Add(newMapping);
                        }
                    }

                    // Second pass: data source columns that have no row get a new row appended
                    // after all the kept ones. Its Index is one more than the highest Index among
                    // the rows before the merge; existing Index values 1, 2 and 5 give 6. A column
                    // is left out when Parse returns false.
                    foreach (var item in _tableDataSrc.Columns)
                    {
                        var existMappingColInfo = MappingColumnInfos.Find(x => x.SelectedFieldItemText == item.Name);
                        if (existMappingColInfo == null)
                        {
                            int index = 0;
                            foreach (var column in MappingColumnInfos)
                            {
                                if(column.Index > index)
                                {
                                    index = column.Index;
                                }
                            }
                            var newColumnInfo = new MappingColumnInfo(MongoDbCollectionFields, this);
                            if (newColumnInfo.Parse(item, index + 1, AllowMakeJoinColumn))
                            {
                                finalMappingColumnInfos.Add(newColumnInfo);
                            }
                        }
                    }

                    return finalMappingColumnInfos;
                }
            }
            return LoadSQLServerColumn();
        }

        /// <summary>
        /// Full rebuild. The schema only adds to the selectable field list, while the rows
        /// themselves come from the data source columns in LoadMappingColInfo. A null or empty
        /// schema falls back to keeping the current rows, as in the merge path.
        /// </summary>
        private List<MappingColumnInfo> LoadSQLServerColumn()
        {
            this._tableDataSrc.SQLConnectionInfo.IsForceReloadMapping = false;
            DataTable dtbGetinfomationOfColumns = GetSQLServerColumn();
            if (dtbGetinfomationOfColumns == null || dtbGetinfomationOfColumns.Rows.Count == 0)
            {
                return LoadMappingColInfoOrDefault();
            }
            foreach (DataRow item in dtbGetinfomationOfColumns.Rows)
            {
                var columnName = item["COLUMN_NAME"].ToString();
                var sqlDataType = item["DATA_TYPE"].ToString();

                // Depends on _mongoDbCollectionFields already existing. This branch does not
                // create it, unlike the update-mode branch.
                if (_mongoDbCollectionFields.Find(x => x.MongoFieldName == columnName) == null)
                {
                    _mongoDbCollectionFields.Add(new MongoDBFieldInfo
                    {
                        MongoFieldName = columnName,
                        MongoFieldDataType = ConvertDataTypeToSrc(sqlDataType),
                        AllowNull = IsAllowNull(item)
                    });
                }
            }
            return LoadMappingColInfo();
        }

        /// <summary>
        /// Fallback when no schema could be read. It clones the current rows against the field
        /// list, or builds numbered rows from the data source columns when there are no rows yet.
        /// </summary>
        private List<MappingColumnInfo> LoadMappingColInfoOrDefault()
        {
            var finalMappingCols = new List<MappingColumnInfo>();
            if (MappingColumnInfos != null && MappingColumnInfos.Count > 0)
            {
                foreach (var mappingCol in MappingColumnInfos)
                {
                    finalMappingCols.Add(mappingCol.Clone(null, this, MongoDbCollectionFields));
                }
            }
            else
            {
                int index = 1;
                foreach (var item in _tableDataSrc.Columns)
                {
                    var newMapping = new MappingColumnInfo(MongoDbCollectionFields, this);
                    if (newMapping.Parse(item, index, AllowMakeJoinColumn))
                    {
                        finalMappingCols.Add(newMapping);
                        index++;
                    }
                }
            }
            return finalMappingCols;
        }

        /// <summary>
        /// Builds new rows from the data source columns and numbers only the ones that parse. For
        /// columns A, B and C where B fails Parse, A gets Index 1 and C gets Index 2.
        /// </summary>
        private List<MappingColumnInfo> LoadMappingColInfo()
        {
            int index = 1;
            var finalMappingCols = new List<MappingColumnInfo>();
            foreach (var item in _tableDataSrc.Columns)
            {
                var newMapping = new MappingColumnInfo(MongoDbCollectionFields, this);
                if (newMapping.Parse(item, index, AllowMakeJoinColumn))
                {
                    finalMappingCols.Add(newMapping);
                    index++;
                }
            }
            return finalMappingCols;
        }

        /// <summary>
        /// Reads nullability from a schema row. For ServerType 0 or 6 the IS_NULLABLE column must
        /// read "YES", and for 1 the NULLABLE column must read "Y"; a DBNull value counts as
        /// nullable in both cases. Every other server type always reports nullable.
        /// </summary>
        private bool IsAllowNull(DataRow row)
        {
            var serverType = _sqlConnectionInfo.ServerType;
            if (serverType == 0 || serverType == 6)
            {
                return row["IS_NULLABLE"] == DBNull.Value || row["IS_NULLABLE"].ToString() == "YES";
            }
            else if (serverType == 1)
            {
                return row["NULLABLE"] == DBNull.Value || row["NULLABLE"].ToString() == "Y";
            }
            return true;
        }

        /// <summary>
        /// Doubles single quotes so a name can be placed inside a quoted SQL literal, so O'Brien
        /// becomes O''Brien. With escapeBackslash set, each backslash is doubled as well, as the
        /// MySQL query needs. A null input is returned as null.
        /// </summary>
        private static string EscapeSqlValue(string value, bool escapeBackslash = false)
        {
            if (value == null)
            {
                return value;
            }
            if (escapeBackslash)
            {
                value = value.Replace("\\", "\\\\");
            }
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the column schema of the configured source as a DataTable with at least
        /// COLUMN_NAME and DATA_TYPE, or null. Null comes back for an unknown server type, for the
        /// CSV, API and MongoDB cases where rereading is skipped, and for any exception, whose
        /// message is shown in a message box on the dispatcher. Callers treat null as "keep the
        /// current rows".
        /// </summary>
        private DataTable GetSQLServerColumn()
        {
            try
            {
                // These editing permissions are set from the server type before any reading
                // happens, so they are correct even when the method returns null or throws.
                IsApiServerType = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.API;
                IsMongoDbServerType = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB;
                AllowAddNewField = IsApiServerType || IsMongoDbServerType || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV;
                AllowChangeDataIndex = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.Excel;
                AllowMakeJoinColumn = _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL ||
                    _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer ||
                    _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle;
                if (_sqlConnectionInfo.ServerType == (int)ServerTypeEnum.CSV || _sqlConnectionInfo.ServerType == (int)ServerTypeEnum.Excel)
                {
                    if (_sqlConnectionInfo.NoFileHeader)
                    {
                        AllowAddNewField = true;
                    }
                }
                switch (_sqlConnectionInfo.ServerType)
                {
                    case (int)ServerTypeEnum.SQLServer:
                        // SQL Server: columns of the table in the named catalog, in their declared
                        // order, so the fields come out in table order.
                        var sqlMsSqlColInfomation = $@"SELECT *
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_NAME = '{EscapeSqlValue(_sqlConnectionInfo.NaturalTableName)}' AND TABLE_CATALOG = '{EscapeSqlValue(_sqlConnectionInfo.DatabaseName)}'
                    ORDER BY ORDINAL_POSITION";
                        return SQLServerHelper.GetDataTable(_sqlConnectionInfo, sqlMsSqlColInfomation);
                    case (int)ServerTypeEnum.MySQL:
                        // MySQL keeps the database in TABLE_SCHEMA. A backslash is an escape
                        // character inside MySQL string literals, so both names also have their
                        // backslashes doubled here.
                        var sqlMysqlColInfomation = $@"select * from information_schema.columns
                    where TABLE_SCHEMA = '{EscapeSqlValue(_sqlConnectionInfo.DatabaseName, true)}' and TABLE_NAME = '{EscapeSqlValue(_sqlConnectionInfo.NaturalTableName, true)}'
                    ORDER BY ordinal_position";
                        return MySqlHelper.GetDataTable(_sqlConnectionInfo, sqlMysqlColInfomation);
                    case (int)ServerTypeEnum.Oracle:
                        // Oracle stores unquoted owner names in upper case, so the database name
                        // is upper-cased to match OWNER. The table name is used exactly as given.
                        var sqlOracleColInfomation = $@"select * from dba_tab_columns WHERE TABLE_NAME = '{EscapeSqlValue(_sqlConnectionInfo.NaturalTableName)}' AND OWNER = '{EscapeSqlValue(_sqlConnectionInfo.DatabaseName.ToUpper())}' order by COLUMN_ID";
                        return OracleServerHelper.GetDataTable(_sqlConnectionInfo, sqlOracleColInfomation);
                    case (int)ServerTypeEnum.Excel:
                        // The column count is passed only for files without a header row; -1 is
                        // passed otherwise.
                        return ExcelHelper.ReadColumns(_sqlConnectionInfo.DatabaseName,
                            _sqlConnectionInfo.NaturalTableName,
                            _sqlConnectionInfo.FileEncoding,
                            _sqlConnectionInfo.StartRowIndex,
                                              _sqlConnectionInfo.NoFileHeader ? _sqlConnectionInfo.TotalColumn: -1,
                            true);
                    case (int)ServerTypeEnum.CSV:
                        // A CSV source is not read again in update mode when the data source is
                        // already filled and the file, delimiter, start row, column count, header
                        // flag and encoding all match the snapshot.
                        if (_tableDataSrc.IsUpdateMode && _tableDataSrc.IsFilled
                            && _lastSqlConnectionInfo.DatabaseName == _sqlConnectionInfo.DatabaseName
                            && _lastSqlConnectionInfo.Delimiter == _sqlConnectionInfo.Delimiter
                            && _lastSqlConnectionInfo.StartRowIndex == _sqlConnectionInfo.StartRowIndex
                            && _lastSqlConnectionInfo.TotalColumn == _sqlConnectionInfo.TotalColumn
                            && _lastSqlConnectionInfo.NoFileHeader == _sqlConnectionInfo.NoFileHeader
                            && _lastSqlConnectionInfo.FileEncoding == _sqlConnectionInfo.FileEncoding)
                        {
                            return null;
                        }
                        // A change in column count alone, while rows already exist, also skips
                        // reading. The caller then keeps the current rows, since those rows define
                        // the columns of a file without a header.
                        if (_lastSqlConnectionInfo.TotalColumn != _sqlConnectionInfo.TotalColumn
                            && MappingColumnInfos != null && MappingColumnInfos.Count > 0)
                        {
                            return null;
                        }
                        return CSVHelper.ReadColumns(_sqlConnectionInfo.DatabaseName,
                            _sqlConnectionInfo.NaturalTableName,
                            _sqlConnectionInfo.FileEncoding,
                            _sqlConnectionInfo.Delimiter,
                            _sqlConnectionInfo.StartRowIndex,
                            _sqlConnectionInfo.NoFileHeader ? _sqlConnectionInfo.TotalColumn : -1,
                            true);
                    case (int)ServerTypeEnum.API:
                        // API and MongoDB sources are read only when the data source is not yet
                        // filled or is not in update mode.
                        if (_tableDataSrc.IsUpdateMode && _tableDataSrc.IsFilled)
                        {
                            return null;
                        }
                        return ApiHelper.ReadFields(
                            null,
                            _sqlConnectionInfo.ServerName,
                            _sqlConnectionInfo.ApiGetTokenAddress,
                            _sqlConnectionInfo.CustomApiHeaderList,
                            _sqlConnectionInfo.ServiceName,
                            _sqlConnectionInfo.UserName, _sqlConnectionInfo.PassWord,
                            _sqlConnectionInfo.ApiUserNameField,
                            _sqlConnectionInfo.ApiPasswordField,
                            _sqlConnectionInfo.SortFileBy, _sqlConnectionInfo.FileEncoding, _sqlConnectionInfo.Delimiter,
                            _sqlConnectionInfo.DatabaseName,
                            _sqlConnectionInfo.FormatApiResponseDataFunction,
                            true
                        );
                    case (int)ServerTypeEnum.MongoDB:
                        if (_tableDataSrc.IsUpdateMode && _tableDataSrc.IsFilled)
                        {
                            return null;
                        }
                        return MongoDbHelper.ReadFields(_sqlConnectionInfo);
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Util.Util.DispatcherBeginInvoke(() =>
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                });
            }
            return null;
        }

        private Task<List<MongoDBFieldInfo>> LoadMongoDbCollectionFieldInfosAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                var mongoDbFields = new List<MongoDBFieldInfo>();
                return mongoDbFields;
            });
        }

        /// <summary>
        /// Two-step normalization. For example "nvarchar" gives "String", "money" gives "Decimal",
        /// "bit" passes the first step unchanged and then gives "Boolean", and "time" gives
        /// "DateTime". Both steps compare case-sensitively, so a name such as "VARCHAR" comes back
        /// unchanged.
        /// </summary>
        private string ConvertDataTypeToSrc(string dataTypeName)
        {
            var csvDataType = ConvertDataTypeToCSV(dataTypeName);
            return ConvertSQLTypeToFieldDataType(csvDataType);
        }

        /// <summary>
        /// Brings source type names into one spelling, such as "String", "Int32", "Int64",
        /// "Double", "DateTime", "Date" or "Decimal". Any name not listed is returned unchanged for
        /// the second step.
        /// </summary>
        private string ConvertDataTypeToCSV(string dataTypeName)
        {
            switch (dataTypeName)
            {
                case "string":
                case "String":
                case "varchar":
                case "nvarchar":
                case "longtext":
                case "tinytext":
                case "ntext":
                case "nchar":
                case "text":
                case "char":
                case "xml":
                case "mediumtext":
                    return "String";
                case "Int32":
                case "int32":
                case "int":
                    return "Int32";
                case "bigint":
                case "int64":
                case "Int64":
                case "long":
                    return "Int64";
                case "double":
                case "float":
                case "real":
                    return "Double";
                case "DateTime":
                case "datetime":
                case "time":
                case "datetime2":
                case "smalldatetime":
                case "datetimeoffset":
                    return "DateTime";
                case "date":
                    return "Date";
                case "decimal":
                case "numeric":
                case "Decimal":
                case "money":
                case "smallmoney":
                    return "Decimal";
                default:
                    return dataTypeName;
            }
        }

        /// <summary>
        /// Maps a BSON value's type to a FieldDataType. An unlisted BSON type gives BsonValue.
        /// </summary>
        private FieldDataType ConvertBsonTypeToFieldDataType(BsonElement element)
        {
            var bsonType = element.Value.BsonType;
            switch (bsonType)
            {
                case MongoDB.Bson.BsonType.Decimal128:
                    return FieldDataType.Decimal128;
                case MongoDB.Bson.BsonType.Double:
                    return FieldDataType.Double;
                case MongoDB.Bson.BsonType.Int32:
                    return FieldDataType.Int32;
                case MongoDB.Bson.BsonType.Int64:
                    return FieldDataType.Int64;
                case MongoDB.Bson.BsonType.String:
                    return FieldDataType.String;
                case MongoDB.Bson.BsonType.MinKey:
                    return FieldDataType.MinKey;
                case BsonType.MaxKey:
                    return FieldDataType.MaxKey;
                case BsonType.Null:
                    return FieldDataType.Null;
                case BsonType.Array:
                    // An array is classified by its first element whose type is in the list below;
                    // elements of other types are passed over. For example, [null, 3] gives
                    // Int32Array. An empty array, or one with no listed type, gives ObjectArray.
                    foreach (var item in element.Value.AsBsonArray)
                    {
                        if (item.BsonType == BsonType.Int32)
                        {
                            return FieldDataType.Int32Array;
                        }
                        else if (item.BsonType == BsonType.Int64)
                        {
                            return FieldDataType.Int64Array;
                        }
                        else if (item.BsonType == BsonType.String)
                        {
                            return FieldDataType.StringArray;
                        }
                        else if (item.BsonType == BsonType.ObjectId)
                        {
                            return FieldDataType.ObjectIdArray;
                        }
                        else if (item.BsonType == BsonType.Double)
                        {
                            return FieldDataType.DoubleArray;
                        }
                        else if (item.BsonType == BsonType.DateTime)
                        {
                            return FieldDataType.DateTimeArray;
                        }
                        else if (item.BsonType == BsonType.Boolean)
                        {
                            return FieldDataType.BooleanArray;
                        }
                    }
                    return FieldDataType.ObjectArray;
                case BsonType.Binary:
                    return FieldDataType.Binary;
                case BsonType.Timestamp:
                    return FieldDataType.Timestamp;
                case BsonType.DateTime:
                    return FieldDataType.DateTime;
                case BsonType.Undefined:
                    return FieldDataType.Undefined;
                case BsonType.RegularExpression:
                    return FieldDataType.BsonRegularExpression;
                case BsonType.ObjectId:
                    return FieldDataType.ObjectId;

                case BsonType.Document:
                    return FieldDataType.Document;
                case BsonType.JavaScriptWithScope:
                    return FieldDataType.BsonJavaScriptWithScope;
                case BsonType.JavaScript:
                    return FieldDataType.BsonJavaScript;
                case BsonType.Symbol:
                    return FieldDataType.BsonSymbol;
                case BsonType.Boolean:
                    return FieldDataType.Boolean;
                default:
                    return FieldDataType.BsonValue;
            }
        }

        /// <summary>
        /// Second normalization step, covering binary, bit, the smaller integer types, GUID, object
        /// and ObjectId names as well. Unknown names pass through unchanged, so the result can be
        /// any string.
        /// </summary>
        private string ConvertSQLTypeToFieldDataType(string sqlDataType)
        {
            switch (sqlDataType)
            {
                case "varchar":
                case "nvarchar":
                case "longtext":
                case "tinytext":
                case "ntext":
                case "nchar":
                case "text":
                case "char":
                case "xml":
                case "mediumtext":
                case "string":
                case "String":
                    return "String";
                case "long raw":
                case "bfile":
                case "clob":
                case "blob":
                case "binary":
                case "varbinary":
                    return "Binary";
                case "bit":
                    return "Boolean";
                case "Int64":
                case "long":
                case "bigint":
                    return "Int64";

                case "datetime":
                case "DateTime":
                case "datetime2":
                case "smalldatetime":
                    return "DateTime";
                case "date":
                    return "Date";
                case "datetimeoffset":
                    return "DateTime";
                case "decimal":
                case "numeric":
                case "Decimal":
                case "money":
                case "smallmoney":
                    return "Decimal";
                case "image":
                case "filestream":
                case "rowversion":
                case "timestamp":
                    return "Binary";
                case "float":
                    return "Double";

                case "Int32":
                case "int":
                    return "Int32";

                case "real":
                    return "Double";

                case "smallint":
                    return "Int32";

                case "Object":
                case "object":
                case "sql_variant":
                    return "Object";
                case "time":
                    return "DateTime";
                case "tinyint":
                    return "Int32";
                case "Guid":
                case "uniqueidentifier":
                    return "Guid";
                case "ObjectId":
                case "objectid":
                    return "ObjectId";
                default:
                    return sqlDataType;
            }
        }

        /// <summary>
        /// Maps only four lower-case names; every other name, including "String" or "int", gives
        /// FieldDataType.String.
        /// </summary>
        private FieldDataType ConvertSQLTypeToFieldDataType2(string sqlDataType)
        {
            switch (sqlDataType)
            {
                case "string":
                    return FieldDataType.String;
                case "int32":
                    return FieldDataType.Int32;
                case "datetime":
                    return FieldDataType.DateTime;
                case "date":
                    return FieldDataType.Date;
                default:
                    return FieldDataType.String;
            }
        }

        /// <summary>
        /// Coarser mapping to FieldDataType. Binary, image, GUID and variant types become String,
        /// decimal and money types become Double, and date and timestamp names become DateTime.
        /// Anything not listed becomes String.
        /// </summary>
        private FieldDataType ConvertSQLTypeToFieldDataTypeExport(string sqlDataType)
        {
            switch (sqlDataType)
            {
                case "varchar":
                case "nvarchar":
                case "tinytext":
                case "longtext":
                case "ntext":
                case "nchar":
                case "text":
                case "char":
                case "xml":
                case "String":
                case "string":
                case "mediumtext":
                    return FieldDataType.String;
                case "long raw":
                case "bfile":
                case "clob":
                case "blob":
                case "binary":
                case "varbinary":
                    return FieldDataType.String;
                case "Boolean":
                case "bit":
                    return FieldDataType.Boolean;
                case "Int64":
                case "int64":
                case "bigint":
                    return FieldDataType.Int64;
                case "datetime":
                case "DateTime":
                case "Date":
                case "datetime2":
                case "timestamp":
                case "smalldatetime":
                    return FieldDataType.DateTime;
                case "date":
                    return FieldDataType.DateTime;
                case "datetimeoffset":
                    return FieldDataType.DateTime;
                case "decimal":
                case "numeric":
                case "money":
                case "Float":
                case "Double":
                case "double":
                case "smallmoney":
                    return FieldDataType.Double;
                case "image":
                case "filestream":
                case "rowversion":
                    return FieldDataType.String;
                case "float":
                    return FieldDataType.Double;

                case "int":
                    return FieldDataType.Int32;

                case "real":
                    return FieldDataType.Double;

                case "integer":
                case "smallint":
                case "Int32":
                case "int32":
                    return FieldDataType.Int32;

                case "sql_variant":
                    return FieldDataType.String;
                case "time":
                    return FieldDataType.DateTime;
                case "tinyint":
                    return FieldDataType.Int32;
                case "uniqueidentifier":
                    return FieldDataType.String;
                default:
                    return FieldDataType.String;
            }
        }

        /// <summary>
        /// Opens the converter editor for one row. When the user confirms, the row's
        /// ConverterFunction is replaced with a new ConvertInfo built from the editor's values. On
        /// cancel the previous converter stays.
        /// </summary>
        public void HandleConvertFieldValueClicked(MappingColumnInfo columnInfo)
        {
            var viewModel = new ConvertFieldValueViewModel(columnInfo, this);
            var view = new ConvertFieldValueUserControl(viewModel);

            var queryId = columnInfo.GetQueryId();

            System.Windows.Window owner = null;

            var dialog = new DialogWindow(view, $"Convert field {columnInfo.SelectedFieldItemText} value", owner);
            // Runs whatever way the dialog ends, confirmed or cancelled.
            dialog.Closed += (ee, oo) =>
            {
                viewModel.RemoveOpenInVSCodeFile();
            };
            if (owner == null)
            {

                // Modal path: ShowCustomDialog returns true on confirmation, and the editor's
                // values are then read. A missing sub-query is stored as Guid.Empty.
                if (dialog.ShowCustomDialog(1100, 550))
                {
                    columnInfo.ConverterFunction = new ConvertInfo
                    {
                        Header = viewModel.FunctionHeader,
                        Content = viewModel.FunctionContent,
                        Type = viewModel.ConvertFieldValueType,
                        SubQueryId = viewModel.SubQuerySelected != null ? viewModel.SubQuerySelected.Value : Guid.Empty,
                        ConditionFilters = viewModel.ConditionFilterSelecteds,
                        IsVisibileConditionFilter = viewModel.IsVisibileConditionFilter,
                        ReferencesType = viewModel.ReferencesType,
                        ReferencesColumnIndex = viewModel.ReferencesTypeColumnIndex,
                        ReferencesColumnIndex2 = viewModel.ReferencesTypeColumnIndex2,
                        UseMongoValue = viewModel.UseMongoValue,
                        UseForDelete = viewModel.UseForDelete,
                        SelectedCompareValue = viewModel.SelectedCompareValue
                    };

                }
            }
            else
            {
                // Non-modal path: the values are taken in the Closing handler instead. A cancelled
                // close is ignored, and otherwise the owner window is activated first.
                dialog.Closing += (s, e) =>
                {
                    if (e.Cancel)
                    {
                        return;
                    }
                    owner.Activate();
                    if (dialog.IsOkClicked)
                    {
                        columnInfo.ConverterFunction = new ConvertInfo
                        {
                            Header = viewModel.FunctionHeader,
                            Content = viewModel.FunctionContent,
                            Type = viewModel.ConvertFieldValueType,
                            SubQueryId = viewModel.SubQuerySelected != null ? viewModel.SubQuerySelected.Value : Guid.Empty,
                            ConditionFilters = viewModel.ConditionFilterSelecteds,
                            IsVisibileConditionFilter = viewModel.IsVisibileConditionFilter,
                            ReferencesType = viewModel.ReferencesType,
                            ReferencesColumnIndex = viewModel.ReferencesTypeColumnIndex,
                            ReferencesColumnIndex2 = viewModel.ReferencesTypeColumnIndex2,
                            UseMongoValue = viewModel.UseMongoValue,
                            UseForDelete = viewModel.UseForDelete,
                            SelectedCompareValue = viewModel.SelectedCompareValue
                        };

                    }
                };
                dialog.ShowCustom(1100, 550);
            }
            return;
        }

        /// <summary>
        /// Counts checked rows over the whole list, not only the filtered ones. MappingColumnInfos
        /// must not be null.
        /// </summary>
        public void SetNumOfItemChecked()
        {
            int numOfColumn = 0;
            foreach (var item in MappingColumnInfos)
            {
                if (item.IsChecked)
                {
                    numOfColumn++;
                }
            }
            NumOfItemChecked = $"Select {numOfColumn}/{MappingColumnInfos.Count} column";
        }

        /// <summary>
        /// Asks the user for a yes or no answer. If showing the box throws, the method answers true
        /// as if the user had agreed.
        /// </summary>
        public bool ClearConverterFunctionContentConfirm(string columnName)
        {
            try
            {
                return System.Windows.Forms.MessageBox.Show("Do you want to clear converter function for column " + columnName, "Message",
                            System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Looks for two checked rows that select the same field name; rows with no name never
        /// match. The inner break ends only the inner scan, so the reported row is the one found
        /// for the last checked row that has a match. With A, B and C all checked and named "x",
        /// the result is A.
        /// </summary>
        public bool CheckDuppliceField(out MappingColumnInfo dupplice)
        {
            dupplice = null;
            if (MappingColumnInfos == null)
            {
                return false;
            }
            foreach (var item in MappingColumnInfos)
            {
                if (item.IsChecked)
                {
                    foreach (var item2 in MappingColumnInfos)
                    {
                        if (item != item2 && item2.IsChecked && !string.IsNullOrEmpty(item.SelectedFieldItemText) && item.SelectedFieldItemText == item2.SelectedFieldItemText)
                        {
                            dupplice = item2;
                            break;
                        }
                    }
                }
            }
            if (dupplice == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// For each row with a blank SQLColumnName whose field list is not null, it looks up a
        /// field by the row's SelectedFieldDataTypeItemText. A match supplies the name and type;
        /// otherwise the row's selected field text and type are used. Rows that already have a name
        /// are not touched.
        /// </summary>
        public void MapEmptyFields()
        {
            foreach (var mapCl in MappingColumnInfos)
            {
                if (string.IsNullOrWhiteSpace(mapCl.SQLColumnName))
                {
                    if (mapCl.MongoDbCollectionFields != null)
                    {
                        var field = FindMongoDbCollectionField(mapCl.SelectedFieldDataTypeItemText, mapCl.MongoDbCollectionFields);
                        if (field != null)
                        {
                            mapCl.SQLColumnName = field.MongoFieldName;
                            mapCl.SQLColumnDataTypeChange = field.MongoFieldDataType;
                        }
                        else
                        {
                            mapCl.SQLColumnName = mapCl.SelectedFieldItemText;
                            mapCl.SQLColumnDataTypeChange = mapCl.SelectedFieldDataTypeItemText;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first field whose name is exactly equal, including case, or null.
        /// </summary>
        private MongoDBFieldInfo FindMongoDbCollectionField(string name, ObservableCollection<MongoDBFieldInfo> fiels)
        {
            foreach (var item in fiels)
            {
                if (item.MongoFieldName == name)
                {
                    return item;
                }
            }
            return null;
        }

        public bool MapEmptyField(string name, int index)
        {
            return true;
        }

        /// <summary>
        /// Sets the check mark on every row, including rows hidden by the filter. The count text
        /// and the view are not refreshed here.
        /// </summary>
        public void SetCheckStatus(bool isCheck)
        {
            foreach (var item in MappingColumnInfos)
            {
                item.IsChecked = isCheck;
            }
        }

        /// <summary>
        /// Toggles the first row with this Index; if no row has it, nothing happens.
        /// </summary>
        public void SetCheckedColumn(int index)
        {
            var item = MappingColumnInfos.Where(x => x.Index == index).FirstOrDefault();
            if (item != null)
            {
                item.IsChecked = !item.IsChecked;
            }
        }

        /// <summary>
        /// After removal, the count and the filtered view are refreshed; the Index values of the
        /// remaining rows stay as they were.
        /// </summary>
        public void RemoveColumn(MappingColumnInfo column)
        {
            MappingColumnInfos.Remove(column);
            SetNumOfItemChecked();
            SearchColumn(_lastSearchColumnKey, false);
        }

        /// <summary>
        /// Inserts a copy marked as a duplicate right after the row with the given Index. That
        /// works because Index equals list position plus one, which the renumbering below restores.
        /// For rows 1, 2, 3, duplicating 2 inserts at position 2 and renumbers to 1 to 4.
        /// </summary>
        public void DuplicateColumn(int index)
        {
            var item = MappingColumnInfos.Where(x => x.Index == index).FirstOrDefault();
            if (item != null)
            {
                var itemCloned = new MappingColumnInfo(MongoDbCollectionFields, this);
                itemCloned.CopyFrom(item);
                itemCloned.IsDuplicateColumn = true;
                MappingColumnInfos.Insert(index, itemCloned);

                    // Numbering again from 1 keeps Index equal to list position plus one, which
                    // the Insert calls in this method and the next two depend on.
                    int index2 = 1;
                    foreach (var col in MappingColumnInfos)
                    {
                        col.Index = index2++;
                    }
                    SetNumOfItemChecked();
                    SearchColumn(_lastSearchColumnKey, false);
            }
        }

        /// <summary>
        /// Same insert-and-renumber pattern, but the inserted row is set up by SetCustomColumnInfo
        /// from the chosen row.
        /// </summary>
        public void MakeCustomColumn(int index)
        {
            var item = MappingColumnInfos.Where(x => x.Index == index).FirstOrDefault();
            if (item != null)
            {
                var itemCloned = new MappingColumnInfo(MongoDbCollectionFields, this);
                itemCloned.SetCustomColumnInfo(item);
                MappingColumnInfos.Insert(index, itemCloned);

                    int index2 = 1;
                    foreach (var col in MappingColumnInfos)
                    {
                        col.Index = index2++;
                    }
                    SetNumOfItemChecked();
                    SearchColumn(_lastSearchColumnKey, false);
            }
        }

        /// <summary>
        /// Same insert-and-renumber pattern, with a join row set up by SetJoinColumnInfo.
        /// </summary>
        public void MakeJoinColumn(int index)
        {
            var item = MappingColumnInfos.Where(x => x.Index == index).FirstOrDefault();
            if (item != null)
            {
                var itemCloned = new MappingColumnInfo(MongoDbCollectionFields, this);
                itemCloned.SetJoinColumnInfo(item);
                MappingColumnInfos.Insert(index, itemCloned);

                int index2 = 1;
                foreach (var col in MappingColumnInfos)
                {
                    col.Index = index2++;
                }
                SetNumOfItemChecked();
                SearchColumn(_lastSearchColumnKey, false);
            }
        }

        /// <summary>
        /// Switches the view between all rows and checked rows only, keeping the current search
        /// key.
        /// </summary>
        public void UpdateShowSelectedColumn(bool isShow)
        {
            _showSelectedColumn = isShow;
            SearchColumn(_lastSearchColumnKey, false);
        }

        /// <summary>
        /// Last scroll height passed to HandleWhenScrollChange. LazyLoadMappingColumn also uses it
        /// to decide how many rows to put in on a rebuild.
        /// </summary>
        private double _lastScrollHeight;
        private bool _isLoadingLazy;
        /// <summary>
        /// Adds rows from the filtered list, counting 30 units per row plus 10, until the shown
        /// rows cover the height. For h = 700 with 20 rows shown (610 units), rows are added until
        /// 26 are shown. The height is saved even during a rebuild, so the rebuild that follows
        /// uses the latest value.
        /// </summary>
        public void HandleWhenScrollChange(double h)
        {
            if (_displayMappingColumnInfos == null || AllDisplayMappingColumnInfos == null)
            {
                return;
            }
            _lastScrollHeight = h;
            if (_isLoadingLazy)
            {
                return;
            }

            // If the rows already shown are enough for this height, nothing is added, so scrolling
            // back up never removes rows.
            if (DisplayMappingColumnInfos.Count * 30 + 10 > _lastScrollHeight)
            {
                return;
            }
            foreach (var item in AllDisplayMappingColumnInfos)
            {
                if (!_displayMappingColumnInfos.Contains(item))
                {
                    _displayMappingColumnInfos.Add(item);
                    // The two-row allowance makes it stop only once the rows shown pass the height
                    // by about two rows.
                    if ((_displayMappingColumnInfos.Count - 2) * 30 + 10 > _lastScrollHeight)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the shown rows from the start. The box height is set for every filtered row, so
        /// the scroll range covers rows that are not loaded yet. The flag stops
        /// HandleWhenScrollChange from adding rows during the rebuild.
        /// </summary>
        private void LazyLoadMappingColumn()
        {
            _isLoadingLazy = true;
            ListBoxHeight = AllDisplayMappingColumnInfos.Count * 30 + 10;
            if(ListBoxHeight < 330)
            {
                ListBoxHeight = 330;
            }

            _displayMappingColumnInfos.Clear();
            foreach (var item in AllDisplayMappingColumnInfos)
            {
                // Lists of 40 rows or fewer are shown whole. Longer lists stop after more than 20
                // rows once they cover the last scroll height; with no scroll yet (height 0), that
                // is after 21 rows.
                if(AllDisplayMappingColumnInfos.Count > 40)
                {
                    if(DisplayMappingColumnInfos.Count > 20 && DisplayMappingColumnInfos.Count * 30 + 10> _lastScrollHeight)
                    {
                        break;
                    }
                }
                _displayMappingColumnInfos.Add(item);
            }
            _isLoadingLazy = false;
        }
        private bool _showSelectedColumn = false;
        private string _lastSearchColumnKey;
        /// <summary>
        /// Filters the rows and refreshes the view. The key is stored first so that later edits can
        /// run the same search again. A blank key matches every row. Any other key is trimmed and
        /// compared, ignoring case, as a substring of SQLColumnName or of the selected field's
        /// text. The "selected only" switch then keeps only checked rows.
        /// </summary>
        public void SearchColumn(string searchKey, bool isAsync=false)
        {
            _lastSearchColumnKey = searchKey;
            if(AllDisplayMappingColumnInfos == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(searchKey))
            {
                // If there is no search key, no "selected only" filter, and the filtered list
                // already has as many rows as the mapping, the method returns before the rebuild
                // and the lazy load.
                if(!_showSelectedColumn && AllDisplayMappingColumnInfos.Count == MappingColumnInfos.Count)
                {
                    return;
                }

                AllDisplayMappingColumnInfos.Clear();
                foreach (var column in MappingColumnInfos)
                {
                    if (!_showSelectedColumn)
                    {
                        AllDisplayMappingColumnInfos.Add(column);
                    }
                    else
                    {
                        if (column.IsChecked)
                        {
                            AllDisplayMappingColumnInfos.Add(column);
                        }
                    }
                }
            }
            else
            {
                searchKey = searchKey.Trim().ToLower();
                AllDisplayMappingColumnInfos.Clear();
                foreach (var column in MappingColumnInfos)
                {
                    if (column.SQLColumnName.ToLower().Contains(searchKey)
                        || (!string.IsNullOrWhiteSpace(column.SelectedFieldItemText) && column.SelectedFieldItemText.ToLower().Contains(searchKey)))
                    {
                        if (!_showSelectedColumn)
                        {
                            AllDisplayMappingColumnInfos.Add(column);
                        }
                        else
                        {
                            if (column.IsChecked)
                            {
                                AllDisplayMappingColumnInfos.Add(column);
                            }
                        }
                    }
                }
            }
            // SearchColumnAsync calls this on a worker task. In that case the view update is
            // passed to Util.Util.DispatcherInvoke rather than run on the calling thread.
            if (isAsync)
            {
                Util.Util.DispatcherInvoke(() =>
                {
                    LazyLoadMappingColumn();
                });
            }
            else
            {
                LazyLoadMappingColumn();
            }
        }

        /// <summary>
        /// Runs SearchColumn, with isAsync set, on a task started by Task.Factory.StartNew, so that
        /// the filtering itself happens away from the caller.
        /// </summary>
        public Task SearchColumnAsync(string searchKey)
        {
            return Task.Factory.StartNew(() =>
            {
                SearchColumn(searchKey, true);
            });
        }
        #endregion

        /// <summary>
        /// False as soon as any row, checked or not, reports an error. Otherwise true only when at
        /// least one row is checked, so an empty list is not valid.
        /// </summary>
        [JsonIgnore]
        public bool IsValidInfomation
        {
            get 
            {
                var hasData = false;
                foreach (var item in MappingColumnInfos)
                {
                    if (item.IsErrorField)
                    {
                        return false;
                    }
                    if (item.IsChecked)
                    {
                        hasData = true;
                    }
                }
                return hasData;
            }
        }
    }

}
