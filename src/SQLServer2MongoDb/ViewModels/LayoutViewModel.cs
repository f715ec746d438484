/*
 * Holds the main window's report queries and decides which of them show as tabs. Deep clones of
 * AppSetting's query list go into _queryTabs. UpdateDisplayQueryTabs filters that list into
 * DisplayQueryTabs: main queries, plus sub queries that no other query's mapping references. The
 * static QueryViewModel Added, Deleted and Updated events keep both lists in step. The selected
 * tab index and the group panel width are stored in StateSetting, and the layout orientation in
 * GroupSetting. Menu actions are exposed as commands that open windows, and lookups by id or name
 * back the Run and group methods.
 */
using MongoDB.Driver;
using Newtonsoft.Json;
using ObdeNix.CrossSync.Models;
using ObdeNix.CrossSync.Settings;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.Views.Setting;
using SQLServer2MongoDb.Views.Query;
using SQLServer2MongoDb.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Controls.Primitives;
using ObdeNix.CrossSync.Windows;
using ObdeNix.Report.Windows;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Base.Enum;
using DialogWindow = SQLServer2MongoDb.Windows.DialogWindow;

namespace SQLServer2MongoDb.ViewModels {
    public class LayoutViewModel : BaseViewModel {
        /// <summary>
        /// Static, so it is shared by all instances. UpdateWhenSelectedTabIndexChanged sets it only
        /// when a selected index is in range.
        /// </summary>
        public static Guid SelectedQueryId = Guid.Empty;

        /// <summary>
        /// Set once when the view model is built. JsonIgnore keeps it out of Newtonsoft
        /// serialization.
        /// </summary>
        [JsonIgnore]
        public DateTime StartAppTime { get; private set; } = DateTime.Now;

        /// <summary>
        /// Every loaded query, including sub queries that are hidden from the tab list;
        /// _displayQueryTabs is always rebuilt from this list.
        /// </summary>
        private List<QueryViewModel> _queryTabs;
        private ObservableCollection<QueryViewModel> _displayQueryTabs;
        /// <summary>
        /// -1 means no tab is selected. The Deleted handler and LoadQueryTabs use the same value.
        /// </summary>
        private int _selectedQueryTabIndex = -1;
        private Visibility _visibleQueryTabControl = Visibility.Collapsed;
        private int _windowWidth = 100;
        private int _windowHeight = 100;
        /// <summary>
        /// Both widths start at zero so the group panel and splitter stay hidden until
        /// UpdateGroupTabWidth sizes them for vertical layout.
        /// </summary>
        private GridLength _groupTabWidth = new GridLength(0);
        private GridLength _splitterWidth = new GridLength(0);
        private string _tabTitle = "";
        private SearchQueryWindow _searchQueryWindow;

        /// <summary>
        /// Only the reference is read-only; callers can still add to or remove from the list.
        /// </summary>
        public List<QueryViewModel> QueryTabs { get => _queryTabs; }

        public ObservableCollection<QueryViewModel> DisplayQueryTabs {
            get {
                return _displayQueryTabs;
            }
            set {
                _displayQueryTabs = value;
                OnPropertyChanged("DisplayQueryTabs");
            }
        }

        public int SelectedQueryTabIndex {
            get {
                return _selectedQueryTabIndex;
            }
            // Every assignment runs the full path, even a repeat value or -1: it notifies, writes
            // the index to StateSetting, then updates SelectedQueryId and posts a trigger-load log
            // for an in-range tab.
            set {
                _selectedQueryTabIndex = value;
                OnPropertyChanged("SelectedQueryTabIndex");
                StateSetting.Instance.UpdateSelectedQueryTabIndex(value);
                UpdateWhenSelectedTabIndexChanged(value);
            }
        }

        public Visibility VisibleQueryTabControl {
            get {
                return _visibleQueryTabControl;
            }
            set {
                _visibleQueryTabControl = value;
                OnPropertyChanged("VisibleQueryTabControl");
            }
        }

        public int WindowWidth {
            get {
                return _windowWidth;
            }
            set {
                _windowWidth = value;
                OnPropertyChanged("WindowWidth");
            }
        }

        public int WindowHeight {
            get {
                return _windowHeight;
            }
            set {
                _windowHeight = value;
                OnPropertyChanged("WindowHeight");
            }
        }

