/*
 * Holds one report data source for a dialog wizard: its name and columns, plus the SQL connection,
 * MongoDB connection, mapping and insert/update sub-models that the wizard pages edit. The
 * constructor wires callbacks from those sub-models back into this object, so their validity
 * changes set CanNextStep2 and CanFinish. Finish checks and normalizes the connection settings for
 * the chosen server type, then writes the result into another instance and calls the host's
 * OnYesClick. Create builds an instance from a FastReportHelper table description. Clone and
 * CopyFrom duplicate state. Members marked JsonIgnore are left out of Newtonsoft.Json
 * serialization.
 */
using Newtonsoft.Json;
using ObdeNix.Report.Helpers;
using ObdeNix.Report.Views.Report;
using SQLServer2MongoDb;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Windows;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace ObdeNix.Report.ViewModels
{
    public class ReportTableDataSource : BaseModel, IDialogContent, ICaptureWindowEvent
    {
        private string _name = "";
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        private ObservableCollection<ReportColumnDataSource> _columns = new ObservableCollection<ReportColumnDataSource>();
        /// <summary>
        /// Always derived from Columns.Count. Assignments are discarded, so the property can be set
        /// without effect and still reports the live column count.
        /// </summary>
        [JsonIgnore]
        public int TotalColumn
        {
            get { return Columns.Count; }
            set
            {
            }
        }
        public ObservableCollection<ReportColumnDataSource> Columns
        {
            get => _columns;
            set
            {
                _columns = value;
                OnPropertyChanged(nameof(Columns));
            }
        }

        private SQLConnectionModelUI _sqlConnectionInfo;
        public SQLConnectionModelUI SQLConnectionInfo
        {
            get => _sqlConnectionInfo;
            set
            {
                _sqlConnectionInfo = value;
                OnPropertyChanged(nameof(SQLConnectionInfo));
            }
        }

        private MongoDBConnectionModelUI _mongodbConnectionInfo;
        public MongoDBConnectionModelUI MongoDBConnectionInfo
        {
            get => _mongodbConnectionInfo;
            set
            {
                _mongodbConnectionInfo = value;
                OnPropertyChanged(nameof(MongoDBConnectionInfo));
            }
        }

        private MappingModelUI _mappingInfo;
        public MappingModelUI MappingInfo
        {
            get => _mappingInfo;
            set
            {
                _mappingInfo = value;
                OnPropertyChanged(nameof(MappingInfo));
            }
        }

        private InsertAndUpdateInfomationModelUI _insertAndUpdateInfo;
        public InsertAndUpdateInfomationModelUI InsertAndUpdateInfo
        {
            get => _insertAndUpdateInfo;
            set
            {
                _insertAndUpdateInfo = value;
                OnPropertyChanged(nameof(InsertAndUpdateInfo));
            }
        }


        private bool _isFilled = false;
        public bool IsFilled
        {
            get => _isFilled;
            set
            {
                _isFilled = value;
                OnPropertyChanged(nameof(IsFilled));
            }
        }

        private bool _isError = false;
        public bool IsError
        {
            get => _isError;
            set
            {
                _isError = value;
                OnPropertyChanged(nameof(IsError));
            }
        }

        /// <summary>
        /// Plain auto-properties like this one raise no PropertyChanged, so bindings will not see
        /// later changes.
        /// </summary>
        [JsonIgnore]
        public bool IsUpdateMode { get; set; } = false;

        /// <summary>
        /// OnKeyDown compares this against "SourceServer", "MongoDb" and "InsertAndUpdate". Any
        /// other value makes Ctrl+F do nothing.
        /// </summary>
        [JsonIgnore]
        public string CurrentPage { get; set; } = "SourceServer";

        private bool _canNextStep2 = false;
        [JsonIgnore]
        public bool CanNextStep2
        {
            get => _canNextStep2;
            set
            {
                _canNextStep2 = value;
                OnPropertyChanged(nameof(CanNextStep2));
            }
        }
        private bool _canFinish = false;
        [JsonIgnore]
        public bool CanFinish
        {
            get => _canFinish;
            set
            {
                _canFinish = value;
                OnPropertyChanged(nameof(CanFinish));
            }
        }
        [JsonIgnore]
        public MyICommand OnFillData { get; set; }

        /// <summary>
        /// These two callbacks are supplied by the hosting dialog. Close and Finish invoke them
        /// only when they are non-null.
        /// </summary>
        private Action _onCloseClick;
        [JsonIgnore]
        public Action OnCloseClick
        {
            get => _onCloseClick;
            set
            {
                _onCloseClick = value;
            }
        }

        private Action _onYesClick;
        [JsonIgnore]
        public Action OnYesClick
        {
            get => _onYesClick;
            set
            {
                _onYesClick = value;
            }
        }

        [JsonIgnore]
        public bool ConfirmWhenClose => true;

        /// <summary>
        /// The order of these assignments matters. MappingInfo receives the two connection models,
        /// and InsertAndUpdateInfo receives MappingInfo, so each must exist before the next is
        /// built.
        /// </summary>
        public ReportTableDataSource()
        {
            this.SQLConnectionInfo = new SQLConnectionModelUI(ErrorValueChangedStep2);
            this.MongoDBConnectionInfo = new MongoDBConnectionModelUI(ErrorValueChangedStep3, CheckVisibleFastExport);
            this.MappingInfo = new MappingModelUI(this, SQLConnectionInfo, MongoDBConnectionInfo, ErrorValueChangedStep4);
            this.InsertAndUpdateInfo = new InsertAndUpdateInfomationModelUI(this.MappingInfo, ErrorValueChangedStep5);
            this.OnFillData = new MyICommand(HandleFillData);
        }

        public ReportTableDataSource Clone()
        {
            return Util.DeepClone(this);
        }

        /// <summary>
        /// Columns is refilled with the same ReportColumnDataSource instances as src, not copies of
        /// them. The MongoDB and insert/update sub-models are left untouched. src and its
        /// SQLConnectionInfo and MappingInfo are dereferenced, so they must be non-null.
        /// </summary>
        public void CopyFrom(ReportTableDataSource src)
        {
            this.Name = src.Name;
            this.Columns.Clear();
            foreach (ReportColumnDataSource item in src.Columns)
            {
                this.Columns.Add(item);
            }
            this.IsFilled = src.IsFilled;
            this.IsError = src.IsError;
            this.SQLConnectionInfo.CopyFrom(src.SQLConnectionInfo);
            this.MappingInfo.DeepCopyFrom(src.MappingInfo);
            this.IsUpdateMode = src.IsUpdateMode;
        }

        /// <summary>
        /// The isError argument is ignored. Finishing is allowed exactly when the mapping model
        /// reports valid information.
        /// </summary>
        void ErrorValueChangedStep4(bool isError)
        {
            CanFinish = MappingInfo.IsValidInfomation;
        }

        void ErrorValueChangedStep5(bool isError)
        {
        }

        void ErrorValueChangedStep3(bool isError)
        {
        }

        /// <summary>
        /// True only for MySQL or Excel sources. It returns false while SQLConnectionInfo is null.
        /// </summary>
        private bool CheckVisibleFastExport()
        {
            return SQLConnectionInfo != null && (SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL ||
                SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel);
        }

        /// <summary>
        /// Moving past the source-server step needs a non-null connection model that reports valid
        /// information.
        /// </summary>
        void ErrorValueChangedStep2(bool isError)
        {
            CanNextStep2 = (SQLConnectionInfo != null && SQLConnectionInfo.IsValidInfomation);
        }

        /// <summary>
        /// The dialog edits this same instance. For example, Name "Orders" gives the title "Fill
        /// Data For Orders Data Source".
        /// </summary>
        void HandleFillData()
        {
            var dialog = new DialogWindow(new FillDataUserControl(this), "Fill Data For " + Name + " Data Source");
            dialog.ShowCustom();
        }

        /// <summary>
        /// Copies the table name and each column's name and type. The connection, mapping and
        /// insert/update models keep the defaults created by the constructor.
        /// </summary>
        public static ReportTableDataSource Create(FastReportHelper.TableDataSource src)
        {
            var res = new ReportTableDataSource();
            res.Name = src.Name;
            foreach (var item in src.Columns)
            {
                res.Columns.Add(new ReportColumnDataSource()
                {
                    Name = item.Name,
                    DataType = item.Type,
                });
            }
            return res;
        }

        public void Close()
        {
            OnCloseClick?.Invoke();
        }

        /// <summary>
        /// Has three paths. SQLServer, MongoDB and Excel require ServerName and reset the file, CSV
        /// and API fields to fixed values. Other types except API require DatabaseName and clear
        /// the token address and custom headers. API goes on with no check. A failed check shows a
        /// message and returns before src is touched or OnYesClick runs.
        /// </summary>
        public async void Finish(ReportTableDataSource src)
        {
            if (SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer ||
                SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB ||
                SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Excel)
            {
                if (string.IsNullOrEmpty(this.SQLConnectionInfo.ServerName))
                {
                    System.Windows.Forms.MessageBox.Show("Please select database server name!");
                    return;
                }
                SQLConnectionInfo.IsFolderSync = false;
                SQLConnectionInfo.SortFileBy = (int)Enums.SortType.LastModified;
                SQLConnectionInfo.FileEncoding = (int)Enums.FileEncodingType.UTF8;
                SQLConnectionInfo.Delimiter = (int)SQLServer2MongoDb.Base.Enum.CSVRowDelimiterEnum.Comma;
                // A value of -1 is stored for the row range and column count, as is done for every
                // server type on this path.
                SQLConnectionInfo.StartRowIndex = -1;
                SQLConnectionInfo.EndRowIndex = -1;
                SQLConnectionInfo.TotalColumn = -1;
                SQLConnectionInfo.NoFileHeader = false;
                SQLConnectionInfo.SyncFolderLevel = 1;
                SQLConnectionInfo.EqualsFileName = false;
                SQLConnectionInfo.EnableFilterFileName = false;
                SQLConnectionInfo.ApiGetTokenAddress = "";
                SQLConnectionInfo.ApiUserNameField = "username";
                SQLConnectionInfo.ApiPasswordField = "password";
                SQLConnectionInfo.CustomApiHeaderList = null;
            }
            else if (SQLConnectionInfo.ServerType != (int)ServerTypeEnum.API)
            {
                if (string.IsNullOrEmpty(this.SQLConnectionInfo.DatabaseName))
                {
                    System.Windows.Forms.MessageBox.Show("Please select file location!");
                    return;
                }
                SQLConnectionInfo.ApiGetTokenAddress = "";
                SQLConnectionInfo.CustomApiHeaderList = null;
            }
            // Runs for every server type, including API, after the type-specific handling above.
            SQLConnectionInfo.ClearEmptyCustomApiHeader();
            this.IsFilled = true;
            this.IsError = false;

            // This copy happens after IsFilled and IsError are set, so src always ends up filled
            // and not in error. Columns and Name are not copied.
            src.SQLConnectionInfo.CopyFrom(this.SQLConnectionInfo);
            src.MappingInfo.DeepCopyFrom(this.MappingInfo);
            src.IsFilled = this.IsFilled;
            src.IsError = this.IsError;

            OnYesClick?.Invoke();
        }

        /// <summary>
        /// Only Ctrl+F is handled. On the source-server page it toggles the filter. On the MongoDB
        /// and insert/update pages it only shows the filter and never hides it.
        /// </summary>
        public void OnKeyDown(Key key, bool isPressCtrl)
        {
            if (isPressCtrl && key == Key.F)
            {
                if (CurrentPage == "SourceServer")
                {
                    SQLConnectionInfo.IsVisibleFilter = !SQLConnectionInfo.IsVisibleFilter;
                }
                else if (CurrentPage == "MongoDb")
                {
                    MongoDBConnectionInfo.IsVisibleFilter = true;
                }
                else if (CurrentPage == "InsertAndUpdate")
                {
                    InsertAndUpdateInfo.IsVisibleFilter = true;
                }
            }
        }
    }

    /// <summary>
    /// A plain name and type pair for one column. Its auto-properties raise no change
    /// notifications.
    /// </summary>
    public class ReportColumnDataSource : BaseModel
    {
        public string Name { get; set; }
        public string DataType { get; set; }
    }
}
