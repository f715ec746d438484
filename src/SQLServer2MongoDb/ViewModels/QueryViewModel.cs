/*
 * Acts as the view model for one report query: it drives the step-by-step create and setting
 * dialog, merges data sources read from a FastReport template into the saved mapping, and starts
 * or stops runs through QueryService. Each step model gets a callback that recomputes that step's
 * navigation flag, and the mapping model is wired to the source and target connection models.
 * Saving goes through AppSetting, and the static Added, Updated and Deleted events tell every
 * listener which instance changed. Runs share the IsSyncing and IsStoping flags, which gate both
 * manual and API-triggered runs. Log items are queued under a lock and flushed by one short-lived
 * background thread into bound collections and, if enabled, daily text files.
 */
using System.Windows;
using Newtonsoft.Json;
using ObdeNix.CrossSync.Models;
using ObdeNix.CrossSync.Settings;
using ObdeNix.CrossSync.Views.Query;
using ObdeNix.Report.Models;
using ObdeNix.Report.ViewModels;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using ObdeNix.Report.Helpers;
using ObdeNix.Report.Views.Query;
using SQLServer2MongoDb.Views.Query;

namespace SQLServer2MongoDb.ViewModels
{
    /// <summary>
    /// Json.NET skips every member marked JsonIgnore, so the only public members it serializes are
    /// the five step models and DataSources; all other state here is UI or run-time state.
    /// </summary>
    public class QueryViewModel : BaseViewModel, IDialogContent, ICaptureWindowEvent
    {
        /// <summary>
        /// The construction order matters: MappingModelUI takes the SQL and MongoDB models it was
        /// given, and InsertAndUpdateInfomationModelUI takes the mapping model, so each must exist
        /// before the next is created.
        /// </summary>
        public QueryViewModel()
        {
            Query = new QueryModelUI(ErrorValueChangedStep1);
            SQLConnectionInfo = new SQLConnectionModelUI(ErrorValueChangedStep2);
            // CheckVisibleFastExport is passed as a predicate so the target model can ask whether
            // the current source type permits fast export.
            MongoDBConnectionInfo = new MongoDBConnectionModelUI(ErrorValueChangedStep3, CheckVisibleFastExport);
            MappingInfo = new MappingModelUI(this, SQLConnectionInfo, MongoDBConnectionInfo, ErrorValueChangedStep4);
            InsertAndUpdateInfo = new InsertAndUpdateInfomationModelUI(MappingInfo, ErrorValueChangedStep5);

            // Each command wraps a private handler below; OnShowSubQuery is the only one that
            // takes a parameter, the sub-query to display.
            OnDeleteQuery = new MyICommand(HandleDeleteQuery);
            OnRunQuery = new MyICommand(HandleRunQuery);
            OnResetQuery = new MyICommand(HandleResetQuery);
            OnSettingQuery = new MyICommand(HandleSettingQuery);
            OnShowErrorLog = new MyICommand(HandleShowErrorLog);
            OnClearLog = new MyICommand(HandleClearLog);
            OnShowSubQuery = new MyICommand<QueryViewModel>(HandleShowSubQuery);
            OnExecuteScript = new MyICommand(HandleExecuteScript);
            OnExecuteTrigger = new MyICommand(HandleExecuteTrigger);
            OnDataIntegrity = new MyICommand(HandleDataIntegrity);
            OnShowSyncedFiles = new MyICommand(HandleShowOnShowSyncedFiles);
            OnDuplicateQuery = new MyICommand(HandleDuplicateQuery);
            OnSave = new MyICommand(Finish);
            OnCancel = new MyICommand(Close);

            OnChooseFile = new MyICommand(HandleChooseFile);
            OnReloadDataSources = new MyICommand(ReloadReportTemplateDatasource);
        }
        /// <summary>
        /// The status text is set only when the reload succeeds; on failure
        /// LoadReportTemplateDatasource has already shown the exception message and the text is
        /// left as it was.
        /// </summary>
        private void ReloadReportTemplateDatasource()
        {
            if (LoadReportTemplateDatasource())
            {
                this.ReloadStatusText = "Reload successful!";

                // A separate thread waits about three seconds and then clears the message, so the
                // UI thread is not blocked while the text is visible.
                new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.Sleep(3000);
                    this.ReloadStatusText = "";
                }).Start();
            }
        }

        /// <summary>
        /// Owner used for the setting dialog; when it is null, HandleSettingQuery falls back to
        /// Global.MainWindow.
        /// </summary>
        [JsonIgnore]
        public Window ParentWindow;
        /// <summary>
        /// Rebuilds UserGroups from the global group list. A group the query already holds in
        /// SelectUserGroups is reused as the same instance, keeping its selection, and only its
        /// name is refreshed; any other group gets a new SelectUserGroup. Groups saved on the query
        /// but missing from the global settings are dropped from the list.
        /// </summary>
        public void LoadUserGroup()
        {
            this.UserGroups.Clear();
            foreach (var g in GeneralSetting.Instance.SettingData.UserGroups)
            {
                bool isNext = false;
                if (this.Query.SelectUserGroups != null)
                {
                    foreach (var qg in this.Query.SelectUserGroups)
                    {
                        if (qg.Id == g.Id)
                        {
                            qg.Name = g.Name;
                            this.UserGroups.Add(qg);
                            isNext = true;
                            break;
                        }
                    }
                }
                if (isNext)
                    continue;

                this.UserGroups.Add(new SelectUserGroup(g));

            }
        }

        /// <summary>
        /// Merges the template's data sources into DataSources by name: a known name keeps its
        /// object and mapping but takes the template's columns, an unknown name is created, and
        /// names no longer in the template are removed. Returns true on success; any exception is
        /// shown in a message box and false is returned.
        /// </summary>
        private bool LoadReportTemplateDatasource()
        {
            try
            {
                FastReportHelper.RemoveTempPath(this.Query.Id);
                var ds = FastReportHelper.GetDataSources(this.Query.TemplateFilePath, this.Query.Id);
                foreach (var d in ds)
                {
                    var oldDs = FindDataSource(d.Name);
                    if (oldDs != null)
                    {
                        bool isHasColumnChange = false;
                        // The column comparison runs only when the existing source already has
                        // mapping rows; with none, there is nothing to reconcile and the columns
                        // are simply replaced.
                        if (oldDs.MappingInfo != null && oldDs.MappingInfo.MappingColumnInfos != null && oldDs.MappingInfo.MappingColumnInfos.Count > 0)
                            isHasColumnChange = HasChangeColmns(oldDs.Columns, d.Columns);

                        // The columns are always replaced wholesale, converting each template
                        // column's Type into DataType, so the following reconciliation compares
                        // mappings against the new list.
                        oldDs.Columns = new ObservableCollection<ReportColumnDataSource>();
                        foreach (var c in d.Columns)
                        {
                            oldDs.Columns.Add(new ReportColumnDataSource
                            {
                                Name = c.Name,
                                DataType = c.Type,
                            });
                        }

                        // When the columns changed, the source is marked as an error and not
                        // filled, mappings whose field no longer names a column are removed,
                        // mismatched types are unchecked and take the new type, and unmapped
                        // columns get new rows.
                        if (isHasColumnChange)
                        {
                            oldDs.IsError = true;
                            oldDs.IsFilled = false;
                            List<MappingColumnInfo> removeMappings = new List<MappingColumnInfo>();
                            // Candidates are gathered in a separate list first because removing
                            // items from a collection while a foreach enumerates it throws.
                            foreach (var m in oldDs.MappingInfo.MappingColumnInfos)
                            {
                                bool isExist = false;
                                foreach (var o in oldDs.Columns)
                                {
                                    if (o.Name == m.SelectedFieldItemText)
                                    {
                                        isExist = true;
                                        break;
                                    }
                                }
                                if (!isExist)
                                    removeMappings.Add(m);
                            }

                            foreach (var r in removeMappings)
                            {
                                oldDs.MappingInfo.MappingColumnInfos.Remove(r);
                            }
                            foreach (var o in oldDs.Columns)
                            {
                                MappingColumnInfo mappingColumnInfo = null;
                                bool isTypeCompatibility = false;
                                foreach (var m in oldDs.MappingInfo.MappingColumnInfos)
                                {
                                    if (o.Name == m.SelectedFieldItemText)
                                    {
                                        // The type check compares the text of the column's
                                        // DataType with the mapping's stored data type, so any
                                        // difference, including one of case, counts as
                                        // incompatible.
                                        isTypeCompatibility = o.DataType == m.SelectedFieldDataTypeItemText;
                                        mappingColumnInfo = m;
                                        break;
                                    }
                                }

                                if (mappingColumnInfo != null && !isTypeCompatibility)
                                {
                                    mappingColumnInfo.IsChecked = false;
                                    mappingColumnInfo.SelectedFieldDataTypeItemText = o.DataType;
                                }
                                else if (mappingColumnInfo == null)
                                {
                                    // A new mapping row needs an existing row to borrow MongoDB
                                    // field choices from, so this branch is taken only while at
                                    // least one row remains.
                                    if (oldDs.MappingInfo.MappingColumnInfos.Count > 0)
                                    {
                                        int lastIndex = 0;
                                        // The new row's Index is one more than the highest
                                        // existing Index. With rows at 1, 2 and 4 the new row gets
                                        // 5; because rows added here join the collection, the next
                                        // unmapped column then gets 6.
                                        foreach (var m in oldDs.MappingInfo.MappingColumnInfos)
                                        {
                                            if (m.Index > lastIndex)
                                                lastIndex = m.Index;
                                        }
                                        // Index 0 is safe here because the enclosing Count > 0
                                        // check guarantees a first row.
                                        var newCol = new MappingColumnInfo(oldDs.MappingInfo.MappingColumnInfos[0].MongoDbCollectionFields, oldDs.MappingInfo);
                                        newCol.Parse(o, lastIndex + 1, oldDs.MappingInfo.AllowMakeJoinColumn);
                                        oldDs.MappingInfo.MappingColumnInfos.Add(newCol);
                                    }
                                    else
                                    {
                                        // Every mapping row was removed, so no row can supply
                                        // field choices; the SQL connection model is flagged to
                                        // rebuild the mapping instead.
                                        oldDs.SQLConnectionInfo.IsForceReloadMapping = true;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        this.DataSources.Add(ReportTableDataSource.Create(d));
                    }
                }
                //Remove not exist dataSource
                var removeDs = new List<ReportTableDataSource>();
                // Sources whose name no longer appears in the template are collected first and
                // removed afterwards, again to avoid changing the collection while enumerating it.
                foreach (var ds2 in this.DataSources)
                {
                    bool isExist = false;
                    foreach (var ds3 in ds)
                    {
                        if (ds3.Name == ds2.Name)
                        {
                            isExist = true;
                            break;
                        }
                    }
                    if (!isExist)
                        removeDs.Add(ds2);
                }
                foreach (var d in removeDs)
                {
                    this.DataSources.Remove(d);
                }

                // NoEmptyDs has no notifying setter, so its change is raised here after
                // DataSources may have gained or lost items.
                OnPropertyChanged(nameof(this.NoEmptyDs));
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }

            return false;

        }
        /// <summary>
        /// Compares by position, so a reorder counts as a change: old [A, B] against new [B, A]
        /// returns true at i = 0, and a different count returns true before any element is checked.
        /// </summary>
        private bool HasChangeColmns(ObservableCollection<ReportColumnDataSource> oldColumn, List<FastReportHelper.TableDataColumn> newColumn)
        {
            if (oldColumn.Count != newColumn.Count)
                return true;
            for (int i = 0; i < oldColumn.Count; i++)
            {
                if (oldColumn[i].Name != newColumn[i].Name)
                    return true;

                if (oldColumn[i].DataType != newColumn[i].Type)
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Returns the first source whose Name matches exactly, using ordinal string equality, or
        /// null when there is none or DataSources is null.
        /// </summary>
        private ReportTableDataSource FindDataSource(string name)
        {
            if (this.DataSources == null)
                return null;
            foreach (var d in this.DataSources)
            {
                if (d.Name == name)
                    return d;
            }
            return null;
        }
        /// <summary>
        /// The dialog accepts only .frx files. On OK the path is stored before loading, so it stays
        /// set even if the load fails and shows an error.
        /// </summary>
        private void HandleChooseFile()
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Filter = "Report Template (*.frx)|*.frx";
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.Query.TemplateFilePath = openFileDialog.FileName;
                this.LoadReportTemplateDatasource();
            }
        }


        [JsonIgnore]
        public MyICommand OnChooseFile { get; set; }
        [JsonIgnore]
        public MyICommand OnReloadDataSources { get; set; }

        /// <summary>
        /// Holds the page key of the dialog; ConfirmWhenClose checks "InfoPage" and OnKeyDown
        /// checks "SQLServer", "MongoDb" and "InsertAndUpdate".
        /// </summary>
        [JsonIgnore]
        public string CurrentPage { get; set; } = "InfoPage";
        public QueryModelUI Query
        {
            get { return _query; }
            set
            {
                _query = value;
                OnPropertyChanged(nameof(Query));
            }
        }
        public SQLConnectionModelUI SQLConnectionInfo
        {
            get { return _sqlConnectionInfo; }
            set
            {
                _sqlConnectionInfo = value;
                OnPropertyChanged(nameof(SQLConnectionInfo));
            }
        }
        public MongoDBConnectionModelUI MongoDBConnectionInfo
        {
            get { return _mongodbConnectionInfo; }
            set
            {
                _mongodbConnectionInfo = value;
                OnPropertyChanged(nameof(MongoDBConnectionInfo));
            }
        }
        public MappingModelUI MappingInfo
        {
            get { return _mappingInfo; }
            set
            {
                _mappingInfo = value;
                OnPropertyChanged(nameof(MappingInfo));
            }
        }
        public InsertAndUpdateInfomationModelUI InsertAndUpdateInfo
        {
            get { return _insertAndUpdateInfo; }
            set
            {
                _insertAndUpdateInfo = value;
                OnPropertyChanged(nameof(InsertAndUpdateInfo));
            }
        }
		/// <summary>
		/// The selectable groups shown in the dialog, rebuilt by LoadUserGroup; Finish copies the
		/// selected ones back into Query.SelectUserGroups.
		/// </summary>
		[JsonIgnore]
		public ObservableCollection<SelectUserGroup> UserGroups { get => _userGroups; set
            {
                _userGroups = value;
                OnPropertyChanged(nameof(UserGroups));
            } }
		private ObservableCollection<SelectUserGroup> _userGroups = new ObservableCollection<SelectUserGroup>();
        [JsonIgnore]
        public ObservableCollection<QueryViewModel> SubQueryTabs
        {
            get { return _subQueryTabs; }
            set
            {
                _subQueryTabs = value;
                OnPropertyChanged(nameof(SubQueryTabs));
            }
        }
        private ObservableCollection<QueryViewModel> _subQueryTabs = new ObservableCollection<QueryViewModel>();

        [JsonIgnore]
        public Visibility VisibleTabItem
        {
            get { return _visibleTabItem; }
            set
            {
                _visibleTabItem = value;
                OnPropertyChanged(nameof(VisibleTabItem));
            }
        }

       

        /// <summary>
        /// CanNextStep1 to CanFinish are recomputed by the ErrorValueChangedStep callbacks wired in
        /// the constructor, each from its step model's IsValidInfomation.
        /// </summary>
        [JsonIgnore]
        public bool CanNextStep1
        {
            get { return _canNextStep1; }
            set
            {
                _canNextStep1 = value;
                OnPropertyChanged(nameof(CanNextStep1));
            }
        }
        [JsonIgnore]
        public bool CanNextStep2
        {
            get { return _canNextStep2; }
            set
            {
                _canNextStep2 = value;
                OnPropertyChanged(nameof(CanNextStep2));
            }
        }
        [JsonIgnore]
        public bool CanFinishStep2
        {
            get { return _canFinishStep2; }
            set
            {
                _canFinishStep2 = value;
                OnPropertyChanged(nameof(CanFinishStep2));
            }
        }
        [JsonIgnore]
        public bool CanNextStep3
        {
            get { return _canNextStep3; }
            set
            {
                _canNextStep3 = value;
                OnPropertyChanged(nameof(CanNextStep3));
            }
        }
        [JsonIgnore]
        public bool CanNextStep4
        {
            get { return _canNextStep4; }
            set
            {
                _canNextStep4 = value;
                OnPropertyChanged(nameof(CanNextStep4));
            }
        }
        [JsonIgnore]
        public bool CanFinish
        {
            get { return _canFinish; }
            set
            {
                _canFinish = value;
                OnPropertyChanged(nameof(CanFinish));
            }
        }
        /// <summary>
        /// Stays "[NONE]" until UpdateNextProcessTime finds a dependency or a scheduled time.
        /// </summary>
        private string _nextProcessTime = "[NONE]";
        [JsonIgnore]
        public string NextProcessTime
        {
            get { return _nextProcessTime; }
            set
            {
                _nextProcessTime = value;
                OnPropertyChanged(nameof(NextProcessTime));
            }
        }
        private string _queryStatusText = "";
        [JsonIgnore]
        public string QueryStatusText
        {
            get { return _queryStatusText; }
            set
            {
                _queryStatusText = value;
                OnPropertyChanged(nameof(QueryStatusText));
            }
        }
        /// <summary>
        /// Both actions are assigned by the hosting dialog; Close invokes OnCloseClick and Finish
        /// invokes OnYesClick after saving.
        /// </summary>
        [JsonIgnore]
        public Action OnCloseClick
        {
            get { return _onCloseClick; }
            set { _onCloseClick = value; }
        }
        [JsonIgnore]
        public Action OnYesClick
        {
            get { return _onYesClick; }
            set { _onYesClick = value; }
        }
        /// <summary>
        /// True once the user has left the first page or entered a name: on "InfoPage" with a null
        /// or blank name it is false, so closing needs no confirmation.
        /// </summary>
        [JsonIgnore]
        public bool ConfirmWhenClose => CurrentPage != "InfoPage" || !string.IsNullOrWhiteSpace(Query.Name);

        [JsonIgnore]
        public ICollectionView ErrorLogViewer
        {
            get { return _errorLogViewer; }
            set
            {
                _errorLogViewer = value;
                OnPropertyChanged(nameof(ErrorLogViewer));
            }
        }
        /// <summary>
        /// Set on the clone that HandleSettingQuery edits, so Finish saves over the existing query
        /// instead of adding a new one.
        /// </summary>
        [JsonIgnore]
        public bool IsUpdateMode { get; set; }
        [JsonIgnore]
        public bool IsEnableSettingButtons
        {
            get { return _isEnableSettingButtons; }
            set
            {
                _isEnableSettingButtons = value;
                OnPropertyChanged(nameof(IsEnableSettingButtons));
            }
        }

        /// <summary>
        /// The backing field is written inside the action passed to
        /// Util.Util.DispatcherBeginInvoke, not in the setter itself, and OnSyncingChanged is
        /// raised there after the property notification.
        /// </summary>
        [JsonIgnore]
        public bool IsSyncing
        {
            get { return _isSyncing; }
            set
            {
                Util.Util.DispatcherBeginInvoke(new Action(() =>
                {
                    _isSyncing = value;
                    OnPropertyChanged(nameof(IsSyncing));
                    if (OnSyncingChanged != null)
                        OnSyncingChanged(this);
                }));
            }
        }
        /// <summary>
        /// Set while a stop is being awaited, so StopQueryForce ignores a second stop request that
        /// arrives meanwhile.
        /// </summary>
        [JsonIgnore]
        public bool IsStoping
        {
            get { return _isStoping; }
            set
            {
                _isStoping = value;
                OnPropertyChanged(nameof(IsStoping));
            }
        }
        /// <summary>
        /// Not stored on this object: the value lives in AppSetting's per-query detail setting,
        /// keyed by Query.Id. The setter stores a CloneObject copy of the value while holding
        /// AppSetting's detail-setting lock.
        /// </summary>
        [JsonIgnore]
        public object LastOrderValue
        {
            get
            {
                return AppSetting.Instance.GetQueryDetailSetting(Query.Id).LastOrderValue;
            }
            set
            {
                lock (AppSetting.Instance._lockQueryDetailSetting)
                {
                    AppSetting.Instance.GetQueryDetailSettingWithoutLock(Query.Id).LastOrderValue = Util.Util.CloneObject(value);
                }
            }
        }
        /// <summary>
        /// The empty setter discards any assignment; each read recomputes from the query type and
        /// the insert/update order column.
        /// </summary>
        [JsonIgnore]
        public bool IsVisibleResetButton { get => Query.IsMainQuery && !InsertAndUpdateInfo.IsNoneOrderColumn; set { } }
        /// <summary>
        /// Shown only for main queries whose target ServerType is SQL Server, MongoDB, MySQL or
        /// Oracle; ErrorValueChangedStep3 raises its change because it depends on the target model.
        /// </summary>
        [JsonIgnore]
        public bool IsVisibleDataIntegrity { get => Query.IsMainQuery && (MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer || MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB || MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL || MongoDBConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle); set { } }

        public void Close()
        {
            OnCloseClick?.Invoke();
        }
        /// <summary>
        /// The mapping and field lists are emptied before saving, so the saved query does not keep
        /// them. The groups ticked in the dialog become the query's access groups. A new query is
        /// placed in the group that the layout flagged for creation.
        /// </summary>
        public async void Finish()
        {
            // Only the ticked groups are copied, into a new collection, so later edits to
            // UserGroups do not reach the saved query.
            this.Query.SelectUserGroups = new ObservableCollection<SelectUserGroup>(this.UserGroups.Where(x => x.IsSelected));
            MappingInfo.MappingColumnInfos = new List<MappingColumnInfo>();
            InsertAndUpdateInfo.FieldList = new ObservableCollection<MappingColumnInfo>();

            // Editing saves over the stored query and raises Updated; creating assigns the group
            // chosen in the layout, adds the query and raises Added.
            if (IsUpdateMode)
            {
                AppSetting.Instance.SaveSetting(this);
                Updated?.Invoke(this, this);
            }
            else
            {
                this.Query.GroupId = Global.LayoutViewModel.CreateQueryInGroupId;
                AppSetting.Instance.AddNewQuery(this);
                Added?.Invoke(this, this);
            }

            // The host's yes action runs last, after the query is stored and listeners have been
            // told.
            OnYesClick?.Invoke();
        }

        /// <summary>
        /// Raises Updated for this instance without saving anything.
        /// </summary>
        public void TriggerUpdate()
        {
            Updated?.Invoke(this, this);
        }
        private void SetDefault(QueryViewModel oldQuery)
        {
            if (oldQuery != null && oldQuery.InsertAndUpdateInfo.OrderColumnSelected != null && InsertAndUpdateInfo.OrderColumnSelected != null &&
                oldQuery.InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName != InsertAndUpdateInfo.OrderColumnSelected.SQLColumnName)
            {
                LastOrderValue = InsertAndUpdateInfo.GetStartOrderValue();
            }
            if (LastOrderValue == null)
                LastOrderValue = InsertAndUpdateInfo.GetStartOrderValue();

            foreach (var item in MappingInfo.MappingColumnInfos)
            {
                if (!item.IsChecked)
                {
                    item.SelectedFieldItemText = null;
                }
            }
        }

        public void LoadAllSubQueryTabs(List<QueryViewModel> _queryTabs)
        {
        }

        private void LoadAllSubQueryTabs(MappingColumnInfo column, List<QueryViewModel> _queryTabs)
        {
        }
        public bool IsExistSubQueryTabs(Guid id)
        {
            return false;
        }
        /// <summary>
        /// Describes a run-after dependency. RunAfterQueryId is looked up first among the given
        /// tabs and then as a group id; the method returns true only when one of them set the text,
        /// which lets the caller skip the schedule. A null list or an empty id returns false.
        /// </summary>
        public bool UpdateNextProcessTime(List<QueryViewModel> queryTabs)
        {
            if (queryTabs == null)
                return false;
            if (this.Query.RunAfterQueryId != Guid.Empty)
            {
                var query = queryTabs.Find((x) => x.Query.Id == this.Query.RunAfterQueryId);
                if (query != null)
                {
                    this.NextProcessTime = "run after query - " + query.Query.Name;
                    return true;
                }
                else
                {
                    var group = GroupSetting.Instance.FindGroupById(this.Query.RunAfterQueryId.ToString());
                    if (group != null)
                    {
                        this.NextProcessTime = "run after group - " + group.Name;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// A null or empty input replaces DataSources with a new empty collection, raising its
        /// change; otherwise the existing collection is cleared and each item's Clone() result is
        /// added instead of the item itself.
        /// </summary>
        public void CopyDataSources(ObservableCollection<ReportTableDataSource> dsList)
        {
            if (dsList == null || dsList.Count == 0)
            {
                this.DataSources = new ObservableCollection<ReportTableDataSource>();
                return;
            }
            this.DataSources.Clear();
            foreach (var d in dsList)
            {
                DataSources.Add(d.Clone());
            }
        }
        /// <summary>
        /// A run-after dependency takes precedence over the schedule. With no dependency and no
        /// schedule the text stays unchanged; a null next time gives an empty string, otherwise the
        /// short date followed by HH:mm:ss.
        /// </summary>
        public void UpdateNextProcessTime()
        {
            if (Global.LayoutViewModel != null && UpdateNextProcessTime(Global.LayoutViewModel.QueryTabs))
            {
                return;
            }
            if (Query.Schedule == null)
                return;
            NextProcessTime = Query.Schedule.GetNextProcessTime(Query.Id) != null ? Query.Schedule.GetNextProcessTime(Query.Id).Value.ToShortDateString() + " " + Query.Schedule.GetNextProcessTime(Query.Id).Value.ToString("HH:mm:ss") : "";
        }
        /// <summary>
        /// Draws a running indicator with as many dots as count: 0 gives none and 2 gives "Query is
        /// running..". Values outside 0 to 3 leave the text unchanged.
        /// </summary>
        public void UpdateQueryStatusText(int count)
        {
            if (count == 0)
                QueryStatusText = "Query is running";
            else if (count == 1)
                QueryStatusText = "Query is running.";
            else if (count == 2)
                QueryStatusText = "Query is running..";
            else if (count == 3)
                QueryStatusText = "Query is running...";
        }
        /// <summary>
        /// With isSleep the calling thread is blocked for one second before the text is cleared, so
        /// callers on the UI thread freeze for that time.
        /// </summary>
        public void UpdateQueryStatusText(string status, bool isSleep = false, bool forceUpdate = false)
        {
            QueryStatusText = status;
            if (isSleep)
            {
                System.Threading.Thread.Sleep(1000);
                QueryStatusText = "";
            }
        }

        /// <summary>
        /// The empty setter discards assignments; LoadReportTemplateDatasource raises the change
        /// after editing DataSources.
        /// </summary>
        [JsonIgnore]
        public bool NoEmptyDs { get => DataSources.Count > 0; set { } }
        public ObservableCollection<ReportTableDataSource> DataSources { get => _dataSources; set { _dataSources = value; OnPropertyChanged(nameof(DataSources)); } }
        private ObservableCollection<ReportTableDataSource> _dataSources = new ObservableCollection<ReportTableDataSource>();

        [JsonIgnore]
        public string ReloadStatusText
        {
            get { return _reloadStatusText; }
            set
            {
                _reloadStatusText = value;
                OnPropertyChanged(nameof(ReloadStatusText));
            }
        }
        private string _reloadStatusText = "";


        [JsonIgnore]
        public ICommand OnDeleteQuery { get; set; }
        [JsonIgnore]
        public ICommand OnRunQuery { get; set; }
        [JsonIgnore]
        public ICommand OnResetQuery { get; set; }
        [JsonIgnore]
        public ICommand OnSettingQuery { get; set; }
        [JsonIgnore]
        public ICommand OnShowErrorLog { get; set; }
        [JsonIgnore]
        public ICommand OnClearLog { get; set; }
        [JsonIgnore]
        public ICommand OnShowSubQuery { get; set; }
        [JsonIgnore]
        public ICommand OnExecuteScript { get; set; }
        [JsonIgnore]
        public ICommand OnExecuteTrigger { get; set; }

        [JsonIgnore]
        public ICommand OnDataIntegrity { get; set; }
        [JsonIgnore]
        public ICommand OnShowSyncedFiles { get; set; }
        [JsonIgnore]
        public ICommand OnDuplicateQuery { get; set; }
        [JsonIgnore]
        public ICommand OnSave { get; set; }
        [JsonIgnore]
        public ICommand OnCancel { get; set; }

        /// <summary>
        /// A linked list lets AddLogFromThread drop the oldest errors with RemoveFirst when
        /// trimming.
        /// </summary>
        [JsonIgnore]
        public LinkedList<LogItem> ErrorLogs { get; set; } = new LinkedList<LogItem>();
        /// <summary>
        /// Bound log list filled only by AddLogFromThread on the main window's dispatcher and
        /// capped there at 50,000 items.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<LogItem> Logs { get; set; } = new ObservableCollection<LogItem>();

        /// <summary>
        /// Static events are shared by all instances; subscribers receive the affected
        /// QueryViewModel as both sender and argument.
        /// </summary>
        public static event EventHandler<QueryViewModel> Deleted;
        public static event EventHandler<QueryViewModel> Updated;
        public static event EventHandler<QueryViewModel> Added;

        /// <summary>
        /// An event can only be raised inside its declaring class, so these helpers let other code
        /// raise Added and Updated for a given instance.
        /// </summary>
        public static void OnQueryAdded(QueryViewModel queryViewModel)
        {
            Added?.Invoke(queryViewModel, queryViewModel);
        }
        public static void OnQueryUpdated(QueryViewModel queryViewModel)
        {
            Updated?.Invoke(queryViewModel, queryViewModel);
        }

        /// <summary>
        /// Deleted is raised only after the user confirms and AppSetting reports that the query was
        /// removed.
        /// </summary>
        private void HandleDeleteQuery()
        {
            if (System.Windows.Forms.MessageBox.Show(string.Format("Are you sure you want to delete report uri \"{0}\"?", Query.Name), "Message", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
            {
                if (AppSetting.Instance.DeleteQuery(Query.Id))
                {
                    Deleted?.Invoke(this, this);
                }
            }
        }
        /// <summary>
        /// Toggles the query: while a run is active it requests a stop and clears both flags once
        /// the stop completes; otherwise it marks syncing, awaits the run and clears the flag
        /// afterwards.
        /// </summary>
        private async void HandleRunQuery()
        {
            if (IsSyncing)
            {
                IsStoping = true;
                await QueryService.Instance.StopAsync(this);
                IsSyncing = false;
                IsStoping = false;
            }
            else
            {
                IsSyncing = true;
                await QueryService.Instance.RunAsync(this, true, false, null);
                IsSyncing = false;
            }
        }
        /// <summary>
        /// Starts a run unless one is already active, in which case the call does nothing.
        /// </summary>
        public async void RunQueryForce()
        {
            if (IsSyncing)
            {
                return;
            }
            IsSyncing = true;
            await QueryService.Instance.RunAsync(this, true, false, null);
            IsSyncing = false;
        }

        /// <summary>
        /// Ignored when nothing is running or a stop is already in progress, so only one StopAsync
        /// is awaited at a time.
        /// </summary>
        public async void StopQueryForce()
        {
            if (!IsSyncing || IsStoping)
            {
                return;
            }
            IsStoping = true;
            await QueryService.Instance.StopAsync(this);
            IsSyncing = false;
            IsStoping = false;
        }
        /// <summary>
        /// The background thread only posts RunQueryForce to the dispatcher, so the run itself
        /// starts from the dispatcher thread.
        /// </summary>
        public void RunQueryAsync()
        {
            var th = new Thread(() =>
            {
                Util.Util.DispatcherBeginInvoke((Action)delegate
                {
                    RunQueryForce();
                });
            })
            { IsBackground = true };
            th.Start();
        }

        /// <summary>
        /// Marks the query as syncing without starting a run; any exception from dispatching is
        /// swallowed.
        /// </summary>
        public void UpdateWhenQueryRunning()
        {
            try
            {
                Util.Util.DispatcherBeginInvoke((Action)delegate
                {
                    IsSyncing = true;
                });
            }
            catch
            {

            }
        }

        /// <summary>
        /// IsNeedStopAutoResumeQuery is a one-shot flag: every call resets it, and if it was set
        /// this call only logs the message and skips the run.
        /// </summary>
        public void RunQuery(CustomQueryFilter customFilter)
        {
            bool isStopAutoResume = IsNeedStopAutoResumeQuery;
            IsNeedStopAutoResumeQuery = false;
            if (isStopAutoResume)
            {
                AddLog(LogItem.Success("Stop auto resume query!"));
                return;
            }

            // The IsSyncing check happens inside the dispatched action, so two overlapping calls
            // are decided in dispatcher order and the later one just logs that the query is
            // already running.
            var th = new Thread(() =>
            {
                Util.Util.DispatcherInvoke(new Action(async () =>
                {
                    if (IsSyncing)
                    {
                        AddLog(LogItem.Success("Query is running!"));
                        return;
                    }
                    IsSyncing = true;
                    await QueryService.Instance.RunAsync(this, false, false, customFilter);
                    IsSyncing = false;
                }));
            });
            th.Start();
        }
        /// <summary>
        /// Same pattern as RunQuery, but a call made while a run is active returns silently without
        /// logging, and the stop-resume flag is not consulted.
        /// </summary>
        public void RunQueryByApi(CustomQueryFilter customFilter)
        {
            var th = new Thread(() =>
            {
                Util.Util.DispatcherInvoke(new Action(async () =>
                {
                    if (IsSyncing)
                    {
                        return;
                    }

                    IsSyncing = true;
                    await QueryService.Instance.RunAsync(this, true, true, customFilter);
                    IsSyncing = false;
                }));
            });
            th.Start();
        }
        /// <summary>
        /// Runs the query and blocks the caller until it finishes or about 30 minutes pass, then
        /// returns a summary: the newest log starting with "Export successful file", else the
        /// newest log's content, else an empty string. If the query stays busy for the whole wait
        /// beforehand, "query is busy" is returned instead.
        /// </summary>
        public string RunQueryByApiSync(CustomQueryFilter customFilter)
        {
            if (!WaitQuerySyncing())
            {
                return "query is busy";
            }

            bool isDone = false;

            Util.Util.DispatcherInvoke(new Action(async () =>
            {
                if (IsSyncing)
                {
                    return;
                }

                IsSyncing = true;
                await QueryService.Instance.RunAsync(this, true, true, customFilter);
                IsSyncing = false;
                isDone = true;
            }));
            // The budget is 30 × 60 × 1000 = 1,800,000 ms, checked every 100 ms while it stays at
            // or above zero, which gives at most 18,001 polls.
            int count = 30 * 60 * 1000;
            while (count >= 0)
            {
                System.Threading.Thread.Sleep(100);
                count = count - 100;
                if (isDone)
                    break;
            }
            string lastLog = string.Empty;
            // Logs is a bound UI collection, so it is read on the dispatcher; the scan goes from
            // newest to oldest and stops at the first export message.
            Util.Util.DispatcherInvoke(new Action(() =>
            {
                if (Logs.Count > 0)
                {
                    for (int i = Logs.Count - 1; i >= 0; i--)
                    {
                        var log = Logs.ElementAt(i);
                        if (log.Content.StartsWith("Export successful file"))
                        {
                            lastLog = log.Content;
                            break;
                        }
                    }
                    if (lastLog.Length == 0)
                        lastLog = Logs.ElementAt(Logs.Count - 1).Content;
                }
            }));
            return lastLog;
        }
        /// <summary>
        /// Applies the value through the dispatcher; the IsSyncing setter then dispatches the
        /// actual field write again.
        /// </summary>
        public void SetIsSyncing(bool value)
        {
            Util.Util.DispatcherInvoke((Action)delegate
            {
                this.IsSyncing = value;
            });
        }
        /// <summary>
        /// Returns true at once if idle; otherwise polls every second, and after 1,800 polls the
        /// count of 1,800,000 ms reaches 0 and false is returned.
        /// </summary>
        private bool WaitQuerySyncing()
        {
            if (this.IsSyncing == false)
                return true;
            int count = 30 * 60 * 1000;
            while (this.IsSyncing)
            {
                System.Threading.Thread.Sleep(1000);
                count = count - 1000;
                if (count <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The reset window needs a starting order value; when none is stored one is derived from
        /// the insert/update settings, and if that also yields null an error is shown and the
        /// window is not opened.
        /// </summary>
        private void HandleResetQuery()
        {
            if (LastOrderValue == null)
            {
                LastOrderValue = InsertAndUpdateInfo.GetStartOrderValue();
                if (LastOrderValue == null)
                {
                    System.Windows.Forms.MessageBox.Show("Set default order value error");
                    return;
                }
            }

            ResetQueryWindow window = new ResetQueryWindow(this);
            window.ShowDialog();
        }

        /// <summary>
        /// The setting buttons stay disabled until Dialog_Closed runs. The dialog edits a deep
        /// clone in update mode, so the live instance changes only after Finish saves and listeners
        /// react.
        /// </summary>
        private void HandleSettingQuery()
        {
            this.IsEnableSettingButtons = false;

            var clone = Util.Util.DeepClone(this);
            clone.IsUpdateMode = true;

            // ServerName and ConnectionString are assigned explicitly from the live instance after
            // cloning, and empty custom API headers are cleared on the clone only.
            clone.SQLConnectionInfo.ServerName = this.SQLConnectionInfo.ServerName;
            clone.MongoDBConnectionInfo.ConnectionString = this.MongoDBConnectionInfo.ConnectionString;

            // Clear custom header before setting
            clone.SQLConnectionInfo.ClearEmptyCustomApiHeader();
            clone.MongoDBConnectionInfo.ClearEmptyCustomApiHeader();

            DialogWindow window = new DialogWindow(new Views.Query.CreateReportUriUserControl(clone)
            , "Setting report uri " + this.Query.DisplayName, this.ParentWindow != null ? this.ParentWindow : Global.MainWindow);
            window.ShowCustom();

            window.Closed += Dialog_Closed;
        }

        /// <summary>
        /// Returns focus to the owner window, lets the edit control release its resources, and
        /// re-enables the setting buttons that HandleSettingQuery disabled.
        /// </summary>
        private void Dialog_Closed(object sender, System.EventArgs e)
        {
            var window = (sender as DialogWindow)?.Owner;
            if (window != null)
            {
                window.Focus();
            }

            var control = (sender as DialogWindow)?.DialogContent as Views.Query.CreateReportUriUserControl;
            if (control != null)
            {
                control.Destroy();
            }

            this.IsEnableSettingButtons = true;
        }

        private void HandleShowErrorLog()
        {
            QueryErrorLogWindow window = new QueryErrorLogWindow(this);
            window.ShowDialog();
        }
        /// <summary>
        /// Only the full log list is cleared; ErrorLogs and ErrorLogText keep their contents.
        /// </summary>
        private void HandleClearLog()
        {
            this.Logs.Clear();
            AllLogText = "All Log(0)";
        }

        private void HandleShowSubQuery(QueryViewModel subQuery)
        {
            SubQueryInfoWindow window = new SubQueryInfoWindow(subQuery);
            window.Show();
        }

        /// <summary>
        /// The dialog edits a clone of the script, so cancelling leaves the query untouched; a
        /// non-null result is copied in and saved immediately.
        /// </summary>
        private void HandleExecuteScript()
        {
            ExecuteMongoScriptUserControl control = new ExecuteMongoScriptUserControl(this.Query.ExecuteScript.Clone(), this);
            control.ShowCustomDialog();
            if (control.ExecuteScript != null)
            {
                this.Query.ExecuteScript.CopyFrom(control.ExecuteScript);
                AppSetting.Instance.SaveSetting(this);
            }
        }
        /// <summary>
        /// Unlike the script and data-integrity handlers, the returned trigger replaces the query's
        /// trigger by reference before saving and logging.
        /// </summary>
        private void HandleExecuteTrigger()
        {
            TriggerUserControl control = new TriggerUserControl(this);
            control.ShowCustomDialog();
            if (control.Trigger != null)
            {
                this.Query.Trigger = control.Trigger;
                AppSetting.Instance.SaveSetting(this);
                AddLog(LogItem.Success("Update trigger successfully!"));
            }
        }

        /// <summary>
        /// Same pattern as HandleExecuteScript: a non-null result is copied into the existing
        /// DataIntegrity object and the query is saved.
        /// </summary>
        private void HandleDataIntegrity()
        {
            DataIntegrityUserControl control = new DataIntegrityUserControl(this);
            control.ShowCustomDialog();
            if (control.DataIntegrity != null)
            {
                this.Query.DataIntegrity.CopyFrom(control.DataIntegrity);
                AppSetting.Instance.SaveSetting(this);
            }
        }

        /// <summary>
        /// The window is not modal, so the write-back happens in its Closing handler: changed save
        /// flags are copied into the query's detail setting, and the detail setting is saved only
        /// if something changed.
        /// </summary>
        private void HandleShowOnShowSyncedFiles()
        {
            SyncedFilesWindow window = new SyncedFilesWindow(SQLConnectionInfo.GetFilesSyncedInFile(Query.Id), SQLConnectionInfo.GetFilesTimeSyncedInFile(Query.Id), Query.Id);
            window.Show();
            window.Closing += (object e, CancelEventArgs s) =>
            {
                var queryData = AppSetting.Instance.GetQueryDetailSettingWithoutLock(Query.Id);
                bool isChangeData = false;
                if (queryData != null && window.ViewModel.SaveFileSynced != queryData.SaveFilesSynced)
                {
                    queryData.SaveFilesSynced = window.ViewModel.SaveFileSynced;
                    isChangeData = true;
                }
                if (queryData != null && window.ViewModel.SaveFileSyncedToMemory != queryData.SaveFileSyncedToMemory)
                {
                    queryData.SaveFileSyncedToMemory = window.ViewModel.SaveFileSyncedToMemory;
                    isChangeData = true;
                }

                // The synced list is rebuilt only when the number of entries differs from the
                // stored list; a time shown as "NONE" is stored as null.
                if (SQLConnectionInfo.GetFilesSynced(Query.Id) != null && window.ViewModel.SyncedFiles.Count != SQLConnectionInfo.GetFilesSynced(Query.Id).Count)
                {
                    SQLConnectionInfo.SetFilesSynced(new List<string>(), new Dictionary<string, string>(), Query.Id);
                    foreach (var fileSynced in window.ViewModel.SyncedFiles)
                    {
                        SQLConnectionInfo.AddFileSynced(fileSynced.FilePath, fileSynced.Time == "NONE" ? null : fileSynced.Time, Query.Id);
                    }
                    isChangeData = true;
                }
                if (isChangeData)
                    AppSetting.Instance.SaveDetailQuery(Query.Id);
            };
        }

        private void GetAllSubQuery(QueryViewModel query, List<QueryViewModel> subQueries, Dictionary<Guid, Guid> subQueryExists)
        {
            foreach (var c in query.MappingInfo.MappingColumnInfos)
            {
                if (c.IsChecked && !c.IsCustomColumn && c.EnableConverter && c.ConverterFunction != null && c.ConverterFunction.Type == Base.Enum.ConvertFieldValueTypeEnum.SubQuery)
                {
                    if (subQueryExists.ContainsKey(c.ConverterFunction.SubQueryId))
                    {
                        c.ConverterFunction.SubQueryId = subQueryExists[c.ConverterFunction.SubQueryId];
                    }
                    else
                    {
                        var sub = Global.LayoutViewModel.FindQueryById(c.ConverterFunction.SubQueryId);
                        if (sub != null)
                        {
                            sub = Util.Util.DeepClone(sub);
                            var oldId = sub.Query.Id;
                            sub.Query.Id = Guid.NewGuid();

                            sub.SQLConnectionInfo.BkServerName = sub.SQLConnectionInfo.ServerName;
                            sub.MongoDBConnectionInfo.BkConnectionString = sub.MongoDBConnectionInfo.ConnectionString;
                            sub.Query.Name += " (Copy)";

                            c.ConverterFunction.SubQueryId = sub.Query.Id;
                            subQueryExists.Add(oldId, sub.Query.Id);

                            subQueries.Add(sub);

                            GetAllSubQuery(sub, subQueries, subQueryExists);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// An empty or blank name from the window means the user cancelled. Otherwise a deep clone
        /// gets a new Id and the trimmed name, keeps its group, and is added and announced through
        /// Added.
        /// </summary>
        private void HandleDuplicateQuery()
        {
            bool isMainQuery = this.Query.QueryType == QueryTypeEnum.Main;
            DuplicateQueryWindow window = new DuplicateQueryWindow(this.Query.Name, isMainQuery);
            window.ShowDialog();

            if (!string.IsNullOrWhiteSpace(window.NewQueryName))
            {
                var clone = Util.Util.DeepClone(this);
                clone.Query.Id = Guid.NewGuid();
                // The Bk fields receive the current server name and connection string on the clone
                // before it is stored.
                clone.SQLConnectionInfo.BkServerName = clone.SQLConnectionInfo.ServerName;
                clone.MongoDBConnectionInfo.BkConnectionString = clone.MongoDBConnectionInfo.ConnectionString;
                clone.Query.Name = window.NewQueryName.Trim();
                AppSetting.Instance.AddNewQuery(clone);
                Added?.Invoke(clone, clone);
            }
        }

        /// <summary>
        /// Maps the numeric server type codes to display names: 0 SQL, 1 Oracle, 2 Excel, 3 CSV, 4
        /// API, 5 MongoDB, 6 MySQL; any other value gives "None".
        /// </summary>
        public static string GetServerTypeName(int type)
        {
            switch (type)
            {
                case 0:
                    return "SQL";
                case 6:
                    return "MySQL";
                case 1:
                    return "Oracle";
                case 2:
                    return "Excel";
                case 3:
                    return "CSV";
                case 4:
                    return "API";
                case 5:
                    return "MongoDB";
                default:
                    return "None";
            }
        }

        [JsonIgnore]
        public string AllLogText
        {
            get { return _allLogText; }
            set
            {
                _allLogText = value;
                OnPropertyChanged(nameof(AllLogText));
            }
        }
        [JsonIgnore]
        public string ErrorLogText
        {
            get { return _errorLogText; }
            set
            {
                _errorLogText = value;
                OnPropertyChanged(nameof(ErrorLogText));
            }
        }

        /// <summary>
        /// Initial counter labels; AddLogFromThread rewrites them with the real counts after each
        /// flush.
        /// </summary>
        private string _allLogText = "All log(0)";
        private string _errorLogText = "Error log(0)";

        /// <summary>
        /// Pending log items, always accessed under _lockThread: AddLog adds to them and the flush
        /// thread drains them.
        /// </summary>
        List<LogItem> _logQueue = new List<LogItem>();
        private object _lockThread = new object();

        /// <summary>
        /// Queues a log item and makes sure exactly one flush thread is running. An item with
        /// LogColor Empty is dropped while no backup logs are held. The first caller that finds the
        /// flag clear sets it and starts the thread; later callers only enqueue.
        /// </summary>
        public void AddLog(LogItem log)
        {
            if (log == null)
                return;

            lock (_lockThread)
            {
                if (log.LogColor == LogColorEnum.Empty && backupLogs.Count == 0)
                    return;
                _logQueue.Add(log);
                if (_startUpdateLogThread == false)
                {
                    _startUpdateLogThread = true;
                }
                else
                {
                    return;
                }
            }

            // The thread drains the queue every 100 ms and exits after more than 10 seconds
            // without new items. It clears the flag under the same lock AddLog uses, so an item
            // queued after that point starts a new thread instead of being left behind.
            _updateLogThread = new Thread(() =>
            {
                DateTime lastUpdate = DateTime.Now;
                while (true)
                {
                    List<LogItem> allLogs = null;
                    lock (_lockThread)
                    {
                        if (_logQueue.Count > 0)
                        {
                            allLogs = new List<LogItem>(_logQueue);
                            _logQueue.Clear();
                            lastUpdate = DateTime.Now;
                        }
                        else
                        {
                            var totalTime = DateTime.Now - lastUpdate;
                            if (totalTime.TotalSeconds > 10)
                            {
                                _startUpdateLogThread = false;
                                break;
                            }
                        }
                    }

                    if (allLogs != null)
                    {
                        AddLogFromThread(allLogs);
                    }

                    Thread.Sleep(100);
                }
            });
            _updateLogThread.IsBackground = true;
            _updateLogThread.Start();
            return;
        }
        List<LogItem> backupLogs = new List<LogItem>();
        /// <summary>
        /// Flushes a batch to the UI. While this main query is not the selected one, the batch is
        /// kept in backupLogs instead; otherwise the backup is replayed first, then the batch, on
        /// the main window's dispatcher.
        /// </summary>
        private void AddLogFromThread(List<LogItem> allLogs)
        {
            if (LayoutViewModel.SelectedQueryId != this.Query.Id && this.Query.QueryType == QueryTypeEnum.Main)
            {
                backupLogs.AddRange(allLogs);
                // The backup is capped: once it holds more than 50,000 items, the oldest 5,000 are
                // dropped, so 50,001 items become 45,001.
                if (backupLogs.Count > 50000)
                    backupLogs.RemoveRange(0, 5000);
                allLogs.Clear();
                return;
            }
            try
            {
                Global.MainWindow.Dispatcher.Invoke(new Action(() =>
                {
                    bool errorAdded = false;
                    foreach (var t in backupLogs)
                    {
                        // Items with LogColor Empty are never shown or written; errors are added
                        // to ErrorLogs as well as to Logs, and Logs drops its oldest item whenever
                        // it exceeds 50,000.
                        if (t.LogColor != LogColorEnum.Empty)
                        {
                            LogItem newLog = new LogItem(t);
                            if (newLog.LogType == LogTypeEnum.Error)
                            {
                                ErrorLogs.AddLast(newLog);
                                errorAdded = true;
                            }
                            Logs.Add(newLog);
                            if (Logs.Count > 50000)
                            {
                                this.Logs.RemoveAt(0);
                            }

                            if (Query.WriteLogIdx > 0)
                            {
                                WriteLogToFile(newLog);
                            }
                        }
                    }
                    foreach (var t in allLogs)
                    {
                        if (t.LogColor != LogColorEnum.Empty)
                        {
                            LogItem newLog = new LogItem(t);
                            if (newLog.LogType == LogTypeEnum.Error)
                            {
                                ErrorLogs.AddLast(newLog);
                                errorAdded = true;
                            }
                            Logs.Add(newLog);
                            if (Logs.Count > 50000)
                            {
                                this.Logs.RemoveAt(0);
                            }
                            if (Query.WriteLogIdx > 0)
                            {
                                WriteLogToFile(newLog);
                            }
                        }
                    }
                    if (errorAdded)
                    {
                        // ErrorLogs is trimmed in blocks: once above 50,000 items, the oldest
                        // 1,000 are removed.
                        if (ErrorLogs.Count > 50000)
                        {
                            for (int i = 0; i < 1000; i++)
                            {
                                ErrorLogs.RemoveFirst();
                            }
                        }
                    }

                    AllLogText = "All log(" + Logs.Count.ToString() + ")";

                    if (errorAdded)
                        ErrorLogText = $"Error log ({ErrorLogs.Count})";
                }));
            }
            catch
            {

            }
            // Both buffers are cleared even when the dispatcher call threw, because that exception
            // is caught and ignored above, so those items are lost.
            allLogs.Clear();
            if (backupLogs.Count > 0)
                backupLogs.Clear();
        }

        private bool _isEnableSettingButtons = true;
        private bool _isSyncing = false;
        [JsonIgnore]
        public Action<QueryViewModel> OnSyncingChanged;
        private bool _isStoping = false;
        private object _lockCS = new object();

        /// <summary>
        /// One-shot flag consumed by RunQuery: when it is set, the next RunQuery call clears it and
        /// skips the run.
        /// </summary>
        [JsonIgnore]
        public bool IsNeedStopAutoResumeQuery = false;
        [JsonIgnore]
        public bool IsNeedCheckLastChangeScheduleTime = false;
        [JsonIgnore]
        public DateTime? LastChangeScheduleTime;

        private Thread _updateLogThread;
        private bool _startUpdateLogThread = false;
        /// <summary>
        /// -1 means no log directory has been resolved yet, so the first write resolves one.
        /// </summary>
        private int _lastLogDay = -1;
        private string _lastLogDir = null;
        /// <summary>
        /// Filters by Query.WriteLogIdx: 1 writes every type, 2 only errors, 3 info and errors, 4
        /// success and errors, 5 info, success and errors; 0 and any other value write nothing.
        /// </summary>
        private void WriteLogToFile(LogItem log)
        {
            switch (Query.WriteLogIdx)
            {
                case 0: return;
                case 1: WriteLogToFile(log.LogType, log.Content); break;
                case 2: if (log.LogType == LogTypeEnum.Error)
                        WriteLogToFile(log.LogType, log.Content); break;
                case 3: if (log.LogType == LogTypeEnum.Info || log.LogType == LogTypeEnum.Error)
                        WriteLogToFile(log.LogType, log.Content); break;
                case 4: if (log.LogType == LogTypeEnum.Success || log.LogType == LogTypeEnum.Error)
                        WriteLogToFile(log.LogType, log.Content); break;
                case 5: if (log.LogType == LogTypeEnum.Info || log.LogType == LogTypeEnum.Success || log.LogType == LogTypeEnum.Error)
                        WriteLogToFile(log.LogType, log.Content); break;
            }
        }

        /// <summary>
        /// Appends one line, "HH:mm:ss - Type - message", to a per-query file under logs/yyyy_MM_dd
        /// in the application base directory. The directory path is recomputed and created when the
        /// day of the month changes. The file name is the query name without special characters
        /// plus "_" plus the Id. Any I/O failure is swallowed.
        /// </summary>
        private void WriteLogToFile(LogTypeEnum type, string msg)
        {
            try
            {
                var now = DateTime.Now;
                if (_lastLogDir == null || _lastLogDay != now.Day)
                {
                    _lastLogDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                    if (!Directory.Exists(_lastLogDir))
                    {
                        Directory.CreateDirectory(_lastLogDir);
                    }
                    _lastLogDir = Path.Combine(_lastLogDir, now.ToString("yyyy_MM_dd"));
                    if (!Directory.Exists(_lastLogDir))
                    {
                        Directory.CreateDirectory(_lastLogDir);
                    }
                    _lastLogDay = now.Day;
                }
                var t = type == LogTypeEnum.Error ? "Error" : (type == LogTypeEnum.Success ? "Success" : "Info");
                using (System.IO.StreamWriter sw = System.IO.File.AppendText(
System.IO.Path.Combine(_lastLogDir, ObdeNix.Common.Helpers.StringHelper.RemoveSpecialCharacters(Query.Name, true) + "_" + Query.Id.ToString() + ".txt")))
                {
                    sw.WriteLine(now.ToString("HH:mm:ss") + " - " + t + " - " + msg);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Each step callback ignores its isError argument and recomputes the step flag from the
        /// model's IsValidInfomation.
        /// </summary>
        private void ErrorValueChangedStep1(bool isError)
        {
            CanNextStep1 = this.Query.IsValidInfomation;
        }
        /// <summary>
        /// A Data-type query ends at the second step, so only CanFinishStep2 can be true for it;
        /// every other type can only move on with CanNextStep2.
        /// </summary>
        private void ErrorValueChangedStep2(bool isError)
        {
            if (this.Query.QueryType == QueryTypeEnum.Data)
            {
                CanFinishStep2 = this.SQLConnectionInfo != null && this.SQLConnectionInfo.IsValidInfomation;
                CanNextStep2 = false;
                return;
            }
            CanNextStep2 = this.SQLConnectionInfo != null && this.SQLConnectionInfo.IsValidInfomation;
            CanFinishStep2 = false;
        }
        /// <summary>
        /// IsVisibleDataIntegrity depends on the target ServerType, so its change is raised
        /// whenever the target model reports a change.
        /// </summary>
        private void ErrorValueChangedStep3(bool isError)
        {
            CanNextStep3 = this.MongoDBConnectionInfo != null && this.MongoDBConnectionInfo.IsValidInfomation;
            if (this.MongoDBConnectionInfo != null)
                OnPropertyChanged(nameof(IsVisibleDataIntegrity));
        }
        private void ErrorValueChangedStep4(bool isError)
        {
            CanNextStep4 = this.MappingInfo.IsValidInfomation;
        }

        private void ErrorValueChangedStep5(bool isError)
        {
            CanFinish = this.InsertAndUpdateInfo != null && this.InsertAndUpdateInfo.IsValidInfomation;
        }

        /// <summary>
        /// True only when the source ServerType is MongoDB or Oracle; false while the source model
        /// is still null.
        /// </summary>
        private bool CheckVisibleFastExport()
        {
            return this.SQLConnectionInfo != null && (this.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB || this.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle);
        }


        /// <summary>
        /// Ctrl+F shows the filter of the model that belongs to the current page; other keys,
        /// Ctrl-less presses and other pages do nothing.
        /// </summary>
        public void OnKeyDown(Key key, bool isPressCtrl)
        {
            if (isPressCtrl)
            {
                if (key == Key.F)
                {
                    if (this.CurrentPage == "SQLServer")
                    {
                        this.SQLConnectionInfo.IsVisibleFilter = true;
                    }
                    else if (this.CurrentPage == "MongoDb")
                    {
                        this.MongoDBConnectionInfo.IsVisibleFilter = true;
                    }
                    else if (this.CurrentPage == "InsertAndUpdate")
                    {
                        this.InsertAndUpdateInfo.IsVisibleFilter = true;
                    }
                }
            }
        }

        private QueryModelUI _query;
        private SQLConnectionModelUI _sqlConnectionInfo;
        private MongoDBConnectionModelUI _mongodbConnectionInfo;
        private MappingModelUI _mappingInfo;
        private InsertAndUpdateInfomationModelUI _insertAndUpdateInfo;
        private Action _onCloseClick;
        private Action _onYesClick;
        private ICollectionView _errorLogViewer;
        private Visibility _visibleTabItem;
        private bool _canNextStep1;
        private bool _canNextStep2;
        private bool _canFinishStep2;
        private bool _canNextStep3;
        private bool _canNextStep4;
        private bool _canFinish;
    }
}