        [JsonIgnore]
        public GridLength GroupTabWidth {
            get {
                return _groupTabWidth;
            }
            // The width is persisted only in vertical layout, so collapsing to zero in horizontal
            // mode keeps the stored width. The cast truncates, e.g. 250.7 is stored as 250.
            set {
                _groupTabWidth = value;
                OnPropertyChanged("GroupTabWidth");
                if (GroupSetting.Instance.Setting.IsVerticalTabItem) {
                    StateSetting.Instance.UpdateGroupTabWidth((int)value.Value);
                }
            }
        }

        [JsonIgnore]
        public GridLength SplitterWidth {
            get {
                return _splitterWidth;
            }
            set {
                _splitterWidth = value;
                OnPropertyChanged("SplitterWidth");
            }
        }

        /// <summary>
        /// Derived from GroupSetting each time it is read. The empty setter lets a binding write
        /// without effect; UpdateLayoutType raises the change notices for both properties.
        /// </summary>
        [JsonIgnore]
        public bool IsHorizontalLayout { get => !GroupSetting.Instance.Setting.IsVerticalTabItem; set { } }

        [JsonIgnore]
        public bool IsVerticalLayout { get => GroupSetting.Instance.Setting.IsVerticalTabItem; set { } }

        [JsonIgnore]
        public string TabTitle {
            get => _tabTitle;
            set {
                _tabTitle = value;
                OnPropertyChanged("TabTitle");
            }
        }

        /// <summary>
        /// Filled by HandleCreateQueryWizard before the wizard opens. It is null when the wizard
        /// comes from the menu command.
        /// </summary>
        [JsonIgnore]
        public string CreateQueryInGroupId {set; get;}

        public ICommand OnCreateQueryWizard { get; set; }
        public ICommand OnExitApplication { get; set; }
        public ICommand OnSearchQuery { get; set; }
        public ICommand OnGetConfig { get; set; }
        public ICommand OnSaveConfig { get; set; }
        public ICommand OnExportConfig { get; set; }
        public ICommand OnImportConfig { get; set; }
        public ICommand OnSetting { get; set; }
        public ICommand OnVerticalLayoutType { get; set; }
        public ICommand OnHorizontalLayoutType { get; set; }
        public ICommand OnAddGroupClick { get; set; }
        public ICommand OnGenerateTemplate { get; set; }

        /// <summary>
        /// The lists must exist before UpdateGroupTabWidth and LoadQueryTabs run, because both
        /// raise property changes and LoadQueryTabs fills _queryTabs. The static events are hooked
        /// last.
        /// </summary>
        public LayoutViewModel() {
            OnCreateQueryWizard = new MyICommand(HandleCreateQueryWizard);
            OnExitApplication = new MyICommand(HandleExitApplication);
            OnSearchQuery = new MyICommand(HandleSearchQuery);
            OnGetConfig = new MyICommand(HandleGetConfig);
            OnSaveConfig = new MyICommand(HandleSaveConfig);
            OnExportConfig = new MyICommand(HandleExportConfig);
            OnImportConfig = new MyICommand(HandleImportConfig);
            OnSetting = new MyICommand(HandleSetting);
            OnVerticalLayoutType = new MyICommand(HandleVerticalLayoutType);
            OnHorizontalLayoutType = new MyICommand(HandleHorizontalLayoutType);
            OnAddGroupClick = new MyICommand(HandleAddGroupClick);
            OnGenerateTemplate = new MyICommand(HandleGenerateTemplate);

            _queryTabs = new List<QueryViewModel>();
            DisplayQueryTabs = new ObservableCollection<QueryViewModel>();

            UpdateGroupTabWidth();
            LoadQueryTabs();

            AssignEventHandle();
        }

        private void UpdateGroupTabWidth() {
            // In vertical mode a stored width of -1 means unset. With a known window it becomes
            // 13% of the window width, e.g. 1200 gives 156. Any width still negative falls back to
            // 250.
            if (GroupSetting.Instance.Setting.IsVerticalTabItem) {
                if(StateSetting.Instance.GroupTabWidth == -1 && Global.MainWindow != null && Global.MainWindow.Width > 0) {
                    StateSetting.Instance.GroupTabWidth = (int)(Global.MainWindow.Width*0.13f);
                }
                GroupTabWidth = new GridLength(StateSetting.Instance.GroupTabWidth < 0 ? 250 : StateSetting.Instance.GroupTabWidth);
                SplitterWidth = new GridLength(5);
            } else {
                // In horizontal mode the widths are reset only while the splitter is showing,
                // which avoids repeated change notices.
                if(SplitterWidth.Value > 0) {
                    GroupTabWidth = new GridLength(0);
                    SplitterWidth = new GridLength(0);
                }
            }
        }

