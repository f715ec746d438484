/*
 * Holds the editable settings of one query and a UI subclass that feeds combo boxes, checks HTTP
 * access and copies settings between instances. Setters raise change notifications and recompute
 * dependent flags: QueryType and RunAfterQueryId both feed IsEnableSchedule, and Name, Uri and
 * TemplateFilePath also refresh CanSave. ViewUri and DownUri derive route paths from Uri.
 * QueryModelUI builds the list of queries this one can run after, validates a request by api key
 * or session against the user's group and the selected groups, and clones another instance through
 * CopyFrom.
 */
using Newtonsoft.Json;
using ObdeNix.CrossSync.Models;
using ObdeNix.CrossSync.Settings;
using ObdeNix.Report.Models;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.WebServer;
using static SQLServer2MongoDb.WebServer.Route;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Net;
using Xceed.Wpf.Toolkit;

namespace SQLServer2MongoDb.Models
{
    public class QueryModel : ValidateBindableBase
    {
        #region private fields

        private string _name;
        private QueryTypeEnum _queryType;
        private string _uri;
        private string _templateFilePath;
        private bool _authentication;
        /// <summary>
        /// Groups allowed to view the query; ValidUser treats a null or empty list as no
        /// restriction.
        /// </summary>
        private ObservableCollection<SelectUserGroup> _selectUserGroups = new ObservableCollection<SelectUserGroup>();
        private bool _isEnableSchedule = true;
        private QueryScheduleModelUI _schedule;
        private WizardPageButtonVisibility _canFinishStep2 = WizardPageButtonVisibility.Collapsed;
        private bool _isDataQuery = false;
        private Guid _runAfterQueryId = Guid.Empty;
        private short _runAfterQueryCase = 0;
        private bool _isMainQuery = true;
        private short _writeLogIdx = 0;

        #endregion
        #region public properties
        [Required]
        public string Name
        {
            get { return _name; }
            // CanSave reads Name, so its notification is raised here as well; Uri and
            // TemplateFilePath do the same.
            set { _name = value; OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(CanSave)); }
        }

        public QueryTypeEnum QueryType
        {
            get { return _queryType; }
            set
            {
                _queryType = value;
                OnPropertyChanged(nameof(QueryType));
                // RunAfterQueryId's setter evaluates the same condition, so the flag ends up
                // consistent whichever of the two is assigned last.
                IsEnableSchedule = value == QueryTypeEnum.Main && RunAfterQueryId == Guid.Empty;
                IsDataQuery = value == QueryTypeEnum.Data;
                IsMainQuery = value == QueryTypeEnum.Main;
                // The finish button on wizard step 2 is shown only for Data queries and collapsed
                // for Main, Sub and any other value.
                CanFinishStep2 = value == QueryTypeEnum.Data ? WizardPageButtonVisibility.Visible : WizardPageButtonVisibility.Collapsed;

            }
        }
        [JsonIgnore]
        public string QueryTypeText => QueryType == QueryTypeEnum.Data ? "Data" : QueryType == QueryTypeEnum.Main ? "Main" : QueryType == QueryTypeEnum.Sub ? "Sub" : "";
        public string GroupId { get; set; }
        public string GroupName { get; set; }

        [Required]
        public string Uri
        {
            get { return _uri; }
            set { _uri = value; OnPropertyChanged(nameof(Uri)); OnPropertyChanged(nameof(CanSave)); }
        }

        [Required]
        public string TemplateFilePath
        {
            get { return _templateFilePath; }
            set { _templateFilePath = value; OnPropertyChanged(nameof(TemplateFilePath)); OnPropertyChanged(nameof(CanSave)); }
        }
        public bool Authentication
        {
            get { return _authentication; }
            set { _authentication = value; OnPropertyChanged(nameof(Authentication)); }
        }
        public ObservableCollection<SelectUserGroup> SelectUserGroups
        {
            get { return _selectUserGroups; }
            set { _selectUserGroups = value; OnPropertyChanged(nameof(SelectUserGroups)); }
        }
        /// <summary>
        /// Strips any query string and appends "/view", adding a leading slash when missing;
        /// "report?x=1" gives "/report/view" and "/a/b" gives "/a/b/view".
        /// </summary>
        public string ViewUri
        {
            get
            {
                // A null or blank Uri yields an empty path, not "/view".
                if (string.IsNullOrWhiteSpace(_uri)) return "";
                var prefix = _uri.StartsWith("/") ? "" : "/";
                if (_uri.Contains("?"))
                {
                    var indexAsk = _uri.IndexOf("?");
                    return $"{prefix}{_uri.Substring(0, indexAsk)}/view";
                }

                return $"{prefix}{_uri}/view";
            }
        }

