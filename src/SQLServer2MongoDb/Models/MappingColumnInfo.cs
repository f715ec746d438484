/*
 * A bindable row model pairs one source column (SQL Server, MySQL, Oracle, Excel, CSV, API or
 * MongoDB schema rows) with a target MongoDB field, and holds per-row insert/update flags,
 * converter scripts and a computed error state. The Parse methods fill the source side from a
 * schema DataRow, while the UI fills the target field name and type. Setters chain into
 * UpdateErrorValue, which compares the chosen target type with four type-mapping tables, and into
 * UpdateEnableConvertButton. Changes are reported upward in two ways: through the optional
 * MappingModelUI owner for checked counts, error totals and converter dialogs, and through the
 * optional _onCheckChanged callback. PreventRaiseEvent and _isRaiseCheckChangeEvent mute these
 * during bulk copies and programmatic flag changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows.Input;
using ObdeNix.Report.ViewModels;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;

namespace SQLServer2MongoDb.Models
{
    public class MappingColumnInfo : ValidateBindableBase
    {
        /// <summary>
        /// Optional owner grid model. When it is null, checked-count and error notifications are
        /// skipped, the convert command is not created, and ClearConverterFunction returns without
        /// prompting.
        /// </summary>
        private MappingModelUI _mappingModelUI;
        /// <summary>
        /// Receives this row and a change kind: None from any check-flag setter, Insert or Update
        /// from the two check commands built in the constructor.
        /// </summary>
        private Action<MappingColumnInfo, SQLServer2MongoDb.Base.Enum.ConverterCheckChangeType> _onCheckChanged;
        /// <summary>
        /// Gates the callback only for the four insert/update flag setters. The Set* helpers below
        /// lower it around a single assignment. It does not affect IsChecked, which always invokes
        /// the callback.
        /// </summary>
        private bool _isRaiseCheckChangeEvent = true;

        /// <summary>
        /// -1 marks a row that has not been positioned yet. The Parse methods assign the caller's
        /// running counter here.
        /// </summary>
        private int _index = -1;
        public int Index { get { return _index; } set { _index = value; OnPropertyChanged("Index"); } }
        public bool IsCustomColumn { get; set; }
        public bool IsJoinColumn { get; set; }
        public bool IsDuplicateColumn { get; set; }
        /// <summary>
        /// Position of the value in the source data, which may differ from Index. Excel, CSV and
        /// API rows read it from the INDEX column, and AddNew falls back to Index when given -1.
        /// </summary>
        private int _dataIndex = -1;
        public int DataIndex { get { return _dataIndex; } set { _dataIndex = value; OnPropertyChanged("DataIndex"); } }
        /// <summary>
        /// Mutes only the calls into the owner (SetNumOfItemChecked, ErrorValueChanged and the
        /// clear-converter prompt). OnPropertyChanged and _onCheckChanged still fire while it is
        /// set. CopyFrom and Clone raise it while filling a row.
        /// </summary>
        [JsonIgnore]
        public bool PreventRaiseEvent { get; set; }
        private bool _isChecked;
        /// <summary>
        /// The field is assigned before UpdateErrorValue runs because that method reads _isChecked.
        /// IsEnableRow is raised too because it is derived from this flag. The callback fires here
        /// even when _isRaiseCheckChangeEvent is false.
        /// </summary>
        public bool IsChecked { get { return _isChecked; } set { _isChecked = value; OnPropertyChanged("IsChecked"); OnPropertyChanged("IsEnableRow"); UpdateErrorValue(); if (_mappingModelUI != null && !PreventRaiseEvent) { _mappingModelUI.SetNumOfItemChecked(); }; if (_onCheckChanged != null) { _onCheckChanged(this, SQLServer2MongoDb.Base.Enum.ConverterCheckChangeType.None); } } }
        [JsonIgnore]
        public bool IsEnableRow { get { if (_mappingModelUI != null && _mappingModelUI.EnableFastExport) return false; return IsChecked; } set { return; } }
        /// <summary>
        /// Insert and update both default to on for new rows. ResetInsertUpdateChecked and
        /// SetCustomColumnInfo clear them through the backing fields, which skips the callback.
        /// </summary>
        private bool _isInsertChecked = true;
        public bool IsInsertChecked { get { return _isInsertChecked; } set { _isInsertChecked = value; OnPropertyChanged("IsInsertChecked"); if (_onCheckChanged != null && _isRaiseCheckChangeEvent) { _onCheckChanged(this, SQLServer2MongoDb.Base.Enum.ConverterCheckChangeType.None); } } }
        private bool _isInsertNotNullChecked;
        public bool IsInsertNotNullChecked { get { return _isInsertNotNullChecked; } set { _isInsertNotNullChecked = value; OnPropertyChanged("IsInsertNotNullChecked"); if (_onCheckChanged != null && _isRaiseCheckChangeEvent) { _onCheckChanged(this, SQLServer2MongoDb.Base.Enum.ConverterCheckChangeType.None); } } }
        private bool _isUpdateChecked = true;
        public bool IsUpdateChecked { get { return _isUpdateChecked; } set { _isUpdateChecked = value; OnPropertyChanged("IsUpdateChecked"); if (_onCheckChanged != null && _isRaiseCheckChangeEvent) { _onCheckChanged(this, SQLServer2MongoDb.Base.Enum.ConverterCheckChangeType.None); } } }
        private bool _isUpdateIfNullChecked;
        public bool IsUpdateIfNullChecked { get { return _isUpdateIfNullChecked; } set { _isUpdateIfNullChecked = value; OnPropertyChanged("IsUpdateIfNullChecked"); if (_onCheckChanged != null && _isRaiseCheckChangeEvent) { _onCheckChanged(this, SQLServer2MongoDb.Base.Enum.ConverterCheckChangeType.None); } } }

        private bool _isErrorField;
        /// <summary>
        /// Fast export overrides any error to false before notifying. The owner is then told to
        /// recount errors unless PreventRaiseEvent is set. Because every UpdateErrorValue pass ends
        /// here, HasContentConverter is refreshed at the same time.
        /// </summary>
        public bool IsErrorField { get { return _isErrorField; } set { _isErrorField = value; if (_mappingModelUI != null && _mappingModelUI.EnableFastExport) { _isErrorField = false; }; OnPropertyChanged("IsErrorField"); if (_mappingModelUI != null && !PreventRaiseEvent) _mappingModelUI.ErrorValueChanged(true); HasContentConverter = IsChecked && _converterFunction != null && !string.IsNullOrEmpty(_converterFunction.Content); } }

        private string _sqlColumnName;
        /// <summary>
        /// Renaming revalidates immediately, because a blank name on a checked row is an error.
        /// </summary>
        public string SQLColumnName { get { return _sqlColumnName; } set { _sqlColumnName = value; OnPropertyChanged("SQLColumnName"); UpdateErrorValue(); } }

        private string _sqlColumnDataType;
        public string SQLColumnDataType { get { return _sqlColumnDataType; } set { _sqlColumnDataType = value; OnPropertyChanged("SQLColumnDataType"); } }

        /// <summary>
        /// Binding entry point for a user edit of the source type. Unlike SQLColumnDataType, it
        /// also refreshes the convert button, revalidates, and may ask to drop an existing
        /// converter. The parsers write SQLColumnDataType directly, so loading never triggers that
        /// prompt.
        /// </summary>
        public string SQLColumnDataTypeChange { get { return SQLColumnDataType; } set { SQLColumnDataType = value; OnPropertyChanged("SQLColumnDataTypeChange"); UpdateEnableConvertButton(); UpdateErrorValue(); ClearConverterFunction(); } }

        private bool _allowChangeSQLDataType;
        public bool AllowChangeSQLDataType { get { return _allowChangeSQLDataType; } set { _allowChangeSQLDataType = value; OnPropertyChanged("AllowChangeSQLDataType"); } }

        private bool _allowChangeSQLColumnName;
        public bool AllowChangeSQLColumnName { get { return _allowChangeSQLColumnName; } set { _allowChangeSQLColumnName = value; OnPropertyChanged("AllowChangeSQLColumnName"); } }

        /// <summary>
        /// Defaults to 10. VByteSize only controls whether the UI shows this value.
        /// </summary>
        private int _byteSize = 10;
        public int ByteSize { get { return _byteSize; } set { _byteSize = value; OnPropertyChanged("ByteSize"); } }

        [JsonIgnore]
        public bool IsStringColumn { get { return SQLColumnDataType == "varchar" || SQLColumnDataType == "varchar2" || SQLColumnDataType == "nvarchar2" || SQLColumnDataType == "nvarchar" || SQLColumnDataType == "char"; } }

        [JsonIgnore]
        public bool IsMongoIntegerField { get { return SelectedFieldDataTypeItemText == "Int32" || SelectedFieldDataTypeItemText == "Int64"; } }

        private bool _visibleByteSize;
        public bool VByteSize { get { return _visibleByteSize; } set { _visibleByteSize = value; OnPropertyChanged("VByteSize"); } }

        private string _sqlColumnDataTypeLength;
        public string SQLColumnDataTypeLength { get { return _sqlColumnDataTypeLength; } set { _sqlColumnDataTypeLength = value; OnPropertyChanged("SQLColumnDataTypeLength"); } }

        private bool _sqlDataTypeIsNullable;
        public bool SQLDataTypeIsNullable { get { return _sqlDataTypeIsNullable; } set { _sqlDataTypeIsNullable = value; OnPropertyChanged("SQLDataTypeIsNullable"); } }

        /// <summary>
        /// The display form of the type. For example, nvarchar with length "-1" gives
        /// "nvarchar(MAX)", decimal with "18, 2" gives "decimal(18, 2)", and a null length gives
        /// the bare type. The setter ignores writes so a binding can target it.
        /// </summary>
        public string SQLColumnDataTypeName { get { return _sqlColumnDataTypeLength == null ? _sqlColumnDataType : $"{_sqlColumnDataType}({(_sqlColumnDataTypeLength == "-1" ? "MAX" : _sqlColumnDataTypeLength)})"; } set { return; } }

        private string _mongoFieldName;
        public string MongoFieldName { get { return _mongoFieldName; } set { _mongoFieldName = value; OnPropertyChanged("MongoFieldName"); } }

        private Base.Enum.FieldDataType _mongoFieldDataType;
        public Base.Enum.FieldDataType MongoFieldDataType { get { return _mongoFieldDataType; } set { _mongoFieldDataType = value; OnPropertyChanged("MongoFieldDataType"); } }

        private ObservableCollection<MongoDBFieldInfo> _mongoDbCollectionFields;
        [JsonIgnore]
        public ObservableCollection<MongoDBFieldInfo> MongoDbCollectionFields { get { return _mongoDbCollectionFields; } set { _mongoDbCollectionFields = value; OnPropertyChanged("MongoDbCollectionFields"); } }

        private MongoDBFieldInfo _selectedFieldItem;
        [JsonIgnore]
        public MongoDBFieldInfo SelectedFieldItem { get { return _selectedFieldItem; } set { _selectedFieldItem = value; OnPropertyChanged("SelectedFieldItem"); SelectedFieldChanged(); } }

        private string _selectedFieldItemText;
        /// <summary>
        /// Either target selection changing re-evaluates whether the convert button can be enabled.
        /// </summary>
        public string SelectedFieldItemText { get { return _selectedFieldItemText; } set { _selectedFieldItemText = value; OnPropertyChanged("SelectedFieldItemText"); UpdateEnableConvertButton(); } }

        private string _selectedFieldDataTypeItemText = "String";
        /// <summary>
        /// Starts as "String", so UpdateEnableConvertButton only ever sees a null here if one is
        /// assigned explicitly.
        /// </summary>
        public string SelectedFieldDataTypeItemText { get { return _selectedFieldDataTypeItemText; } set { _selectedFieldDataTypeItemText = value; OnPropertyChanged("SelectedFieldDataTypeItemText"); UpdateEnableConvertButton(); } }

        private ConvertInfo _converterFunction;
        /// <summary>
        /// Revalidates because a non-empty converter is what clears a type-mismatch error in
        /// UpdateErrorValue. HasContentConverter is true only for a checked row whose converter has
        /// content.
        /// </summary>
        public ConvertInfo ConverterFunction { get { return _converterFunction; } set { _converterFunction = value; OnPropertyChanged("ConverterFunction"); UpdateErrorValue(); HasContentConverter = IsChecked && _converterFunction != null && !string.IsNullOrEmpty(_converterFunction.Content); } }

        private bool _hasContentConverter;
        public bool HasContentConverter { get { return _hasContentConverter; } set { _hasContentConverter = value; OnPropertyChanged("HasContentConverter"); } }

        private bool _enableConvertButton;
        public bool EnableConvertButton { get { return _enableConvertButton; } set { _enableConvertButton = value; OnPropertyChanged("EnableConvertButton"); } }
        //Khai enable flag để cho phép việc convert outup data
        [JsonIgnore]
        public bool EnableConverter { get { return IsChecked && EnableConvertButton && HasContentConverter && ConverterFunction != null && ConverterFunction.IsValid; } }

        private SimpleConvertInfo _checkInsertFunction;
        /// <summary>
        /// HasContentCheckInsert is computed only when this function is assigned, using the
        /// IsChecked and IsInsertChecked values current at that moment.
        /// </summary>
        public SimpleConvertInfo CheckInsertFunction { get { return _checkInsertFunction; } set { _checkInsertFunction = value; OnPropertyChanged("CheckInsertFunction"); HasContentCheckInsert = IsChecked && IsInsertChecked && _checkInsertFunction != null && !string.IsNullOrEmpty(_checkInsertFunction.Content); } }

        private bool _hasContentCheckInsert;
        public bool HasContentCheckInsert { get { return _hasContentCheckInsert; } set { _hasContentCheckInsert = value; OnPropertyChanged("HasContentCheckInsert"); } }

        private SimpleConvertInfo _checkUpdateFunction;
        /// <summary>
        /// Same rule as the insert check, using IsUpdateChecked instead of IsInsertChecked.
        /// </summary>
        public SimpleConvertInfo CheckUpdateFunction { get { return _checkUpdateFunction; } set { _checkUpdateFunction = value; OnPropertyChanged("CheckUpdateFunction"); HasContentCheckUpdate = IsChecked && IsUpdateChecked && _checkUpdateFunction != null && !string.IsNullOrEmpty(_checkUpdateFunction.Content); } }

        private bool _hasContentCheckUpdate;
        public bool HasContentCheckUpdate { get { return _hasContentCheckUpdate; } set { _hasContentCheckUpdate = value; OnPropertyChanged("HasContentCheckUpdate"); } }

        private void UpdateEnableConvertButton()
        {
            // The button needs a non-blank target field name and a non-null target type.
            EnableConvertButton = !string.IsNullOrWhiteSpace(SelectedFieldItemText) && SelectedFieldDataTypeItemText != null;
        }

        /// <summary>
        /// Decides IsErrorField for the row. An unchecked row is never an error. A checked row with
        /// no name or a null type is an error. Otherwise the target type must equal one of four
        /// mapping results, or a non-empty converter must exist. For example, source "int" with
        /// target "Int32" matches the first table and gives no error. Source "int" with target
        /// "String" matches none of them, so the row is an error until converter content is added.
        /// </summary>
        private void UpdateErrorValue()
        {
            if (!_isChecked)
            {
                IsErrorField = false;
                return;
            }
            // Only a null type is rejected here. An empty string passes on to the mapping tables,
            // where it falls to their default "Object" entries.
            if (string.IsNullOrWhiteSpace(SQLColumnName) || SQLColumnDataType == null)
            {
                IsErrorField = true;
                return;
            }
            // Any one matching table is enough. For example, "bigint" accepts Int64 from the first
            // table or Int32 from the second.
            if (SelectedFieldDataTypeItemText != ConvertSQLDataTypeToMongodbDataType()
                && SelectedFieldDataTypeItemText != ConvertSQLDataTypeToMongodbDataType2()
                && SelectedFieldDataTypeItemText != ConvertSQLDataTypeToMongodbDataType3()
                && SelectedFieldDataTypeItemText != ConvertSQLDataTypeToMongodbDataType4())
            {
                IsErrorField = ConverterFunction == null || string.IsNullOrWhiteSpace(ConverterFunction.Content);
                return;
            }
            IsErrorField = false;
        }

        private void ClearConverterFunction()
        {
            // Acts only for a user-driven type change on a row that already has converter content
            // and an owner to show the prompt.
            if (PreventRaiseEvent || !HasContentConverter || _mappingModelUI == null)
                return;
            // If the user confirms, the converter is dropped. Otherwise the converter editor is
            // reopened so the script can be adapted to the new source type.
            if (_mappingModelUI.ClearConverterFunctionContentConfirm(SQLColumnName))
                ConverterFunction = null;
            else
                HandleConvertClicked();
        }

        public Guid GetQueryId()
        {
            // Returns Guid.Empty whenever any link in the owner-to-query chain is missing, so
            // callers must treat Empty as "no query".
            if (_mappingModelUI == null || _mappingModelUI.Query == null || _mappingModelUI.Query.Query == null)
                return Guid.Empty;
            return _mappingModelUI.Query.Query.Id;
        }

        [JsonIgnore]
        public object SubQueryMongoData { get; set; }
        /// <summary>
        /// Ẩn click
        /// </summary>
        public void SetIsInsertChecked(bool value)
        {
            // Sets the flag without notifying _onCheckChanged. The property still raises
            // OnPropertyChanged, so bindings refresh.
            _isRaiseCheckChangeEvent = false;
            IsInsertChecked = value;
            _isRaiseCheckChangeEvent = true;
        }
        public void SetIsUpdateChecked(bool value)
        {
            _isRaiseCheckChangeEvent = false;
            IsUpdateChecked = value;
            _isRaiseCheckChangeEvent = true;
        }
        public void SetIsUpdateIfNullChecked(bool value)
        {
            _isRaiseCheckChangeEvent = false;
            IsUpdateIfNullChecked = value;
            _isRaiseCheckChangeEvent = true;
        }
        public void SetIsInsertNotNullChecked(bool value)
        {
            _isRaiseCheckChangeEvent = false;
            IsInsertNotNullChecked = value;
            _isRaiseCheckChangeEvent = true;
        }
        /// <summary>
        /// Phục vụ cho việc sửa cấu hình bảng đồng thời reset khi đích mongo bị thay đổi 
        /// </summary>
        public void ResetInsertUpdateChecked()
        {
            // Writes the backing fields directly, so neither OnPropertyChanged nor the callback
            // fires. Bound controls show the old values until some later notification.
            _isInsertChecked = false;
            _isUpdateChecked = false;
        }
        [JsonIgnore]
        public ICommand OnConvertClick { get; set; }
        [JsonIgnore]
        public ICommand OnCheckInsertClick { get; set; }
        [JsonIgnore]
        public ICommand OnCheckUpdateClick { get; set; }

        public MappingColumnInfo()
        {

        }

        /// <summary>
        /// Main constructor. The owner and callback are stored first so that setters run later can
        /// use them.
        /// </summary>
        public MappingColumnInfo(List<MongoDBFieldInfo> mongoDBFieldInfos, MappingModelUI mappingModelUI = null,
            Action<MappingColumnInfo, SQLServer2MongoDb.Base.Enum.ConverterCheckChangeType> onCheckChanged = null)
        {
            _mappingModelUI = mappingModelUI;
            _onCheckChanged = onCheckChanged;
            MongoDbCollectionFields = new ObservableCollection<MongoDBFieldInfo>();
            if (mongoDBFieldInfos != null)
            {
                foreach (var field in mongoDBFieldInfos)
                {
                    // Builds a new MongoDBFieldInfo from each entry rather than adding the passed
                    // instance, so several rows can be built from one source list.
                    MongoDbCollectionFields.Add(new MongoDBFieldInfo(field));
                }
            }
            if (_mappingModelUI != null)
            {
                // The convert command exists only with an owner, which keeps HandleConvertClicked
                // from running against a null owner through the UI.
                OnConvertClick = new MyICommand(HandleConvertClicked);
            }
            if (onCheckChanged != null)
            {
                // These lambdas read the field rather than the parameter, so they use whatever
                // callback is stored when the command runs.
                OnCheckInsertClick = new MyICommand(() => _onCheckChanged(this, SQLServer2MongoDb.Base.Enum.ConverterCheckChangeType.Insert));
                OnCheckUpdateClick = new MyICommand(() => _onCheckChanged(this, SQLServer2MongoDb.Base.Enum.ConverterCheckChangeType.Update));
            }
        }

        /// <summary>
        /// Converts to a list and delegates. A null collection stays null, so the row ends up with
        /// an empty field list.
        /// </summary>
        public MappingColumnInfo(ObservableCollection<MongoDBFieldInfo> mongoDBFieldInfos, MappingModelUI mappingModelUI = null,
            Action<MappingColumnInfo, SQLServer2MongoDb.Base.Enum.ConverterCheckChangeType> onCheckChanged = null)
            : this(mongoDBFieldInfos == null ? null : mongoDBFieldInfos.ToList(), mappingModelUI, onCheckChanged)
        {
        }

        /// <summary>
        /// Parse column info dùng cho chuyển đổi query sang cột mongo.
        /// </summary>
        public bool Parse(ReportColumnDataSource cl, int index, bool makeJoinColumn)
        {
            SQLDataTypeIsNullable = true;
            Index = index;
            DataIndex = index;
            // Fills the target side from a report column and leaves the source name and type
            // unset. Join columns lock both source edits.
            SelectedFieldItemText = cl.Name;
            SelectedFieldDataTypeItemText = cl.DataType;
            AllowChangeSQLDataType = !makeJoinColumn;
            AllowChangeSQLColumnName = !makeJoinColumn;
            IsJoinColumn = makeJoinColumn;
            return true;
        }

        /// <summary>
        /// Dispatches on the numeric server type. An unknown type returns false without touching
        /// the row or the index. SQL Server and MySQL share one parser.
        /// </summary>
        public bool Parse(int serverType, DataRow row, ref int index)
        {
            if (serverType == (int)ServerTypeEnum.SQLServer || serverType == (int)ServerTypeEnum.MySQL)
            {
                return ParseSQL(row, ref index);
            }
            else if (serverType == (int)ServerTypeEnum.Oracle)
            {
                return ParseOracle(row, ref index);
            }
            else if (serverType == (int)ServerTypeEnum.Excel)
            {
                return ParseExcel(row, ref index);
            }
            else if (serverType == (int)ServerTypeEnum.CSV)
            {
                return ParseCSV(row, ref index);
            }
            else if (serverType == (int)ServerTypeEnum.API)
            {
                return ParseApi(row, ref index);

            }
            else if (serverType == (int)ServerTypeEnum.MongoDB)
            {
                return ParseMongo(row, ref index);
            }
            else
                return false;
        }
        public bool ParseSQL(DataRow row, ref int index)
        {

            // Rows without a name are rejected before index advances, so the caller's counter
            // counts only accepted columns.
            if (row["COLUMN_NAME"] == DBNull.Value) return false;
            // A missing IS_NULLABLE value is treated as nullable, and only the text "YES" counts
            // as nullable otherwise.
            SQLDataTypeIsNullable = row["IS_NULLABLE"] == DBNull.Value ||
                row["IS_NULLABLE"].ToString() == "YES";
            // Post-increment: with index 3 the row gets Index 3 and the caller's variable becomes
            // 4.
            Index = index++;
            SQLColumnName = row["COLUMN_NAME"].ToString();
            SQLColumnDataType = row["DATA_TYPE"] == DBNull.Value
                ? "" : row["DATA_TYPE"].ToString();

            if (SQLColumnDataType == "varchar" || SQLColumnDataType == "nvarchar"
                || SQLColumnDataType == "char" || SQLColumnDataType == "nchar"
                || SQLColumnDataType == "binary" || SQLColumnDataType == "varbinary")
            {
                // String and binary types take their length from CHARACTER_MAXIMUM_LENGTH. A value
                // of -1 is later displayed as MAX by SQLColumnDataTypeName.
                SQLColumnDataTypeLength = row["CHARACTER_MAXIMUM_LENGTH"] == DBNull.Value
                ? "" : row["CHARACTER_MAXIMUM_LENGTH"].ToString();
            }
            else if (SQLColumnDataType == "datetime2" || SQLColumnDataType == "datetimeoffset" || SQLColumnDataType == "time")
            {
                SQLColumnDataTypeLength = row["DATETIME_PRECISION"] == DBNull.Value
                    ? "" : row["DATETIME_PRECISION"].ToString();
            }
            else if (SQLColumnDataType == "decimal" || SQLColumnDataType == "numeric" || SQLColumnDataType == "integer")
            {
                // Precision and scale are joined as text. For example, precision 18 and scale 2
                // give "18, 2".
                SQLColumnDataTypeLength = row["NUMERIC_PRECISION"] == DBNull.Value
                    ? "" : row["NUMERIC_PRECISION"].ToString();
                if (row["NUMERIC_SCALE"] != DBNull.Value)
                {
                    SQLColumnDataTypeLength += ", " + row["NUMERIC_SCALE"].ToString();
                }
            }
            else if (SQLColumnDataType == "longtext")
            {
                // A longtext column with a utf8mb4 character set is relabelled "json", which the
                // first mapping table turns into Object.
                if (row["CHARACTER_SET_NAME"] != DBNull.Value)
                {
                    if (row["CHARACTER_SET_NAME"].ToString() == "utf8mb4" || row["CHARACTER_SET_NAME"].ToString() == "utf8mb4_unicode_ci")
                    {
                        SQLColumnDataType = "json";
                    }
                }
            }

            return true;
        }
        public bool ParseMongo(DataRow row, ref int index)
        {
            if (row["COLUMN_NAME"] == DBNull.Value) return false;
            // MongoDB schema columns are always nullable and fully editable.
            SQLDataTypeIsNullable = true;
            Index = index++;
            SQLColumnName = row["COLUMN_NAME"].ToString();
            SQLColumnDataType = row["DATA_TYPE"].ToString();
            AllowChangeSQLDataType = true;
            AllowChangeSQLColumnName = true;
            return true;

        }
        public bool ParseOracle(DataRow row, ref int index)
        {
            if (row["COLUMN_NAME"] == DBNull.Value) return false;
            // Oracle marks nullable columns with "Y". A missing value is treated as nullable.
            SQLDataTypeIsNullable = row["NULLABLE"] == DBNull.Value ||
                row["NULLABLE"].ToString() == "Y";
            Index = index++;
            SQLColumnName = row["COLUMN_NAME"].ToString();
            // Lowercased so the type comparisons and the mapping tables, which use lowercase
            // names, can match Oracle's uppercase type names.
            SQLColumnDataType = row["DATA_TYPE"] == DBNull.Value
                ? "" : row["DATA_TYPE"].ToString().ToLower();

            if (SQLColumnDataType == "varchar" || SQLColumnDataType == "varchar2"
                || SQLColumnDataType == "nvarchar2" || SQLColumnDataType == "nvarchar"
                || SQLColumnDataType == "char" || SQLColumnDataType == "nchar"
                || SQLColumnDataType == "binary" || SQLColumnDataType == "blob"
                || SQLColumnDataType == "clob" || SQLColumnDataType == "varbinary")
            {
                SQLColumnDataTypeLength = row["DATA_LENGTH"] == DBNull.Value
                ? "" : row["DATA_LENGTH"].ToString();
            }
            else if (SQLColumnDataType == "datetime2" || SQLColumnDataType == "datetimeoffset" || SQLColumnDataType == "time")
            {
                SQLColumnDataTypeLength = row["DATA_PRECISION"] == DBNull.Value
                    ? "" : row["DATA_PRECISION"].ToString();
            }
            else if (SQLColumnDataType == "decimal" || SQLColumnDataType == "numeric" || SQLColumnDataType == "number")
            {
                // A null precision falls back to "38". For example, a NUMBER column with scale 0
                // becomes "38, 0".
                SQLColumnDataTypeLength = row["DATA_PRECISION"] == DBNull.Value
                    ? "38" : row["DATA_PRECISION"].ToString();
                if (row["DATA_SCALE"] != DBNull.Value)
                {
                    SQLColumnDataTypeLength += ", " + row["DATA_SCALE"].ToString();
                }
            }
            else if (SQLColumnDataType == "timestamp(3)") //Lỗi map
            {
                // Splits a parameterised timestamp type into the base type and a length, so the
                // mapping tables, which only know "timestamp", can match it.
                SQLColumnDataType = "timestamp";
                SQLColumnDataTypeLength = "3";
            }
            else if (SQLColumnDataType == "timestamp(2)")
            {
                SQLColumnDataType = "timestamp";
                SQLColumnDataTypeLength = "2";
            }
            return true;
        }
        public bool ParseExcel(DataRow row, ref int index)
        {
            if (row["COLUMN_NAME"] == DBNull.Value) return false;
            SQLDataTypeIsNullable = true;
            Index = index++;
            // int.Parse throws if INDEX is missing or not an integer, so Excel schema rows must
            // carry a numeric INDEX.
            DataIndex = int.Parse(row["INDEX"].ToString());
            SQLColumnName = row["COLUMN_NAME"].ToString();
            SQLColumnDataType = row["DATA_TYPE"] == DBNull.Value
                ? "" : row["DATA_TYPE"].ToString().ToLower();
            AllowChangeSQLDataType = true;
            // Only the presence of a non-null value matters. The value itself is not read.
            if (row.Table.Columns.Contains("ALLOW_CHANGE_NAME") && row["ALLOW_CHANGE_NAME"] != DBNull.Value)
                AllowChangeSQLColumnName = true;
            if (row.Table.Columns.Contains("BYTESIZE") && row["BYTESIZE"] != DBNull.Value)
                VByteSize = true;
            return true;
        }
        public bool ParseCSV(DataRow row, ref int index)
        {
            if (row["COLUMN_NAME"] == DBNull.Value) return false;
            // Nullable only when the text equals "true", ignoring case. Any other value, including
            // an empty one, means not nullable.
            SQLDataTypeIsNullable = row["IS_NULLABLE"].ToString().ToLower() == "true";
            Index = index++;
            DataIndex = int.Parse(row["INDEX"].ToString());
            SQLColumnName = row["COLUMN_NAME"].ToString();
            SQLColumnDataType = row["DATA_TYPE"] == DBNull.Value
                ? "" : row["DATA_TYPE"].ToString().ToLower();
            AllowChangeSQLDataType = true;
            AllowChangeSQLColumnName = true;
            if (row.Table.Columns.Contains("BYTESIZE") && row["BYTESIZE"] != DBNull.Value)
                VByteSize = true;
            return true;
        }
        public bool ParseApi(DataRow row, ref int index)
        {
            if (row["COLUMN_NAME"] == DBNull.Value) return false;
            // Same nullability and INDEX rules as ParseCSV. There is no ByteSize handling here.
            SQLDataTypeIsNullable = row["IS_NULLABLE"].ToString().ToLower() == "true";
            Index = index++;
            DataIndex = int.Parse(row["INDEX"].ToString());
            SQLColumnName = row["COLUMN_NAME"].ToString();
            SQLColumnDataType = row["DATA_TYPE"] == DBNull.Value
                ? "" : row["DATA_TYPE"].ToString().ToLower();
            AllowChangeSQLDataType = true;
            AllowChangeSQLColumnName = true;
            return true;
        }

        public void AddNew(int index, int dataIndex)
        {
            SQLDataTypeIsNullable = true;
            Index = index;
            // -1 means no source position was given, so the row reuses its display position. For
            // example, AddNew(5, -1) sets DataIndex to 5.
            DataIndex = dataIndex == -1 ? index : dataIndex;
            SQLColumnName = "";
            // "string" maps to String in the first table, so a new checked row with target String
            // validates once it has a name.
            SQLColumnDataType = "string";
            AllowChangeSQLDataType = true;
            AllowChangeSQLColumnName = true;
        }

        /// <summary>
        /// Makes this row a custom column placed right after src. The update flag is cleared
        /// through its backing field, with a manual notification, to skip the callback. The target
        /// field settings are copied from src.
        /// </summary>
        public void SetCustomColumnInfo(MappingColumnInfo src)
        {
            Index = src.Index + 1;
            IsCustomColumn = true;
            _isUpdateChecked = false;
            OnPropertyChanged("IsUpdateChecked");
            SQLColumnName = "[Custom column]";
            SQLColumnDataType = "none";
            MongoFieldDataType = src.MongoFieldDataType;
            MongoFieldName = src.MongoFieldName;
            SelectedFieldItemText = src.SelectedFieldItemText;
            SelectedFieldDataTypeItemText = src.SelectedFieldDataTypeItemText;
            EnableConvertButton = src.EnableConvertButton;
        }

        public void SetJoinColumnInfo(MappingColumnInfo src)
        {
            Index = src.Index + 1;
            IsJoinColumn = true;
            AllowChangeSQLColumnName = true;
            SQLDataTypeIsNullable = true;
        }

        /// <summary>
        /// Copies only source-side data and flags. IsChecked, the target selection and the
        /// converter functions are left unchanged. PreventRaiseEvent keeps the owner quiet, but the
        /// flag setters still invoke _onCheckChanged.
        /// </summary>
        public void CopyFrom(MappingColumnInfo src)
        {
            PreventRaiseEvent = true;
            Index = src.Index;
            DataIndex = src.DataIndex;
            IsCustomColumn = src.IsCustomColumn;
            IsJoinColumn = src.IsJoinColumn;
            IsDuplicateColumn = src.IsDuplicateColumn;
            SQLColumnName = src.SQLColumnName;
            // Assigns SQLColumnDataType rather than SQLColumnDataTypeChange, so copying never
            // prompts about the converter.
            SQLColumnDataType = src.SQLColumnDataType;
            SQLColumnDataTypeLength = src.SQLColumnDataTypeLength;
            SQLDataTypeIsNullable = src.SQLDataTypeIsNullable;
            IsUpdateIfNullChecked = src.IsUpdateIfNullChecked;
            IsUpdateChecked = src.IsUpdateChecked;
            IsInsertChecked = src.IsInsertChecked;
            IsInsertNotNullChecked = src.IsInsertNotNullChecked;
            AllowChangeSQLDataType = src.AllowChangeSQLDataType;
            AllowChangeSQLColumnName = src.AllowChangeSQLColumnName;

            ByteSize = src.ByteSize;
            VByteSize = src.VByteSize;
            PreventRaiseEvent = false;
        }

        private List<MongoDBFieldInfo> ConvertToList()
        {
            // Returns a new list holding the same instances. The constructor then builds new field
            // objects from them.
            if (MongoDbCollectionFields == null) return null;
            var result = new List<MongoDBFieldInfo>();
            foreach (var item in MongoDbCollectionFields)
            {
                result.Add(item);
            }
            return result;
        }

        public MappingColumnInfo Clone(Action<MappingColumnInfo, SQLServer2MongoDb.Base.Enum.ConverterCheckChangeType> onCheckChanged = null,
            MappingModelUI mappingModelUI = null, List<MongoDBFieldInfo> mongoDbCollectionFields = null)
        {
            // The object initializer runs after the constructor, so the new row already has its
            // owner and callback. PreventRaiseEvent is the first value assigned, which keeps the
            // owner quiet while the other values land. Later setters such as SQLColumnName re-run
            // UpdateErrorValue, so the final error state is recomputed rather than taken from
            // IsErrorField.
            MappingColumnInfo newObj =
                new MappingColumnInfo(mongoDbCollectionFields == null ? this.ConvertToList() : mongoDbCollectionFields,
                mappingModelUI, onCheckChanged)
                {
                    PreventRaiseEvent = true,
                    Index = this.Index,
                    DataIndex = this.DataIndex,
                    IsCustomColumn = this.IsCustomColumn,
                    IsJoinColumn = this.IsJoinColumn,
                    IsDuplicateColumn = this.IsDuplicateColumn,
                    IsChecked = this.IsChecked,
                    IsUpdateIfNullChecked = this.IsUpdateIfNullChecked,
                    IsUpdateChecked = this.IsUpdateChecked,
                    IsInsertChecked = this.IsInsertChecked,
                    IsInsertNotNullChecked = this.IsInsertNotNullChecked,
                    IsErrorField = this.IsErrorField,
                    SQLColumnName = this.SQLColumnName,
                    SQLColumnDataType = this.SQLColumnDataType,
                    SQLColumnDataTypeLength = this.SQLColumnDataTypeLength,
                    SQLDataTypeIsNullable = this.SQLDataTypeIsNullable,
                    AllowChangeSQLDataType = this.AllowChangeSQLDataType,
                    AllowChangeSQLColumnName = this.AllowChangeSQLColumnName,
                    ByteSize = this.ByteSize,
                    VByteSize = this.VByteSize,
                    MongoFieldDataType = this.MongoFieldDataType,
                    MongoFieldName = this.MongoFieldName,
                    SelectedFieldItemText = this.SelectedFieldItemText,
                    SelectedFieldDataTypeItemText = this.SelectedFieldDataTypeItemText,
                };
            // The converters are rebuilt through their copy constructors after the initializer.
            // The two flags are then copied explicitly, overriding the values the setters just
            // derived.
            newObj.ConverterFunction = this.ConverterFunction != null ? new ConvertInfo(this.ConverterFunction) : null;
            newObj.CheckInsertFunction = this.CheckInsertFunction != null ? new SimpleConvertInfo(this.CheckInsertFunction) : null;
            newObj.CheckUpdateFunction = this.CheckUpdateFunction != null ? new SimpleConvertInfo(this.CheckUpdateFunction) : null;
            newObj.HasContentConverter = HasContentConverter;
            newObj.EnableConvertButton = EnableConvertButton;
            newObj.PreventRaiseEvent = false;
            return newObj;
        }

        /// <summary>
        /// Decides whether the column can be used for ordering. Editable columns (file, API,
        /// MongoDB or new) use the loose type names. Database columns use SQL names. For a string
        /// type, the row qualifies only when it is checked and targets DateTime, Int32 or Int64.
        /// For example, a checked varchar targeting Int64 returns true, while an unchecked one
        /// returns false.
        /// </summary>
        public bool IsOrderColumn()
        {
            if (AllowChangeSQLDataType)
            {
                switch (SQLColumnDataType)
                {
                    case "datetime":
                    case "DateTime":
                    case "int32":
                    case "int64":
                    case "Int32":
                    case "Int64":
                    case "Date":
                    case "date":
                    case "Timestamp":
                        return true;
                    case "string":
                        if (IsChecked)
                        {
                            if (SelectedFieldDataTypeItemText == "DateTime")
                                return true;
                        }
                        if (IsChecked)
                        {
                            if (SelectedFieldDataTypeItemText == "Int32" || SelectedFieldDataTypeItemText == "Int64")
                                return true;
                        }
                        return false;
                    default:
                        return false;
                }
            }
            // Reached only for columns whose type cannot be edited, such as rows from ParseSQL,
            // ParseOracle or a join column.
            switch (SQLColumnDataType)
            {
                case "bigint":
                case "long":
                    return true;
                case "date":
                case "datetime":
                case "datetime2":
                case "timestamp":
                case "smalldatetime":
                    return true;
                case "datetimeoffset":
                    return true;
                case "number":
                case "int":
                    return true;
                case "smallint":
                    return true;
                case "time":
                    return true;
                case "tinyint":
                    return true;
                case "char":
                case "varchar2":
                case "nvarchar":
                case "nvarchar2":
                case "varchar":
                    if (IsChecked)
                    {
                        if (SelectedFieldDataTypeItemText == "DateTime")
                            return true;
                    }
                    if (IsChecked)
                    {
                        if (SelectedFieldDataTypeItemText == "Int32" || SelectedFieldDataTypeItemText == "Int64")
                            return true;
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// First and broadest mapping from a source type to the expected target type name. It
        /// returns CLR type names such as "String", "Int64", "Decimal", "Double", "Boolean", "Guid"
        /// or "Object", plus the literal "Binary". Unknown types give "Object".
        /// </summary>
        private string ConvertSQLDataTypeToMongodbDataType()
        {
            switch (SQLColumnDataType)
            {
                case "varchar":
                case "varchar2":
                case "nvarchar":
                case "longtext":
                case "tinytext":
                case "mediumtext":
                case "nvarchar2":
                case "ntext":
                case "rowid":
                case "text":
                case "xml":
                case "urowid":
                    return typeof(String).Name;
                case "nchar":
                case "char":
                    return typeof(String).Name;
                case "long raw":
                case "varbinary":
                case "bfile":
                case "clob":
                case "blob":
                case "binary":
                    return "Binary";
                case "bit":
                    return typeof(Boolean).Name;
                case "bigint":
                    return typeof(Int64).Name;
                case "datetime":
                case "datetime2":
                case "date":
                case "smalldatetime":
                    return typeof(DateTime).Name;
                case "datetimeoffset":
                    return typeof(Int64).Name;
                case "decimal":
                case "numeric":
                case "money":
                case "smallmoney":
                    return typeof(decimal).Name;
                case "image":
                case "filestream":
                case "rowversion":
                    return "Binary";
                case "timestamp":
                    return "Binary";
                case "float":
                    return typeof(double).Name;
                case "int":
                    return typeof(Int32).Name;
                case "real":
                    return typeof(double).Name;
                case "smallint":
                    return typeof(Int32).Name;
                case "json":
                    return typeof(Object).Name;
                case "sql_variant":
                    return typeof(Object).Name;
                case "time":
                    return typeof(DateTime).Name;
                case "tinyint":
                    return typeof(Int32).Name;
                case "uniqueidentifier":
                    return typeof(Guid).Name;
                case "number":
                    return typeof(double).Name;
                case "long":
                    return typeof(long).Name;
                case "string":
                    return typeof(string).Name;
                case "int32":
                    return typeof(int).Name;
                case "int64":
                    return typeof(long).Name;
                case "double":
                    return typeof(System.Double).Name;
                default:
                    return typeof(object).Name;
            }
        }

        /// <summary>
        /// Second mapping, consulted by UpdateErrorValue as an alternative. Its names widen the
        /// accepted targets. For example, "int" gives "Int64" here, where the first table gives
        /// "Int32".
        /// </summary>
        private string ConvertSQLDataTypeToMongodbDataType2()
        {
            switch (SQLColumnDataType)
            {
                case "varchar":
                case "varchar2":
                case "nvarchar":
                case "nvarchar2":
                case "ntext":
                case "text":
                case "xml":
                    return typeof(string).Name;
                case "nchar":
                case "char":
                    return typeof(string).Name;
                case "long raw":
                case "varbinary":
                case "bfile":
                case "clob":
                case "blob":
                case "binary":
                    return typeof(object).Name;
                case "bit":
                    return typeof(Boolean).Name;
                case "bigint":
                    return typeof(Int32).Name;
                case "datetime":
                case "datetime2":
                case "date":
                case "smalldatetime":
                    return typeof(DateTime).Name;
                case "datetimeoffset":
                    return typeof(Int32).Name;
                case "decimal":
                case "numeric":
                case "money":
                case "smallmoney":
                    // Yields "Decimal128", so decimal and money columns accept either "Decimal"
                    // from the first table or "Decimal128" from this one.
                    return typeof(MongoDB.Bson.Decimal128).Name;
                case "image":
                case "filestream":
                case "rowversion":
                    return "Binary";
                case "timestamp":
                    return typeof(DateTime).Name;
                case "float":
                    return typeof(double).Name;
                case "int":
                    return typeof(Int64).Name;
                case "real":
                    return typeof(Double).Name;
                case "Double":
                    return typeof(Double).Name;
                case "smallint":
                    return typeof(Int64).Name;
                case "sql_variant":
                    return typeof(Object).Name;
                case "time":
                    return typeof(DateTime).Name;
                case "tinyint":
                    return typeof(Int64).Name;
                case "uniqueidentifier":
                    return typeof(Guid).Name;
                case "number":
                    return typeof(Double).Name;
                case "string":
                    return typeof(object).Name;
                case "int32":
                case "Int32":
                    return typeof(Int64).Name;
                case "int64":
                case "Int64":
                    return typeof(Int32).Name;
                case "double":
                    return typeof(decimal).Name;
                default:
                    return typeof(object).Name;
            }
        }

        /// <summary>
        /// Third alternative table. It differs mainly in accepting "Int16" for tinyint, and it has
        /// no entries for the loose names such as "string".
        /// </summary>
        private string ConvertSQLDataTypeToMongodbDataType3()
        {
            switch (SQLColumnDataType)
            {
                case "varchar":
                case "varchar2":
                case "nvarchar":
                case "nvarchar2":
                case "ntext":
                case "text":
                case "xml":
                    return typeof(string).Name;
                case "nchar":
                case "char":
                    return typeof(string).Name;
                case "long raw":
                case "varbinary":
                case "bfile":
                case "clob":
                case "blob":
                case "binary":
                    return "Binary";
                case "bit":
                    return typeof(Boolean).Name;
                case "bigint":
                    return typeof(Int32).Name;
                case "datetime":
                case "datetime2":
                case "date":
                case "smalldatetime":
                    return typeof(DateTime).Name;
                case "datetimeoffset":
                    return typeof(Int32).Name;
                case "decimal":
                case "numeric":
                case "money":
                case "smallmoney":
                    return typeof(MongoDB.Bson.Decimal128).Name;
                case "image":
                case "filestream":
                case "rowversion":
                    return "Binary";
                case "timestamp":
                    return typeof(DateTime).Name;
                case "float":
                    return typeof(double).Name;
                case "int":
                    return typeof(Int64).Name;
                case "real":
                    return typeof(double).Name;
                case "smallint":
                    return typeof(Int64).Name;
                case "sql_variant":
                    return typeof(Object).Name;
                case "time":
                    return typeof(DateTime).Name;
                case "tinyint":
                    return typeof(short).Name;
                case "uniqueidentifier":
                    return typeof(Guid).Name;
                case "number":
                    return typeof(double).Name;
                default:
                    return typeof(object).Name;
            }
        }

        private string ConvertSQLDataTypeToMongodbDataType4()
        {
            // Only columns where both type and name are editable can match a FieldDataType member.
            // For them, a type text equal to a member's name is returned as is, so a target with
            // that same name passes validation.
            if (AllowChangeSQLDataType && AllowChangeSQLColumnName)
            {
                foreach (Base.Enum.FieldDataType dataType in System.Enum.GetValues(typeof(Base.Enum.FieldDataType)))
                {
                    if (dataType.ToString() == SQLColumnDataType)
                        return dataType.ToString();
                }
                return typeof(object).Name;
            }
            return typeof(object).Name;
        }

        private void HandleConvertClicked()
        {
            // Relies on a non-null owner. Both callers guarantee one: the command exists only with
            // an owner, and ClearConverterFunction returns early without one.
            _mappingModelUI.HandleConvertFieldValueClicked(this);
        }

        private void SelectedFieldChanged()
        {
        }

        public override string ToString()
        {
            // Lists and combo boxes that display the row without a template show the source column
            // name.
            return SQLColumnName;
        }
    }
}