        private void HandleVerticalLayoutType() {
            UpdateLayoutType(true);
        }
        private void HandleHorizontalLayoutType() {
            UpdateLayoutType(false);
        }
        private void UpdateLayoutType(bool isVertical) {
            // The flag is set first so UpdateGroupTabWidth and the GroupTabWidth setter see the
            // new mode.
            GroupSetting.Instance.Setting.IsVerticalTabItem = isVertical;
            UpdateGroupTabWidth();
            OnPropertyChanged(nameof(IsVerticalLayout));
            OnPropertyChanged(nameof(IsHorizontalLayout));
            if (QueryTabs != null) {
                foreach (QueryViewModel query in QueryTabs) {
                    // Uses the same display filter as UpdateDisplayQueryTabs. Vertical mode
                    // collapses tab headers. Horizontal mode makes them all visible again, which
                    // also clears any search filtering.
                    if(query.Query.QueryType == QueryTypeEnum.Main || !SubQueryHasUse(query.Query.Id)) {
                        if (GroupSetting.Instance.Setting.IsVerticalTabItem) {
                            query.VisibleTabItem = Visibility.Collapsed;
                        } else {
                            query.VisibleTabItem = Visibility.Visible;
                        }
                    }
                }
            }
            GroupSetting.Instance.Save();
        }
        private void HandleAddGroupClick() {
            // Opens the group window with no existing group at (50, 100). The group is added only
            // when one is returned with a non-empty name, and it gets a fresh Guid id that
            // replaces any id it already had.
            GroupInfo group = Global.ShowGroupInfoWindow(null, new Point(50, 100));
            if (group != null) {
                if (!string.IsNullOrEmpty(group.Name)) {
                    group.Id = Guid.NewGuid().ToString();
                    GroupSetting.Instance.AddGroup(group);
                }
            }
        }

        private void HandleGenerateTemplate() {
            GenerateTemplate generateTemplate = new GenerateTemplate();
            generateTemplate.Owner = Global.MainWindow;
            generateTemplate.Show();
        }

        private void AssignEventHandle() {
            QueryViewModel.Added += QueryViewModel_Added;
            QueryViewModel.Deleted += QueryViewModel_Deleted;
            QueryViewModel.Updated += QueryViewModel_Updated;
        }

        /// <summary>
        /// Updates for ids that are not loaded are ignored. The running query is stopped before
        /// anything is changed.
        /// </summary>
        private async void QueryViewModel_Updated(object sender, QueryViewModel e) {
            var query = FindQueryById(e.Query.Id);
            if (query == null) {
                return;
            }
            await QueryService.Instance.StopAsync(e);

            // Cloning the edited instance means the stored tab shares no objects with it. The
            // stored tab is then updated in place with CopyFrom, so DisplayQueryTabs entries and
            // other references to it see the new values.
            var cloneQuery = Util.Util.DeepClone(e);

            

            // The comparison must run before Query.CopyFrom overwrites the stored schedule, or it
            // would always compare the new schedule with itself.
            bool isChangeSchedule = query.Query.Schedule.IsChange2(e.Query.Schedule);
            if (isChangeSchedule) {
                cloneQuery.Query.Schedule.SetNextProcessTime(null, e.Query.Id);
            }
            
            
            query.MappingInfo.CopyFrom(cloneQuery.MappingInfo);
            query.MongoDBConnectionInfo.CopyFrom(cloneQuery.MongoDBConnectionInfo);
            query.SQLConnectionInfo.CopyFrom(cloneQuery.SQLConnectionInfo);
            query.InsertAndUpdateInfo.CopyFrom(cloneQuery.InsertAndUpdateInfo);
            query.CopyDataSources(cloneQuery.DataSources);
            query.Query.CopyFrom(cloneQuery.Query);
            query.LastOrderValue = cloneQuery.LastOrderValue;

            
            query.UpdateNextProcessTime();

            // Set only when the schedule is enabled, skips the next sync time, and has just
            // changed.
            query.IsNeedCheckLastChangeScheduleTime = query.Query.Schedule.Enable && query.Query.Schedule.SkipNextSyncTime && isChangeSchedule;
            query.LastChangeScheduleTime = DateTime.Now;

            AppSetting.Instance.SaveDetailQuery(query.Query.Id);
            UpdateDisplayQueryTabs();

            // QueryService gets the updated tab only after it has been saved and redisplayed,
            // along with whether its schedule changed.
            QueryService.Instance.Update(query, isChangeSchedule);

            GroupSetting.Instance.OnSettingChanged();
        }