        /// <summary>
        /// Same derivation as ViewUri with "/download"; "report?x=1" gives "/report/download".
        /// </summary>
        public string DownUri
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_uri)) return "";
                var prefix = _uri.StartsWith("/") ? "" : "/";
                if (_uri.Contains("?"))
                {
                    var indexAsk = _uri.IndexOf("?");
                    return $"{prefix}{_uri.Substring(0, indexAsk)}/download";
                }

                return $"{prefix}{_uri}/download";
            }
        }

        [JsonIgnore]
        public bool CanSave
        {
            get
            {
                // True only when template path, Uri and Name are all non-blank; whitespace-only
                // values count as blank.
                return !string.IsNullOrWhiteSpace(TemplateFilePath)
                    && !string.IsNullOrWhiteSpace(Uri)
                    && !string.IsNullOrWhiteSpace(Name);
            }
            // The setter discards any assigned value, so CanSave always reflects the three fields.
            set { }
        }

        public QueryScheduleModelUI Schedule
        {
            get { return _schedule; }
            set { _schedule = value; OnPropertyChanged(nameof(Schedule)); }
        }

        public bool IsEnableSchedule
        {
            get { return _isEnableSchedule; }
            set { _isEnableSchedule = value; OnPropertyChanged(nameof(IsEnableSchedule)); }
        }

        public WizardPageButtonVisibility CanFinishStep2
        {
            get { return _canFinishStep2; }
            set { _canFinishStep2 = value; OnPropertyChanged(nameof(CanFinishStep2)); }
        }
        public bool IsDataQuery
        {
            get { return _isDataQuery; }
            set { _isDataQuery = value; OnPropertyChanged(nameof(IsDataQuery)); }
        }

        public bool IsMainQuery
        {
            get { return _isMainQuery; }
            set { _isMainQuery = value; OnPropertyChanged(nameof(IsMainQuery)); }
        }

        public Guid RunAfterQueryId
        {
            get { return _runAfterQueryId; }
            set
            {
                _runAfterQueryId = value;
                OnPropertyChanged(nameof(RunAfterQueryId));
                // Pointing at another query disables scheduling for this one.
                IsEnableSchedule = value == Guid.Empty && QueryType == QueryTypeEnum.Main;
                // A non-empty id also switches off an existing schedule; setting the id back to
                // empty does not switch it on again.
                if (Schedule != null && value != Guid.Empty)
                {
                    Schedule.Enable = false;
                }
            }
        }

        public short RunAfterQueryCase
        {
            get { return _runAfterQueryCase; }
            set { _runAfterQueryCase = value; OnPropertyChanged(nameof(RunAfterQueryCase)); }
        }

        public short WriteLogIdx
        {
            get { return _writeLogIdx; }
            set { _writeLogIdx = value; OnPropertyChanged(nameof(WriteLogIdx)); }
        }
        public Guid Id { get; set; } = Guid.NewGuid();
        public short IsSaveSyncedFile { get; set; } = 10;
        public short IsMemorySyncedFile { get; set; } = 10;
        #endregion

    }

    public class QueryModelUI : QueryModel
    {
        #region private fields
        /// <summary>
        /// Cached choices for RunAfterQueryId, built on first read.
        /// </summary>
        private ObservableCollection<ComboboxItem<Guid>> _mainQueries;
        private Action<bool> _onErrorValueChanged;
        #endregion

        #region public properties
        [JsonIgnore]
        public ObservableCollection<ComboboxItem<Guid>> MainQueries
        {
            get
            {
                // The list is built once and kept, so queries or groups added later appear only
                // after the setter replaces it.
                if (_mainQueries == null)
                {
                    _mainQueries = new ObservableCollection<ComboboxItem<Guid>>();
                    // The first entry, Guid.Empty labelled "NONE", corresponds to a query that is
                    // not chained to another.
                    _mainQueries.Add(ComboboxItem<Guid>.Make(Guid.Empty, "NONE"));
                    foreach (var item in Global.LayoutViewModel.GetAllMainQuery())
                    {
                        // This query's own id is left out so it cannot be chosen to run after
                        // itself.
                        if (item.Value != this.Id)
                        {
                            _mainQueries.Add(item);
                        }
                    }

                    if (GroupSetting.Instance.Setting.Groups != null && GroupSetting.Instance.Setting.Groups.Count > 0)
                    {
                        foreach (var groupInfo in GroupSetting.Instance.Setting.Groups)
                        {
                            // Every group other than the query's own is offered with a "[Group]"
                            // label; Guid.Parse throws FormatException if a group id is not a
                            // GUID.
                            if (GroupId != groupInfo.Id)
                            {
                                _mainQueries.Add(ComboboxItem<Guid>.Make(Guid.Parse(groupInfo.Id), $"[Group] {groupInfo.Name}"));
                            }
                        }
                    }
                }

                return _mainQueries;

            }
            set { _mainQueries = value; OnPropertyChanged(nameof(MainQueries)); }
        }
        #endregion

        /// <summary>
        /// Forwards validation state to the constructor's callback, if one was given.
        /// </summary>
        public override void ErrorValueChanged(bool isError)
        {
            if (_onErrorValueChanged != null)
            {
                _onErrorValueChanged(isError);
            }
        }
        [JsonIgnore]
        public bool IsValidInfomation => !string.IsNullOrWhiteSpace(Name) && this.Schedule.IsValidInfomation;
        [JsonIgnore]
        public string DisplayName => this.Name;

        public TriggerModel Trigger { get; set; }
        public ExecuteScriptModel ExecuteScript { get; set; } = new ExecuteScriptModel();
        public DataIntegrityModel DataIntegrity { get; set; } = new DataIntegrityModel();

        public QueryModelUI(Action<bool> OnErrorValueChanged)
        {
            // Running the setter here recomputes IsEnableSchedule from the current QueryType;
            // Schedule is not yet assigned, so it is not touched.
            this.RunAfterQueryId = Guid.Empty;
            _onErrorValueChanged = OnErrorValueChanged;
            // The schedule shares the same error callback as this model.
            this.Schedule = new QueryScheduleModelUI(_onErrorValueChanged);
        }
        public QueryModelUI()
        {
            this.RunAfterQueryId = Guid.Empty;
            // No callback has been assigned at this point, so the schedule receives null.
            this.Schedule = new QueryScheduleModelUI(_onErrorValueChanged);
        }

        /// <summary>
        /// Resolves the user, then the user's group, then checks that group against
        /// SelectUserGroups; on failure msg holds the reason and false is returned.
        /// </summary>
        private bool ValidUser(Guid? userId, ref string msg)
        {
            var user = GeneralSetting.Instance.SettingData.Users.Find(x => x.Id == userId);
            if (user == null)
            {
                msg = "User does not exist";
                return false;
            }

            var group = GeneralSetting.Instance.SettingData.UserGroups.Find(x => x.Id == user.GroupId);
            if (group == null)
            {
                msg = "Group User does not exist";
                return false;
            }

            // With no groups selected, any user whose group exists is allowed.
            if (this.SelectUserGroups == null || this.SelectUserGroups.Count == 0)
            {
                return true;
            }

            foreach (var item in this.SelectUserGroups)
            {
                // A matching group id alone is not enough; the entry must also be marked selected.
                if (item.Id == group.Id && item.IsSelected)
                {
                    return true;
                }
            }

            msg = "No viewing permission";
            return false;
        }

        /// <summary>
        /// Returns true at once when Authentication is off; otherwise access is granted by api key
        /// or by session, and msg carries the reason for a refusal.
        /// </summary>
        public bool IsAuthen(Dictionary<string, RequestDataContent> requestData, HttpListenerContext context, out string msg)
        {
            msg = null;

            if (this.Authentication)
            {
                // The session is looked up from the request's "sid" data before the api key is
                // checked, but it is used only when no api_key is present.
                var session = SessionStore.Get(SessionStore.GetData(context.Request, "sid"));
                // A supplied api_key takes precedence over the session, so an invalid key fails
                // even if the session is valid.
                if (requestData.ContainsKey("api_key") && requestData["api_key"].ToString().Trim() is string token)
                {
                    var apiKey = GeneralSetting.Instance.SettingData.ApiKeys.Find(x => x.Token == token);
                    if (apiKey == null)
                    {
                        msg = "Api key does not exist";
                        return false;
                    }

                    if (!apiKey.IsForever)
                    {
                        // ExpriedTime counts days from CreatedTime; a key created with 30 is
                        // rejected once 30 days have passed since its creation time.
                        var expriedTime = apiKey.CreatedTime.AddDays(apiKey.ExpriedTime.Value);
                        if (expriedTime < DateTime.Now)
                        {
                            msg = "Api key has expired";
                            return false;
                        }
                    }

                    if (!this.ValidUser(apiKey.UserId, ref msg))
                    {
                        return false;
                    }
                    return true;
                }
                if (session != null)
                {
                    // The session's user id is parsed as a Guid; a non-GUID value throws
                    // FormatException.
                    if (!this.ValidUser(Guid.Parse(session.UserId), ref msg))
                    {
                        return false;
                    }
                    return true;
                }
                // With neither an api key nor a session, access is denied and msg stays null.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies editable settings; Id, GroupName, Trigger and DataIntegrity are not copied.
        /// </summary>
        public void CopyFrom(QueryModelUI src)
        {
            this.Name = src.Name;
            // QueryType is set before RunAfterQueryId so IsEnableSchedule ends up reflecting both
            // source values.
            this.QueryType = src.QueryType;            
            this.GroupId = src.GroupId;
            this.RunAfterQueryId = src.RunAfterQueryId;
            this.RunAfterQueryCase = src.RunAfterQueryCase;
            this.WriteLogIdx = src.WriteLogIdx;
            this.Uri = src.Uri;
            this.TemplateFilePath = src.TemplateFilePath;
            this.Authentication = src.Authentication;
            // A new collection with a new SelectUserGroup per item is built, so the copy does not
            // share the source's collection.
            this.SelectUserGroups = new ObservableCollection<SelectUserGroup>();
            foreach (var item in src.SelectUserGroups)
            {
                this.SelectUserGroups.Add(new SelectUserGroup(item));
            }

            // Copying the schedule last means its Enable value overrides the disable applied by
            // the RunAfterQueryId setter.
            this.Schedule.CopyFrom(src.Schedule);
            this.ExecuteScript.CopyFrom(src.ExecuteScript);
        }
    }
}
