/*
 * Builds the converter editor from the column and its mapping, then keeps FunctionHeader in step
 * as options change. The constructor first lists the candidate queries and copies any saved
 * converter into the fields, and only then builds the header once. From then on, only the setters
 * that change the parameter list rebuild the header. The Save and Cancel commands call the
 * OnYesClick and OnCloseClick actions that a dialog host assigns. The VS Code temp file and its
 * watcher stay alive until the owner calls RemoveOpenInVSCodeFile.
 */
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;

namespace SQLServer2MongoDb.ViewModels
{
    /// <summary>
    /// Editor of a column's converter. FunctionHeader is the declaration the script engine calls,
    /// rebuilt from the column and the chosen options so its parameters match what the engine
    /// passes: the SQL value (not for custom columns), the destination value and document when
    /// UseMongoValue is on, the row, and for a SubQuery converter the sub or data query's result,
    /// as a list when the reference is one-to-many. The body can also be edited in VS Code through
    /// a temporary file; its changes come back through OnContentChanged.
    /// </summary>
    public class ConvertFieldValueViewModel : BaseViewModel, IDialogContent
    {
        /// <summary>
        /// IsCustomColumn on this column decides whether the header has a value parameter and what
        /// the default body returns.
        /// </summary>
        private readonly MappingColumnInfo _columnInfo;
        private string _functionHeader;
        private string _functionContent;
        private ConvertFieldValueTypeEnum _convertFieldValueType;
        private ComboboxItem<Guid> _subQuerySelected;
        private ReferencesTypeEnum _referencesType;
        private int _referencesTypeColumnIndex;
        /// <summary>
        /// Starts at -1 when there is no saved converter, while the first index starts at 0.
        /// </summary>
        private int _referencesTypeColumnIndex2 = -1;
        private bool _useMongoValue;
        private bool _useForDelete;
        private int _selectedCompareValue;
        private bool _isVisibileConditionFilter;
        /// <summary>
        /// The file path and the watcher are set together on the first open and cleared together by
        /// RemoveOpenInVSCodeFile.
        /// </summary>
        private string _openInVSCodeFile;
        private FileSystemWatcher _openInVSCodeWatcher;

        public ConvertFieldValueViewModel(MappingColumnInfo columnInfo, MappingModelUI mappingInfo)
        {
            _columnInfo = columnInfo;
            Columns = mappingInfo.MappingColumnInfos;
            // The column's own query is left out, so a converter cannot reference the query it
            // belongs to.
            var queryId = columnInfo.GetQueryId();
            foreach (var query in Global.LayoutViewModel.QueryTabs)
            {
                if (query.Query.Id != queryId && (query.Query.QueryType == QueryTypeEnum.Sub || query.Query.QueryType == QueryTypeEnum.Data))
                {
                    SubQueries.Add(ComboboxItem<Guid>.Make(query.Query.Id, query.Query.DisplayName));
                }
            }

            var converter = columnInfo.ConverterFunction;
            if (converter != null)
            {
                // Fields are set directly rather than through the setters, so the header is built
                // once at the end and not once for each option.
                _functionContent = converter.Content;
                _convertFieldValueType = converter.Type;
                // If the saved SubQueryId is not among the listed queries, the selection is null,
                // and the header falls back to the SubQueryData spelling.
                _subQuerySelected = SubQueries.Find(x => x.Value == converter.SubQueryId);
                // A new list is made, so adding or removing filters here leaves the converter's
                // own list untouched; the items themselves are shared.
                ConditionFilterSelecteds = converter.ConditionFilters != null ? new List<ConditionFilterInfo>(converter.ConditionFilters) : new List<ConditionFilterInfo>();
                _isVisibileConditionFilter = converter.IsVisibileConditionFilter;
                _referencesType = converter.ReferencesType;
                _referencesTypeColumnIndex = converter.ReferencesColumnIndex;
                _referencesTypeColumnIndex2 = converter.ReferencesColumnIndex2;
                _useMongoValue = converter.UseMongoValue;
                _useForDelete = converter.UseForDelete;
                _selectedCompareValue = converter.SelectedCompareValue;
            }
            else
            {
                // A custom column gets no SQL value, so its default body returns null, while a
                // mapped column passes its value through.
                _functionContent = columnInfo.IsCustomColumn ? "return null;" : "return value;";
                ConditionFilterSelecteds = new List<ConditionFilterInfo>();
            }
            // This must come after all the fields are set, because the header reads UseMongoValue,
            // ConvertFieldValueType, SubQuerySelected and ReferencesType.
            UpdateFunctionHeader();
            OnOpenInVSCode = new MyICommand(HandleOpenInVSCode);
            // Both actions stay null until a host assigns them, so these commands do nothing
            // without a host.
            OnSave = new MyICommand(() => OnYesClick?.Invoke());
            OnCancel = new MyICommand(() => OnCloseClick?.Invoke());
        }