        private void QueryViewModel_Deleted(object sender, QueryViewModel e) {
            // The display list is rebuilt even when the id was not found. Selection then moves to
            // the last displayed tab, or to -1 when none remain.
            var query = FindQueryById(e.Query.Id);
            if(query != null) {
                _queryTabs.Remove(query);
            }
            
            UpdateDisplayQueryTabs();
            if(DisplayQueryTabs.Count > 0) {
                SelectedQueryTabIndex = DisplayQueryTabs.Count-1;
            } else {
                SelectedQueryTabIndex = -1;
            }
            GroupSetting.Instance.OnSettingChanged();
        }

        private void QueryViewModel_Added(object sender, QueryViewModel e) {
            // Cloned so the tab does not share the instance raised with the event.
            var query = Util.Util.DeepClone(e);
            _queryTabs.Add(query);

            // (data change) for add new report but Last process time is current => Wrong time to sync
            query.UpdateNextProcessTime();

            // The index is set to the old count before the rebuild. At that moment it is out of
            // range, so no log is posted. The rebuild then reassigns it once it is in range, e.g.
            // 3 tabs gives index 3, and after the rebuild 3 < 4. If the new query is not
            // displayed, the index stays beyond the list.
            SelectedQueryTabIndex = DisplayQueryTabs.Count;
            UpdateDisplayQueryTabs();
            GroupSetting.Instance.OnSettingChanged();
        }

        /// <summary>
        /// Linear scan that returns the first query with a matching id, or null.
        /// </summary>
        public QueryViewModel FindQueryById(Guid id) {
            foreach (var query in _queryTabs) {
                if (query.Query.Id == id) {
                    return query;
                }
            }
            return null;
        }
        /// <summary>
        /// Case-insensitive comparison through ToLower; a null name throws NullReferenceException.
        /// </summary>
        public QueryViewModel FindQueryByName(string name) {
            foreach (var query in _queryTabs) {
                if (query.Query.Name.ToLower() == name.ToLower()) {
                    return query;
                }
            }
            return null;
        }

        public int FindDisplayQueryIndex(QueryViewModel query) {
            // Returns -1 when the query is not among the displayed tabs.
            return DisplayQueryTabs.IndexOf(query);
        }

        /// <summary>
        /// Add log to a query
        /// </summary>
        /// <param name="id"></param>
        /// <param name="logItem"></param>
        public void AddLog(Guid id, LogItem logItem) {
            // Logs for unknown ids are dropped without error.
            var query = FindQueryById(id);
            if (query == null) {
                return;
            }
            query.AddLog(logItem);
        }

        private void UpdateWhenSelectedTabIndexChanged(int selIndx) {
            try {
                // Out-of-range indexes, including -1, leave SelectedQueryId unchanged.
                if (selIndx >= 0 && selIndx < DisplayQueryTabs.Count) {
                    LayoutViewModel.SelectedQueryId = DisplayQueryTabs[selIndx].Query.Id;
                    DisplayQueryTabs[selIndx].AddLog(LogItem.TriggerLoadLog());
                }
            } catch {

            }
        }

        /// <summary>
        /// Rebuilds the tabs from scratch in _queryTabs order. The selection is read first because
        /// Clear and the adds raise collection changes.
        /// </summary>
        private void UpdateDisplayQueryTabs() {
            var selectedTab = SelectedQueryTabIndex;
            DisplayQueryTabs.Clear();
            foreach (var query in _queryTabs) {
                if (query.Query.QueryType == QueryTypeEnum.Main || !SubQueryHasUse(query.Query.Id)) {
                    if(query.Query.QueryType == QueryTypeEnum.Main) {
                        // Each main query gathers its sub query tabs from the full list, including
                        // the hidden ones.
                        query.LoadAllSubQueryTabs(_queryTabs);
                    }
                    // In vertical mode headers are always collapsed. In horizontal mode the
                    // existing visibility is kept, so a search filter survives the rebuild.
                    if (GroupSetting.Instance.Setting.IsVerticalTabItem) {
                        query.VisibleTabItem = Visibility.Collapsed;
                    }
                    DisplayQueryTabs.Add(query);
                }
            }
            // The old index is reapplied only while in range, which runs the setter's persistence
            // and logging again; -1 is always reapplied.
            if(selectedTab < DisplayQueryTabs.Count) {
                SelectedQueryTabIndex = selectedTab;
            }
            VisibleQueryTabControl = _displayQueryTabs.Count == 0 ? Visibility.Collapsed  : Visibility.Visible;

            TabTitle = string.Format("Report List({0})", _displayQueryTabs.Count);
        }

        /// <summary>
        /// Returns true when another query has a mapping column that is checked, not custom, and
        /// converter-enabled, with a SubQuery converter pointing at this id. A query that
        /// references itself does not count. Guid.Empty never counts as used. The scan costs
        /// queries times columns, and UpdateDisplayQueryTabs calls it once per query.
        /// </summary>
        public bool SubQueryHasUse(Guid subQueryId) {
            foreach (var query in _queryTabs) {
                if (query.Query.Id != subQueryId) { // skip the same query
                    foreach (var c in query.MappingInfo.MappingColumnInfos) {
                        if (c.IsChecked && !c.IsCustomColumn && c.EnableConverter && c.ConverterFunction.Type == ConvertFieldValueTypeEnum.SubQuery) {
                            if (c.ConverterFunction.SubQueryId != Guid.Empty && c.ConverterFunction.SubQueryId == subQueryId) {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Main queries in _queryTabs order, as id and DisplayName pairs for a combo box.
        /// </summary>
        public List<ComboboxItem<Guid>> GetAllMainQuery() {
            List<ComboboxItem<Guid>> res = new List<ComboboxItem<Guid>>();
            foreach (var query in _queryTabs) {
                if (query.Query.QueryType == QueryTypeEnum.Main) {
                    res.Add(ComboboxItem<Guid>.Make(query.Query.Id, query.Query.DisplayName));
                }
            }
            return res;
        }

        /// <summary>
        /// Tabs are deep clones of the saved list, so edits do not change AppSetting until saved.
        /// The stored index is checked against the display list it indexes.
        /// </summary>
        public void LoadQueryTabs() {
            // Read before the rebuild, because UpdateDisplayQueryTabs reassigns
            // SelectedQueryTabIndex and its setter writes that value, at first -1, back into
            // StateSetting.
            var savedTabIndex = StateSetting.Instance.SelectedQueryTabIndex;
            _queryTabs.Clear();
            foreach (var query in AppSetting.Instance.QuerySetting.QueryList) {
                this._queryTabs.Add(Util.Util.DeepClone(query));
            }

            // Next process times are computed only after every clone exists, because each call is
            // given the full list.
            foreach (var q in _queryTabs) {
                q.UpdateNextProcessTime(_queryTabs);
            }

            UpdateDisplayQueryTabs();

            // For example, a saved 5 with 3 tabs displayed, or a saved -1, selects tab 0. With no
            // tabs the index stays as the rebuild left it.
            if(DisplayQueryTabs.Count > 0 && savedTabIndex != -1 && savedTabIndex < DisplayQueryTabs.Count) {
                SelectedQueryTabIndex = savedTabIndex;
            } else if(DisplayQueryTabs.Count > 0) {
                SelectedQueryTabIndex = 0;
            }
        }

        public void HandleCreateQueryWizard() {
            HandleCreateQueryWizard(null);
        }
        public void HandleCreateQueryWizard(string groupId) {
            // Stored before the wizard opens; null comes from the parameterless overload.
            CreateQueryInGroupId = groupId;
            DialogWindow dialog = new DialogWindow(new CreateReportUriUserControl(null), "Create Report Uri...");
            dialog.ShowCustomDialog();
        }

        public void HandleExitApplication() {
            Application.Current.Shutdown();
        }

        private void HandleSearchQuery() {
            // Search does nothing in vertical layout. An open search window is reused; otherwise a
            // new one is created with the string overload as its callback.
            if (GroupSetting.Instance.Setting.IsVerticalTabItem) {
                return;
            }
            if (_searchQueryWindow == null || !_searchQueryWindow.IsShowing) {
                _searchQueryWindow = new SearchQueryWindow(HandleSearchQuery);
            }
            // A window already showing is activated and its text box focused instead of being
            // shown again.
            if (_searchQueryWindow.IsShowing) {
                _searchQueryWindow.Activate();
                _searchQueryWindow.FocusTextBox();
            } else {
                _searchQueryWindow.ShowCustom();
            }
        }

        private void HandleSearchQuery(string searchKey) {
            if (GroupSetting.Instance.Setting.IsVerticalTabItem) {
                return;
            }
            // An empty or whitespace key makes every collapsed tab visible again. Any other key is
            // trimmed, lowercased and matched as a substring of Name, e.g. " Sales " matches
            // "Daily sales".
            if (string.IsNullOrWhiteSpace(searchKey)) {
                foreach (var p in _displayQueryTabs) {
                    if (p.VisibleTabItem == Visibility.Collapsed) {
                        p.VisibleTabItem = Visibility.Visible;
                    }
                }
            } else {
                var key = searchKey.Trim().ToLower();
                // Only displayed tabs are filtered; hidden sub queries are not affected.
                foreach (var p in _displayQueryTabs) {
                    if (p.Query.Name.ToLower().Contains(key)) {
                        p.VisibleTabItem = Visibility.Visible;
                    } else {
                        p.VisibleTabItem = Visibility.Collapsed;
                    }
                }
            }
        }
        public void HandleSetting() {
            SettingUserControl usrControl = new SettingUserControl();
            DialogWindow dialog = new DialogWindow(usrControl , "Setting");
            // The control holds the dialog only while it is shown, and the reference is cleared
            // once ShowCustomDialog returns.
            usrControl.DialogWindow = dialog;
            dialog.ShowCustomDialog();
            usrControl.DialogWindow = null;
        }
        public void ShowSetting(string tab) {
            // Same as HandleSetting, but opens the settings on the named tab.
            SettingUserControl usrControl = new SettingUserControl(tab);
            DialogWindow dialog = new DialogWindow(usrControl, "Setting");
            usrControl.DialogWindow = dialog;
            dialog.ShowCustomDialog();
            usrControl.DialogWindow = null;
        }

        public void RunQueryById(Guid queryId, CustomQueryFilter customFilter) {
            // Unknown ids are ignored.
            QueryViewModel query = FindQueryById(queryId);
            if (query == null)
                return;
            query.RunQuery(customFilter);
        }
        public string RunQueryByApi(string queryName, CustomQueryFilter customFilter) {
            // Reports an unknown name as a message and returns null once the run has been started.
            QueryViewModel query = FindQueryByName(queryName);
            if (query == null)
                return "Not found query "+queryName;
            query.RunQueryByApi(customFilter);
            return null;
        }
        public string RunQueryByApiSync(string queryName, CustomQueryFilter customFilter) {
            // Unlike RunQueryByApi, an unknown name throws, and the query's own result string is
            // returned.
            QueryViewModel query = FindQueryByName(queryName);
            if (query == null) {
                throw new Exception("Not found query " + queryName);
            }
            return query.RunQueryByApiSync(customFilter);
        }
        public void RemoveQueryGroup(string groupId) {
            if (DisplayQueryTabs == null)
                return;
            // Only displayed tabs are cleared, so hidden sub queries keep the group id, and
            // nothing is saved here.
            foreach (var query in DisplayQueryTabs) {
                if(query.Query.GroupId == groupId) {
                    query.Query.GroupId = null;
                }
            }
        }
        public void UpdateQueryGroupId(Guid id, string groupId) {
            QueryViewModel query = FindQueryById(id);
            if(query == null)
                return;
            // Unlike RemoveQueryGroup, the change is saved at once through AppSetting.
            query.Query.GroupId = groupId;
            AppSetting.Instance.SaveSetting(query);
        }

        private void HandleGetConfig() {
            GetConfigWindow window = new GetConfigWindow();
            window.ShowDialog();
        }

        private void HandleExportConfig() {
            ExportConfigWindow window = new ExportConfigWindow();
            window.ShowDialog();
        }
        private void HandleImportConfig() {
            // Only .json files are offered, and the chosen path is passed to ExportConfigWindow
            // only when the user confirms with OK.
            var dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.Filter = "Json File (*.json)|*.json";
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                ExportConfigWindow window = new ExportConfigWindow(dialog.FileName);
                window.ShowDialog();
            }
        }

        private void HandleSaveConfig() {
            // The save window is not opened when no queries are loaded.
            if(_queryTabs.Count == 0) {
                return;
            }
            SaveConfigWindow window = new SaveConfigWindow();
            window.ShowDialog();
        }
    }
}