        #region Property
        public List<MappingColumnInfo> Columns { get; }

        public List<ComboboxItem<Guid>> SubQueries { get; } = new List<ComboboxItem<Guid>>();

        public List<ConditionFilterInfo> ConditionFilterSelecteds { get; set; }

        public bool IsFormatStringData { get; set; }

        public Action<string> OnContentChanged { get; set; }

        public string FunctionHeader
        {
            get => _functionHeader;
            set { _functionHeader = value; OnPropertyChanged(nameof(FunctionHeader)); }
        }

        public string FunctionContent
        {
            get => _functionContent;
            set { _functionContent = value; OnPropertyChanged(nameof(FunctionContent)); }
        }

        public ConvertFieldValueTypeEnum ConvertFieldValueType
        {
            get => _convertFieldValueType;
            // Only this setter and those of SubQuerySelected, ReferencesType and UseMongoValue
            // rebuild the header, since only these options change the parameters.
            set { _convertFieldValueType = value; OnPropertyChanged(nameof(ConvertFieldValueType)); UpdateFunctionHeader(); }
        }

        public ComboboxItem<Guid> SubQuerySelected
        {
            get => _subQuerySelected;
            set { _subQuerySelected = value; OnPropertyChanged(nameof(SubQuerySelected)); UpdateFunctionHeader(); }
        }

        public ReferencesTypeEnum ReferencesType
        {
            get => _referencesType;
            set { _referencesType = value; OnPropertyChanged(nameof(ReferencesType)); UpdateFunctionHeader(); }
        }

        public int ReferencesTypeColumnIndex
        {
            get => _referencesTypeColumnIndex;
            set { _referencesTypeColumnIndex = value; OnPropertyChanged(nameof(ReferencesTypeColumnIndex)); }
        }

        public int ReferencesTypeColumnIndex2
        {
            get => _referencesTypeColumnIndex2;
            set { _referencesTypeColumnIndex2 = value; OnPropertyChanged(nameof(ReferencesTypeColumnIndex2)); }
        }

        public bool UseMongoValue
        {
            get => _useMongoValue;
            set { _useMongoValue = value; OnPropertyChanged(nameof(UseMongoValue)); UpdateFunctionHeader(); }
        }

        public bool UseForDelete
        {
            get => _useForDelete;
            set { _useForDelete = value; OnPropertyChanged(nameof(UseForDelete)); }
        }

        public int SelectedCompareValue
        {
            get => _selectedCompareValue;
            set { _selectedCompareValue = value; OnPropertyChanged(nameof(SelectedCompareValue)); }
        }

        public bool IsVisibileConditionFilter
        {
            get => _isVisibileConditionFilter;
            set { _isVisibileConditionFilter = value; OnPropertyChanged(nameof(IsVisibileConditionFilter)); }
        }

        public ICommand OnOpenInVSCode { get; }

        public ICommand OnSave { get; }

        public ICommand OnCancel { get; }

        /// <summary>
        /// False, so a host does not ask for confirmation when the window is closed from its title
        /// bar.
        /// </summary>
        public bool ConfirmWhenClose => false;

        public Action OnCloseClick { get; set; }

        public Action OnYesClick { get; set; }
        #endregion

        /// <summary>
        /// The parameter spellings are those the script engine turns into dynamic.
        /// </summary>
        private void UpdateFunctionHeader()
        {
            // For example, a mapped column with UseMongoValue on, a SubQuery converter, OneToMany
            // and a Data query selected gives "public object Convert(object value, object
            // mongoValue, IDictionary<string, object> mongoData, SQLServerRowData rowData,
            // List<DataQueryData> dataQueries)".
            var parameters = new List<string>();
            if (!_columnInfo.IsCustomColumn)
            {
                parameters.Add("object value");
            }
            if (UseMongoValue)
            {
                parameters.Add("object mongoValue");
                parameters.Add("IDictionary<string, object> mongoData");
            }
            // rowData is the one parameter every header has; a custom column with UseMongoValue
            // off gets only this one.
            parameters.Add("SQLServerRowData rowData");
            // Custom columns never get a query parameter, even when the type is SubQuery.
            if (!_columnInfo.IsCustomColumn && ConvertFieldValueType == ConvertFieldValueTypeEnum.SubQuery)
            {
                // With no selection, or no query found, isData is false and the sub query spelling
                // is used.
                var subQuery = SubQuerySelected != null ? Global.LayoutViewModel.FindQueryById(SubQuerySelected.Value) : null;
                var isData = subQuery != null && subQuery.Query.QueryType == QueryTypeEnum.Data;
                if (ReferencesType == ReferencesTypeEnum.OneToMany)
                {
                    parameters.Add(isData ? "List<DataQueryData> dataQueries" : "List<SubQueryData> subQueries");
                }
                else
                {
                    parameters.Add(isData ? "DataQueryData dataQuery" : "SubQueryData subQuery");
                }
            }
            FunctionHeader = "public object Convert(" + string.Join(", ", parameters) + ")";
        }

        /// <summary>
        /// Writes the body to a temporary file once and opens it in VS Code; each save there
        /// replaces the body here.
        /// </summary>
        private void HandleOpenInVSCode()
        {
            // The file is created only on the first call; later calls reopen the same file with
            // the body written then.
            if (_openInVSCodeFile == null)
            {
                // The GUID in "N" format gives each editor its own file name in the shared temp
                // folder.
                _openInVSCodeFile = Path.Combine(Path.GetTempPath(), "converter_" + Guid.NewGuid().ToString("N") + ".cs");
                File.WriteAllText(_openInVSCodeFile, FunctionContent ?? "");
                // The watcher is filtered to this one file name, so other files in the temp folder
                // raise no events.
                _openInVSCodeWatcher = new FileSystemWatcher(Path.GetDirectoryName(_openInVSCodeFile), Path.GetFileName(_openInVSCodeFile));
                _openInVSCodeWatcher.Changed += (s, e) =>
                {
                    try
                    {
                        var content = File.ReadAllText(_openInVSCodeFile);
                        // A save can raise Changed more than once; comparing with the current body
                        // keeps repeated events from calling OnContentChanged again.
                        if (content != FunctionContent)
                        {
                            FunctionContent = content;
                            OnContentChanged?.Invoke(content);
                        }
                    }
                    catch (IOException)
                    {
                        // The editor is still writing; the next change event reads it.
                    }
                };
                _openInVSCodeWatcher.EnableRaisingEvents = true;
            }
            // The path is quoted so that a temp path containing spaces stays one argument to the
            // "code" command.
            Process.Start(new ProcessStartInfo("code", "\"" + _openInVSCodeFile + "\"") { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
        }

        /// <summary>
        /// Does nothing if the file was never opened; otherwise stops the watcher and then deletes
        /// the file.
        /// </summary>
        public void RemoveOpenInVSCodeFile()
        {
            if (_openInVSCodeFile == null)
            {
                return;
            }
            // The watcher is disposed first, so no later change event reads a file that is about
            // to be deleted.
            _openInVSCodeWatcher.Dispose();
            _openInVSCodeWatcher = null;
            try
            {
                // An IOException here is ignored, for instance while the file is still held open,
                // and that file stays in the temp folder.
                File.Delete(_openInVSCodeFile);
            }
            catch (IOException)
            {
            }
            // Clearing the path makes the next HandleOpenInVSCode create a new file and a new
            // watcher.
            _openInVSCodeFile = null;
        }
    }
}
