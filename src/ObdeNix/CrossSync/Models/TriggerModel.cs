/*
 * Holds a query's configured triggers and runs them at set points of a sync. Each trigger is one
 * of four actions: call an HTTP API, run a C# script, start an executable or batch file, or send
 * mail. Each TriggerInfoModel carries a TriggerTime stage code, a TriggerType and one settings
 * object per kind. The Execute* stage methods pick enabled triggers whose TriggerTime matches
 * their stage and dispatch by type to ExecuteTriggerApi, ExecuteTriggerCSharpScript,
 * ExecuteTriggerFile or ExecuteTriggerSendMail. Those first call the settings object's
 * Prepoprocess overloads, which replace bracketed placeholders such as [orderValue], [src_Column]
 * and [dst_Field] and build ExpandoObject parameters for scripts. Models built with isUI true also
 * wire UI commands and a validity callback that refreshes IsEnableSaveButton, and CopyFrom passes
 * that flag down to the items it builds.
 */
using ObdeNix.CrossSync.Models;
using ObdeNix.CrossSync.Views.Query;
using ObdeNix.CrossSync.Windows;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Windows.Input;

namespace ObdeNix.CrossSync.Models
{
    /// <summary>
    /// Groups a query's triggers and runs them. The trigger list may be null until the first
    /// trigger is added, and every Execute* method and IsNeedGetTriggerData returns early on a null
    /// or empty list. The dialog handlers below add, copy, edit and remove entries, and
    /// SortTriggers runs after each add, copy or edit so the list follows the Order values.
    /// </summary>
    public class TriggerModel : BaseModel
    {
        /// <summary>
        /// Backing list. The property setter only announces replacement of the whole collection;
        /// adds and removes are reported by ObservableCollection itself.
        /// </summary>
        private ObservableCollection<TriggerInfoModel> _triggers;
        public ObservableCollection<TriggerInfoModel> Triggers
        {
            get { return _triggers; }
            set
            {
                _triggers = value;
                OnPropertyChanged("Triggers");
            }
        }
        /// <summary>
        /// Remembered so that CopyFrom builds its new TriggerInfoModel items with the same UI flag
        /// this model was created with.
        /// </summary>
        private bool _isUI;
        /// <summary>
        /// Only a UI-flagged model gets command objects. A model built for background runs or for
        /// change comparison leaves all four command properties null.
        /// </summary>
        public TriggerModel(bool isUI = false)
        {
            _isUI = isUI;
            if (isUI)
            {
                this.OnAddNewTriggerClick = new MyICommand(this.HandleAddNewTriggerClick);
            }
            if (isUI)
            {
                this.OnCopyTriggerClick = new MyICommand(this.HandleCopyTriggerClick);
            }
            if (isUI)
            {
                this.OnDeleteTrigger = new MyICommand<TriggerInfoModel>(this.HandleDeleteTriggerClick);
            }
            if (isUI)
            {
                this.OnSettingTrigger = new MyICommand<TriggerInfoModel>(this.HandleSettingTriggerClick);
            }
        }
        /// <summary>
        /// The commands are excluded from Newtonsoft JSON, so a saved configuration holds only
        /// trigger data. A deserialized or cloned model gets commands again only through the
        /// constructor's isUI argument.
        /// </summary>
        [JsonIgnore]
        public ICommand OnAddNewTriggerClick { get; set; }
        [JsonIgnore]
        public ICommand OnCopyTriggerClick { get; set; }
        [JsonIgnore]
        public ICommand OnDeleteTrigger { get; set; }
        [JsonIgnore]
        public ICommand OnSettingTrigger { get; set; }

        /// <summary>
        /// Deep copy of the list; a null list stays null in the copy. Each item is copied by
        /// TriggerInfoModel.Clone, which uses the item's own UI flag rather than the isUI argument.
        /// So isUI only decides whether this model's commands exist.
        /// </summary>
        public TriggerModel Clone(bool isUI)
        {
            TriggerModel triggerModel = new TriggerModel(isUI);
            if (this.Triggers != null)
            {
                triggerModel.Triggers = new ObservableCollection<TriggerInfoModel>();
                foreach (TriggerInfoModel current in this.Triggers)
                {
                    TriggerInfoModel triggerInfoModel = current.Clone();
                    // Clone creates the item with a fresh Guid, so the Id is restored here to keep
                    // the copy identifiable as the same trigger.
                    triggerInfoModel.Id = current.Id;
                    triggerModel.Triggers.Add(triggerInfoModel);
                }
            }
            return triggerModel;
        }

        /// <summary>
        /// Replaces this list with fresh items built from src, so later edits to either side do not
        /// reach the other. A null source list makes this list null too. Ids are copied explicitly
        /// because TriggerInfoModel.CopyFrom leaves them alone.
        /// </summary>
        public void CopyFrom(TriggerModel src)
        {
            if (src.Triggers != null)
            {
                this.Triggers = new ObservableCollection<TriggerInfoModel>();
                foreach (TriggerInfoModel current in src.Triggers)
                {
                    // The new item takes this model's UI flag, which decides whether its settings
                    // objects get a validity callback.
                    TriggerInfoModel triggerInfoModel = new TriggerInfoModel(_isUI);
                    triggerInfoModel.CopyFrom(current);
                    triggerInfoModel.Id = current.Id;
                    this.Triggers.Add(triggerInfoModel);
                }
            }
            else
            {
                this.Triggers = null;
            }
        }

        /// <summary>
        /// Reports whether src differs from this list: a null on only one side, a different count,
        /// or any pair at the same index that differs. The comparison is by position, so the same
        /// triggers in another order count as changed. Two null lists count as unchanged.
        /// </summary>
        public bool IsChanged(TriggerModel src)
        {
            if (this.Triggers != null && src.Triggers == null)
            {
                return true;
            }
            if (this.Triggers == null && src.Triggers != null)
            {
                return true;
            }
            // Reached with a non-null src only when this list is non-null too, because the two
            // checks above already returned for a one-sided null.
            if (src.Triggers != null && this.Triggers.Count != src.Triggers.Count)
            {
                return true;
            }
            if (src.Triggers != null)
            {
                // The counts are equal here, so indexing this.Triggers with src's indexes stays in
                // range.
                for (int i = 0; i < src.Triggers.Count; i++)
                {
                    if (src.Triggers[i].IsChanged(this.Triggers[i]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reorders the list in place by each trigger's Order value. The count is read once, and
        /// each move below pairs a removal with an insert, so the length stays the same throughout.
        /// </summary>
        private void SortTriggers()
        {
            int count = this.Triggers.Count;
            for (int i = 0; i < count; i++)
            {
                if (this.Triggers[i].Order > 0)
                {
                    for (int j = i + 1; j < count; j++)
                    {
                        TriggerInfoModel triggerInfoModel = this.Triggers[j];
                        this.Triggers.RemoveAt(j);
                        this.Triggers.Insert(i, triggerInfoModel);
                    }
                }
            }
            // Second pass: for each position holding a nonzero Order, any later item with a
            // smaller nonzero Order is swapped in. Nonzero-ordered items therefore end up
            // ascending across the positions they occupy, and items with Order 0 stay where they
            // are. Example: Orders 3,0,1,2 become 1,0,3,2 after the first position and 1,0,2,3
            // after the third.
            for (int i = 0; i < count; i++)
            {
                if (this.Triggers[i].Order != 0)
                {
                    for (int j = i + 1; j < count; j++)
                    {
                        if (this.Triggers[j].Order != 0 && this.Triggers[i].Order > this.Triggers[j].Order)
                        {
                            TriggerInfoModel triggerInfoModel = this.Triggers[i];
                            this.Triggers[i] = this.Triggers[j];
                            this.Triggers[j] = triggerInfoModel;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens an empty trigger editor in a window. The lines after ShowCustomDialog read the
        /// editor's result, so they rely on that call returning only once the window closes. A null
        /// TriggerInfo is treated as cancel and leaves the list untouched.
        /// </summary>
        private void HandleAddNewTriggerClick()
        {
            TriggerInfoUserControl triggerInfoUserControl = new TriggerInfoUserControl();
            DialogWindow2 dialogWindow = new DialogWindow2(triggerInfoUserControl, "Add New Trigger");
            triggerInfoUserControl.Dialog = dialogWindow;
            dialogWindow.ShowCustomDialog(800, 580);
            triggerInfoUserControl.RemoveOpenInVSCodeFile();
            if (triggerInfoUserControl.TriggerInfo != null)
            {
                // The list is created lazily because a model loaded without triggers may hold
                // null.
                if (this.Triggers == null)
                {
                    this.Triggers = new ObservableCollection<TriggerInfoModel>();
                }
                this.Triggers.Add(triggerInfoUserControl.TriggerInfo);
                // Clears the new item's cached Detail summary so it is rebuilt from the entered
                // settings.
                triggerInfoUserControl.TriggerInfo.UpdateDetail();
                // Re-sorts after adding so the new trigger's Order takes effect in the list.
                this.SortTriggers();
            }
        }

        /// <summary>
        /// Copies an existing trigger. CopyTriggerWindow offers this list for selection, and a null
        /// SelectedTrigger means nothing was picked. The selected trigger is opened in the editor,
        /// and the edited result, if any, is appended as a new trigger.
        /// </summary>
        private void HandleCopyTriggerClick()
        {
            CopyTriggerWindow copyTriggerWindow = new CopyTriggerWindow(this.Triggers);
            copyTriggerWindow.ShowDialog();
            if (copyTriggerWindow.SelectedTrigger == null)
            {
                return;
            }
            TriggerInfoUserControl triggerInfoUserControl = new TriggerInfoUserControl(copyTriggerWindow.SelectedTrigger, true);
            DialogWindow2 dialogWindow = new DialogWindow2(triggerInfoUserControl, "Copy Trigger");
            triggerInfoUserControl.Dialog = dialogWindow;
            dialogWindow.ShowCustomDialog(800, 580);
            if (triggerInfoUserControl.TriggerInfo != null)
            {
                if (this.Triggers == null)
                {
                    this.Triggers = new ObservableCollection<TriggerInfoModel>();
                }
                // Order is reset to 0 before adding, so the sorting pass that ranks nonzero Order
                // values leaves the copy out of that ranking until it is given an order.
                triggerInfoUserControl.TriggerInfo.Order = 0;
                this.Triggers.Add(triggerInfoUserControl.TriggerInfo);
                triggerInfoUserControl.TriggerInfo.UpdateDetail();
                this.SortTriggers();
            }
        }

        /// <summary>
        /// Edits an existing trigger through a separate editor copy. On a non-null result the
        /// fields are copied back into the same object, so the list entry and its Id stay the same.
        /// The script engine is then given the updated trigger, and the list is re-sorted in case
        /// Order changed.
        /// </summary>
        private void HandleSettingTriggerClick(TriggerInfoModel trigger)
        {
            TriggerInfoUserControl triggerInfoUserControl = new TriggerInfoUserControl(trigger, false);
            DialogWindow2 dialogWindow = new DialogWindow2(triggerInfoUserControl, "Setting Trigger");
            triggerInfoUserControl.Dialog = dialogWindow;
            dialogWindow.ShowCustomDialog(800, 580);
            triggerInfoUserControl.RemoveOpenInVSCodeFile();
            if (triggerInfoUserControl.TriggerInfo != null)
            {
                // CopyFrom rebuilds the nested settings objects rather than sharing the editor's,
                // so the list entry does not follow later changes to the editor's object.
                trigger.CopyFrom(triggerInfoUserControl.TriggerInfo);
                trigger.UpdateDetail();
                CSharpScriptEngine.UpdateTrigger(trigger);
                this.SortTriggers();
            }
        }

        /// <summary>
        /// Removes a trigger picked from the list. The script engine's UpdateTrigger is called with
        /// it first, while the trigger is still in the list. The list is not null-checked because
        /// the trigger passed in comes from it.
        /// </summary>
        private void HandleDeleteTriggerClick(TriggerInfoModel trigger)
        {
            CSharpScriptEngine.UpdateTrigger(trigger);
            this.Triggers.Remove(trigger);
        }

        /// <summary>
        /// One configured trigger: a stage code (TriggerTime), an action kind (TriggerType) and one
        /// settings object per kind. Only the settings object matching TriggerType is used when the
        /// trigger runs. The others are kept, so switching the type and back restores the earlier
        /// settings.
        /// </summary>
        public class TriggerInfoModel : BaseModel
        {
            /// <summary>
            /// Commands are created only for UI use. The call at the end makes sure the settings
            /// object for the type held at construction exists, and raises the save-button
            /// notification once.
            /// </summary>
            public TriggerInfoModel(bool isUI)
            {
                _isUI = isUI;
                if (_isUI)
                {
                    this.OnChooseFile = new MyICommand(this.HandleChooseFile);
                }
                if (_isUI)
                {
                    this.OnShowExpandEmailBodyClick = new MyICommand(this.HandlerShowExpandEmailBodyClick);
                }
                if (_isUI)
                {
                    this.OnAddAttachmentClick = new MyICommand(this.HandlerAddAttachmentClick);
                }
                if (_isUI)
                {
                    this.OnCustomAttachmentScript = new MyICommand(this.HandlerCustomAttachmentScriptClick);
                }
                if (_isUI)
                {
                    this.OnShowExpandToMailsClick = new MyICommand(this.HandlerShowExpandToMailsClick);
                }
                if (_isUI)
                {
                    this.OnShowExpandAPIBodyClick = new MyICommand(this.HandlerShowExpandAPIBodyClick);
                }
                if (_isUI)
                {
                    this.OnShowListEmailSetting = new MyICommand(this.HandlerShowListEmailSetting);
                }
                if (_isUI)
                {
                    this.OnShowExpandEmailStatusClick = new MyICommand(this.HandlerShowExpandEmailStatusClick);
                }
                if (_isUI)
                {
                    this.OnShowExpandAPIStatusClick = new MyICommand(this.HandlerShowExpandAPIStatusClick);
                }
                UpdateWhenTriggerTypeChanged();
            }

            private bool _isUI;

            /// <summary>
            /// A new Guid per instance. This class's Clone and CopyFrom do not copy it, so
            /// TriggerModel.Clone and CopyFrom assign it themselves. The Id prefixes the keys
            /// handed to CSharpScriptEngine and is passed to ApiHelper and to the mail settings.
            /// </summary>
            public Guid Id { get; set; } = Guid.NewGuid();

            /// <summary>
            /// Disabled triggers are skipped by every Execute* stage method and ignored by
            /// IsNeedGetTriggerData.
            /// </summary>
            private bool _isEnable = true;
            public bool IsEnable
            {
                get { return _isEnable; }
                set 
                { 
                    _isEnable = value;
                    OnPropertyChanged("IsEnable");
                }
            }

            private string _name = string.Empty;
            public string Name
            {
                get { return _name; }
                set 
                { 
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }

            /// <summary>
            /// Read in the catch blocks of the API, C# script and mail executors. True rethrows,
            /// which stops the remaining triggers of that stage; false only logs the error.
            /// ExecuteTriggerFile has no catch, so its exceptions reach the stage method either
            /// way.
            /// </summary>
            private bool _stopIfError;
            public bool StopIfError
            {
                get { return _stopIfError; }
                set 
                { 
                    _stopIfError = value;
                    OnPropertyChanged("StopIfError");
                }
            }

            /// <summary>
            /// TypeName and TriggerTypeSelectedIndex are computed from this value, so both are
            /// re-announced here. The settings object for the new type is then created if it is
            /// missing.
            /// </summary>
            private TriggerTypeEnum _triggerType;
            public TriggerTypeEnum TriggerType
            {
                get { return _triggerType; }
                set
                {
                    _triggerType = value;
                    OnPropertyChanged("TriggerType");
                    OnPropertyChanged("TypeName");
                    OnPropertyChanged("TriggerTypeSelectedIndex");
                    UpdateWhenTriggerTypeChanged();
                }
            }
            /// <summary>
            /// Computed from TriggerType. The empty setter discards any written value, including
            /// one read back from saved JSON.
            /// </summary>
            public string TypeName { get { return this.TriggerType.ToString(); } set { } }

            /// <summary>
            /// Sort key for SortTriggers. 0 means unordered, and such items are never swapped by
            /// the sorting pass.
            /// </summary>
            private int _order;
            public int Order
            {
                get { return _order; }
                set 
                { 
                    _order = value;
                    OnPropertyChanged("Order");
                }
            }


            /// <summary>
            /// Maps the type to and from an integer index for a selector control. Index i is cast
            /// directly to enum value i, so the control's items must follow the enum's numeric
            /// order. Kept out of JSON because TriggerType already stores the same value.
            /// </summary>
            [JsonIgnore]
            public int TriggerTypeSelectedIndex
            {
                get { return (int)this.TriggerType; }
                set
                {
                    this.TriggerType = (TriggerTypeEnum)value;
                }
            }

            /// <summary>
            /// Stage code deciding which Execute* method runs the trigger: 1 ExecuteBefore, 2
            /// ExecuteAfter, 3 ExecuteBeforeSyncing, 4 ExecuteAfterSyncing, 5 ExecuteEachItem, 6
            /// ExecuteWhenDataError, 7 ExecuteWhenError, 8 ExecuteSyncFolder. New triggers start at
            /// 2.
            /// </summary>
            private byte _triggerTime = 2;
            public byte TriggerTime
            {
                get { return _triggerTime; }
                set
                {
                    _triggerTime = value;
                    OnPropertyChanged("TriggerTime");
                    // TriggerTimeName is derived from this value, so it is re-announced with it.
                    OnPropertyChanged("TriggerTimeName");
                }
            }

            /// <summary>
            /// Display text for TriggerTime; the labels match the stages listed for the field
            /// above.
            /// </summary>
            public string TriggerTimeName
            {
                get
                {
                    switch (this.TriggerTime)
                    {
                        case 2:
                            return "Run when query finished";
                        case 3:
                            return "Run before syncing";
                        case 4:
                            return "Run after syncing";
                        case 5:
                            return "Run each item sync";
                        case 6:
                            return "Get sync data error";
                        case 7:
                            return "When there is an error";
                        case 8:
                            return "Sync Folder";
                        // Any value outside 2 to 8, including 0 and 1, shows this label. Only 1 is
                        // picked up by ExecuteBefore; other values match no stage method.
                        default:
                            return "Run when query start";
                    }
                }
                set { }
            }

            /// <summary>
            /// Settings for File triggers. This and the API, script and mail settings below may be
            /// null until TriggerType first selects that kind. Clone and CopyFrom copy a null
            /// across as null.
            /// </summary>
            private TriggerFileModel _triggerFile;
            public TriggerFileModel TriggerFile
            {
                get { return _triggerFile; }
                set
                {
                    _triggerFile = value;
                    OnPropertyChanged("TriggerFile");
                }
            }

            private TriggerAPIModel _triggerApi;
            public TriggerAPIModel TriggerApi
            {
                get { return _triggerApi; }
                set 
                {
                    _triggerApi = value;
                    OnPropertyChanged("TriggerApi");
                }
            }

            private TriggerCSharpScriptModel _triggerCSharpScript;
            public TriggerCSharpScriptModel TriggerCSharpScript
            {
                get { return _triggerCSharpScript; }
                set
                {
                    _triggerCSharpScript = value;
                    OnPropertyChanged("TriggerCSharpScript");
                }
            }

            private TriggerSendMailModel _triggerSendMail;
            public TriggerSendMailModel TriggerSendMail
            {
                get { return _triggerSendMail; }
                set
                {
                    _triggerSendMail = value;
                    OnPropertyChanged("TriggerSendMail");
                }
            }

            /// <summary>
            /// Short summary text, cached in _detail after the first read. The cache is not cleared
            /// when the settings change; UpdateDetail clears it, which is why the edit handlers
            /// call it. For a type outside the four cases _detail stays null, so the getter returns
            /// null and retries on every read.
            /// </summary>
            private string _detail;
            [JsonIgnore]
            public string Detail
            {
                get
                {
                    if (_detail == null)
                    {
                        switch (this.TriggerType)
                        {
                            case TriggerTypeEnum.API:
                                // Only the first line of the URL is used, cut to 49 characters by
                                // GetShortDetail. The same applies to the file path and the mail
                                // subject below.
                                _detail = "Send to API: " + GetShortDetail(this.TriggerApi.APIUrl);
                                break;
                            case TriggerTypeEnum.CSharpScript:
                                _detail = "Execute csharp script";
                                break;
                            case TriggerTypeEnum.File:
                                _detail = "Execute file: " + GetShortDetail(this.TriggerFile.FilePath);
                                break;
                            case TriggerTypeEnum.SendMail:
                                _detail = "Send mail: " + GetShortDetail(this.TriggerSendMail.Subject);
                                break;
                        }
                    }
                    return _detail;
                }
                // Writes are discarded; the value is always computed by the getter.
                set
                {

                }
            }

            /// <summary>
            /// Uncached, untrimmed version of Detail, rebuilt on every read. An unknown type yields
            /// an empty string rather than null.
            /// </summary>
            [JsonIgnore]
            public string FullDetail
            {
                get
                {
                    switch (this.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            return "Send to API: " + this.TriggerApi.APIUrl;
                        case TriggerTypeEnum.CSharpScript:
                            return "Execute csharp script";
                        case TriggerTypeEnum.File:
                            return "Execute file: " + this.TriggerFile.FilePath;
                        case TriggerTypeEnum.SendMail:
                            return "Send mail: " + this.TriggerSendMail.Subject;
                    }
                    return string.Empty;
                }
                set { }
            }

            /// <summary>
            /// Label used in the log lines written by the Execute* methods. It is the user's Name
            /// unless that is null, empty or whitespace, and FullDetail otherwise.
            /// </summary>
            [JsonIgnore]
            public string TriggerName
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(this.Name))
                    {
                        return this.FullDetail;
                    }
                    return this.Name;
                }
                set { }
            }


            /// <summary>
            /// True only when the settings object for the current type passes its IsValid check;
            /// unknown types give false. The UI learns of changes through HandleWhenValidChanged,
            /// which the settings objects call when one of their watched fields is set.
            /// </summary>
            [JsonIgnore]
            public bool IsEnableSaveButton
            {
                get
                {
                    switch (this.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            return this.TriggerApi.IsValid();
                        case TriggerTypeEnum.CSharpScript:
                            return this.TriggerCSharpScript.IsValid();
                        case TriggerTypeEnum.File:
                            return this.TriggerFile.IsValid();
                        case TriggerTypeEnum.SendMail:
                            return this.TriggerSendMail.IsValid();
                    }
                    return false;
                }
                set { }
            }

            /// <summary>
            /// Public callback the owning view can set. The expand-dialog handlers call it with the
            /// new text and a code saying which text changed: 0 mail body, 1 recipient list, 2 mail
            /// send status, 5 API send status. The API body handler does not call it.
            /// </summary>
            [JsonIgnore]
            public Action<string, int> OnEmailBodyChanged;


            [JsonIgnore]
            public ICommand OnChooseFile { get; set; }

            [JsonIgnore]
            public ICommand OnShowExpandEmailBodyClick { get; set; }

            [JsonIgnore]
            public ICommand OnShowExpandEmailStatusClick { get; set; }

            [JsonIgnore]
            public ICommand OnShowExpandAPIStatusClick { get; set; }

            [JsonIgnore]
            public ICommand OnShowExpandToMailsClick { get; set; }

            [JsonIgnore]
            public ICommand OnShowExpandAPIBodyClick { get; set; }

            [JsonIgnore]
            public ICommand OnAddAttachmentClick { get; set; }

            [JsonIgnore]
            public ICommand OnCustomAttachmentScript { get; set; }

            [JsonIgnore]
            public ICommand OnShowListEmailSetting { get; set; }

            /// <summary>
            /// Picks the program for a File trigger. The filter offers only .exe and .bat files,
            /// the two kinds ExecuteTriggerFile launches. Cancelling leaves FilePath unchanged, and
            /// setting it fires the validity callback.
            /// </summary>
            private void HandleChooseFile()
            {
                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                openFileDialog.Filter = "Execute file|*.exe;*.bat";
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.TriggerFile.FilePath = openFileDialog.FileName;
                }
            }

            /// <summary>
            /// Edits the mail body in a larger window. The window's Content is written back after
            /// it closes, with no check of how it was closed, and then the listener is told with
            /// code 0.
            /// </summary>
            private void HandlerShowExpandEmailBodyClick()
            {
                ExpandEmailBodyWindow expandEmailBodyWindow = new ExpandEmailBodyWindow("Email Body", this.TriggerSendMail.Body, true);
                expandEmailBodyWindow.ShowDialog();
                this.TriggerSendMail.Body = expandEmailBodyWindow.Content;
                if (OnEmailBodyChanged != null)
                {
                    OnEmailBodyChanged(this.TriggerSendMail.Body, 0);
                }
            }

            /// <summary>
            /// Same pattern for the mail send-status text, reported with code 2. The window is
            /// opened with false as its third argument, while the body and recipient windows pass
            /// true.
            /// </summary>
            private void HandlerShowExpandEmailStatusClick()
            {
                ExpandEmailBodyWindow expandEmailBodyWindow = new ExpandEmailBodyWindow("Send Status", this.TriggerSendMail.SendStatus, false);
                expandEmailBodyWindow.ShowDialog();
                this.TriggerSendMail.SendStatus = expandEmailBodyWindow.Content;
                if (OnEmailBodyChanged != null)
                {
                    OnEmailBodyChanged(this.TriggerSendMail.SendStatus, 2);
                }
            }

            /// <summary>
            /// Same pattern for the API send-status text, reported with code 5.
            /// </summary>
            private void HandlerShowExpandAPIStatusClick()
            {
                ExpandEmailBodyWindow expandEmailBodyWindow = new ExpandEmailBodyWindow("Send Status", this.TriggerApi.SendStatus, false);
                expandEmailBodyWindow.ShowDialog();
                this.TriggerApi.SendStatus = expandEmailBodyWindow.Content;
                if (OnEmailBodyChanged != null)
                {
                    OnEmailBodyChanged(this.TriggerApi.SendStatus, 5);
                }
            }

            /// <summary>
            /// Same pattern for the recipient list, reported with code 1.
            /// </summary>
            private void HandlerShowExpandToMailsClick()
            {
                ExpandEmailBodyWindow expandEmailBodyWindow = new ExpandEmailBodyWindow("To Mail List", this.TriggerSendMail.ToMails, true);
                expandEmailBodyWindow.ShowDialog();
                this.TriggerSendMail.ToMails = expandEmailBodyWindow.Content;
                if (OnEmailBodyChanged != null)
                {
                    OnEmailBodyChanged(this.TriggerSendMail.ToMails, 1);
                }
            }

            /// <summary>
            /// Same pattern for the API body, without notifying OnEmailBodyChanged.
            /// </summary>
            private void HandlerShowExpandAPIBodyClick()
            {
                ExpandEmailBodyWindow expandEmailBodyWindow = new ExpandEmailBodyWindow("API Body", this.TriggerApi.Body, true);
                expandEmailBodyWindow.ShowDialog();
                this.TriggerApi.Body = expandEmailBodyWindow.Content;
            }

            /// <summary>
            /// Lets the user reuse mail server settings from another SendMail trigger in any open
            /// query tab. The first loop builds distinct labels of the form server:port - username.
            /// The second finds the first trigger, in tab and list order, whose label equals the
            /// chosen one and copies its sender, server, port, security, username and password.
            /// Example: server "srv", port 587 and user "ops" give "srv:587 - ops"; a null port
            /// gives "srv: - ops".
            /// </summary>
            private void HandlerShowListEmailSetting()
            {
                List<string> list = new List<string>();
                foreach (QueryViewModel current in Global.LayoutViewModel.QueryTabs)
                {
                    if (current.Query.Trigger != null)
                    {
                        foreach (TriggerInfoModel current2 in current.Query.Trigger.Triggers)
                        {
                            if (current2.TriggerType == TriggerTypeEnum.SendMail && current2.TriggerSendMail != null)
                            {
                                // The label is built identically in both loops, which lets the
                                // selected text be matched back to a trigger.
                                string item = string.Format("{0}:{1} - {2}", current2.TriggerSendMail.SMTPServer, current2.TriggerSendMail.MailPort, current2.TriggerSendMail.Username);
                                // Triggers that share server, port and username produce one entry
                                // even if their passwords or senders differ. The copy step then
                                // takes the first of them.
                                if (!list.Contains(item))
                                {
                                    list.Add(item);
                                }
                            }
                        }
                    }
                }
                ChooseListWindow chooseListWindow = new ChooseListWindow(list, "Mail Servers");
                chooseListWindow.ShowDialog();
                // A null SelectedItem means the list window closed without a choice, and nothing
                // is copied.
                if (chooseListWindow.SelectedItem != null)
                {
                    foreach (QueryViewModel current3 in Global.LayoutViewModel.QueryTabs)
                    {
                        if (current3.Query.Trigger != null)
                        {
                            foreach (TriggerInfoModel current4 in current3.Query.Trigger.Triggers)
                            {
                                if (current4.TriggerType == TriggerTypeEnum.SendMail && current4.TriggerSendMail != null)
                                {
                                    string text = string.Format("{0}:{1} - {2}", current4.TriggerSendMail.SMTPServer, current4.TriggerSendMail.MailPort, current4.TriggerSendMail.Username);
                                    if (chooseListWindow.SelectedItem == text)
                                    {
                                        this.TriggerSendMail.FromMail = current4.TriggerSendMail.FromMail;
                                        this.TriggerSendMail.SMTPServer = current4.TriggerSendMail.SMTPServer;
                                        this.TriggerSendMail.MailPort = current4.TriggerSendMail.MailPort;
                                        this.TriggerSendMail.Security = current4.TriggerSendMail.Security;
                                        this.TriggerSendMail.Username = current4.TriggerSendMail.Username;
                                        this.TriggerSendMail.Password = current4.TriggerSendMail.Password;
                                        // Stops at the first match, so later triggers with the
                                        // same label do not overwrite it.
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Adds one file or folder to the attachment list. The dialog returns a path and a
            /// flag, and a null path means cancel. The flag goes into the same AttachmentFile
            /// constructor slot that ToSetting fills with true for single files. Adding to the
            /// collection does not run the validity callback, which fires only when the whole
            /// collection is replaced.
            /// </summary>
            private void HandlerAddAttachmentClick()
            {
                CustomFileAndFolderBrowserDialog customFileAndFolderBrowserDialog = new CustomFileAndFolderBrowserDialog(null);
                Tuple<string, bool> tuple = customFileAndFolderBrowserDialog.ShowCustomDialog();
                if (tuple.Item1 == null)
                {
                    return;
                }
                this.TriggerSendMail.AttachmentFiles.Add(new AttachmentFile(tuple.Item1, tuple.Item2));
            }

            /// <summary>
            /// Edits the attachment script text. At send time ExecuteTriggerSendMail runs it
            /// through the script engine, and ToSetting splits its result on commas into file
            /// paths.
            /// </summary>
            private void HandlerCustomAttachmentScriptClick()
            {
                ExpandEmailBodyWindow expandEmailBodyWindow = new ExpandEmailBodyWindow("Attactment Files", this.TriggerSendMail.AttactmentFileScript, true);
                expandEmailBodyWindow.ShowDialog();
                this.TriggerSendMail.AttactmentFileScript = expandEmailBodyWindow.Content;
            }

            /// <summary>
            /// Copies all settings into a new instance with the same UI flag. The Id is not copied,
            /// so the copy keeps its own new Guid. Setting TriggerType on the copy creates an empty
            /// settings object for that type, which the assignments below then replace with a copy
            /// of this object's one, or null if this one is null.
            /// </summary>
            public TriggerInfoModel Clone()
            {
                TriggerInfoModel triggerInfoModel = new TriggerInfoModel(_isUI);
                triggerInfoModel.IsEnable = this.IsEnable;
                triggerInfoModel.Name = this.Name;
                triggerInfoModel.TriggerTime = this.TriggerTime;
                triggerInfoModel.TriggerType = this.TriggerType;
                triggerInfoModel.StopIfError = this.StopIfError;
                triggerInfoModel.Order = this.Order;
                // UI copies get settings objects with a validity callback. Non-UI copies get none,
                // so their setters only store values.
                if (_isUI)
                {
                    triggerInfoModel.TriggerFile = (this.TriggerFile != null ? this.TriggerFile.Clone(new Action(this.HandleWhenValidChanged)) : null);
                }
                else
                {
                    triggerInfoModel.TriggerFile = (this.TriggerFile != null ? this.TriggerFile.Clone(null) : null);
                }
                if (_isUI)
                {
                    triggerInfoModel.TriggerApi = (this.TriggerApi != null ? this.TriggerApi.Clone(new Action(this.HandleWhenValidChanged)) : null);
                }
                else
                {
                    triggerInfoModel.TriggerApi = (this.TriggerApi != null ? this.TriggerApi.Clone(null) : null);
                }
                if (_isUI)
                {
                    triggerInfoModel.TriggerCSharpScript = (this.TriggerCSharpScript != null ? this.TriggerCSharpScript.Clone(new Action(this.HandleWhenValidChanged)) : null);
                }
                else
                {
                    triggerInfoModel.TriggerCSharpScript = (this.TriggerCSharpScript != null ? this.TriggerCSharpScript.Clone(null) : null);
                }
                if (_isUI)
                {
                    triggerInfoModel.TriggerSendMail = (this.TriggerSendMail != null ? this.TriggerSendMail.Clone(new Action(this.HandleWhenValidChanged)) : null);
                }
                else
                {
                    triggerInfoModel.TriggerSendMail = (this.TriggerSendMail != null ? this.TriggerSendMail.Clone((Action)null) : null);
                }
                return triggerInfoModel;
            }

            /// <summary>
            /// Overwrites this trigger's fields with src's, except the Id. Nested settings are
            /// cloned, never shared, and in UI mode each clone is wired to this instance's validity
            /// handler.
            /// </summary>
            public void CopyFrom(TriggerInfoModel src)
            {
                this.IsEnable = src.IsEnable;
                this.Name = src.Name;
                this.TriggerTime = src.TriggerTime;
                this.TriggerType = src.TriggerType;
                this.StopIfError = src.StopIfError;
                this.Order = src.Order;
                if (_isUI)
                {
                    this.TriggerFile = (src.TriggerFile != null ? src.TriggerFile.Clone(new Action(this.HandleWhenValidChanged)) : null);
                }
                else
                {
                    this.TriggerFile = (src.TriggerFile != null ? src.TriggerFile.Clone(null) : null);
                }
                if (_isUI)
                {
                    this.TriggerApi = (src.TriggerApi != null ? src.TriggerApi.Clone(new Action(this.HandleWhenValidChanged)) : null);
                }
                else
                {
                    this.TriggerApi = (src.TriggerApi != null ? src.TriggerApi.Clone(null) : null);
                }
                if (_isUI)
                {
                    this.TriggerCSharpScript = (src.TriggerCSharpScript != null ? src.TriggerCSharpScript.Clone(new Action(this.HandleWhenValidChanged)) : null);
                }
                else
                {
                    this.TriggerCSharpScript = (src.TriggerCSharpScript != null ? src.TriggerCSharpScript.Clone(null) : null);
                }
                if (_isUI)
                {
                    this.TriggerSendMail = (src.TriggerSendMail != null ? src.TriggerSendMail.Clone(new Action(this.HandleWhenValidChanged)) : null);
                }
                else
                {
                    this.TriggerSendMail = (src.TriggerSendMail != null ? src.TriggerSendMail.Clone((Action)null) : null);
                }
            }

            /// <summary>
            /// Returns true at the first difference. The six scalar fields are checked first, then
            /// each of the four settings objects: null on only one side counts as a change, and two
            /// non-null objects are compared field by field. Settings for kinds other than
            /// TriggerType are compared too, so editing unused settings still counts as a change.
            /// </summary>
            public bool IsChanged(TriggerInfoModel src)
            {
                if (this.IsEnable != src.IsEnable || this.Name != src.Name || this.TriggerTime != src.TriggerTime || this.TriggerType != src.TriggerType || this.StopIfError != src.StopIfError || this.Order != src.Order)
                {
                    return true;
                }
                if (this.TriggerApi != null && src.TriggerApi == null)
                {
                    return true;
                }
                if (this.TriggerApi == null && src.TriggerApi != null)
                {
                    return true;
                }
                if (this.TriggerApi != null && this.TriggerApi.IsChanged(src.TriggerApi))
                {
                    return true;
                }
                if (this.TriggerCSharpScript != null && src.TriggerCSharpScript == null)
                {
                    return true;
                }
                if (this.TriggerCSharpScript == null && src.TriggerCSharpScript != null)
                {
                    return true;
                }
                if (this.TriggerCSharpScript != null && this.TriggerCSharpScript.IsChanged(src.TriggerCSharpScript))
                {
                    return true;
                }
                if (this.TriggerFile != null && src.TriggerFile == null)
                {
                    return true;
                }
                if (this.TriggerFile == null && src.TriggerFile != null)
                {
                    return true;
                }
                if (this.TriggerFile != null && this.TriggerFile.IsChanged(src.TriggerFile))
                {
                    return true;
                }
                if (this.TriggerSendMail != null && src.TriggerSendMail == null)
                {
                    return true;
                }
                if (this.TriggerSendMail == null && src.TriggerSendMail != null)
                {
                    return true;
                }
                // Two null mail settings give false here, since the earlier checks already handled
                // a one-sided null.
                return this.TriggerSendMail != null && this.TriggerSendMail.IsChanged(src.TriggerSendMail);
            }

            /// <summary>
            /// Ensures the settings object for the current type exists, creating it only when null
            /// so earlier settings survive type switches. It reads the backing field, so it sees
            /// the new value when called from the TriggerType setter. The final notification
            /// re-evaluates IsEnableSaveButton for the new type.
            /// </summary>
            private void UpdateWhenTriggerTypeChanged()
            {
                switch (_triggerType)
                {
                    case TriggerTypeEnum.API:
                        if (this.TriggerApi == null)
                        {
                            if (_isUI)
                            {
                                this.TriggerApi = new TriggerAPIModel(new Action(this.HandleWhenValidChanged));
                            }
                            else
                            {
                                this.TriggerApi = new TriggerAPIModel(null);
                            }
                        }
                        break;
                    case TriggerTypeEnum.CSharpScript:
                        if (this.TriggerCSharpScript == null)
                        {
                            if (_isUI)
                            {
                                this.TriggerCSharpScript = new TriggerCSharpScriptModel(new Action(this.HandleWhenValidChanged));
                            }
                            else
                            {
                                this.TriggerCSharpScript = new TriggerCSharpScriptModel(null);
                            }
                        }
                        break;
                    case TriggerTypeEnum.File:
                        if (this.TriggerFile == null)
                        {
                            if (_isUI)
                            {
                                this.TriggerFile = new TriggerFileModel(new Action(this.HandleWhenValidChanged));
                            }
                            else
                            {
                                this.TriggerFile = new TriggerFileModel(null);
                            }
                        }
                        break;
                    case TriggerTypeEnum.SendMail:
                        if (this.TriggerSendMail == null)
                        {
                            if (_isUI)
                            {
                                this.TriggerSendMail = new TriggerSendMailModel(new Action(this.HandleWhenValidChanged));
                            }
                            else
                            {
                                this.TriggerSendMail = new TriggerSendMailModel(null);
                            }
                        }
                        break;
                }
                // Raised even when nothing was created, because IsEnableSaveButton depends on the
                // type itself, not only on the settings.
                HandleWhenValidChanged();
            }

            /// <summary>
            /// Single place where validity changes become a property notification; the settings
            /// objects call it through the Action they were given.
            /// </summary>
            private void HandleWhenValidChanged()
            {
                this.OnPropertyChanged("IsEnableSaveButton");
            }

            /// <summary>
            /// Summary helper. It keeps only the first line, with any trailing carriage return
            /// removed, and leaves text under 50 characters as is. Longer text becomes its first 46
            /// characters plus "...", 49 characters in all: a 49-character subject is shown whole,
            /// a 50-character one is cut. Null or empty input gives an empty string.
            /// </summary>
            private string GetShortDetail(string content)
            {
                if (string.IsNullOrEmpty(content))
                {
                    return string.Empty;
                }
                // Splitting on '\n' and trimming '\r' handles both LF and CRLF line endings.
                content = content.Split('\n')[0].Trim('\r');
                if (content.Length < 50)
                {
                    return content;
                }
                return content.Substring(0, 46) + "...";
            }
            
            /// <summary>
            /// Drops the cached summary and tells bindings to read Detail again. Call it after
            /// changing any setting the summary shows.
            /// </summary>
            public void UpdateDetail()
            {
                _detail = null;
                this.OnPropertyChanged("Detail");
            }
        }
        /// <summary>
        /// Settings for a File trigger: the program path, an argument template, window, elevation
        /// and wait options, and optional credentials for starting the process as another user.
        /// </summary>
        public class TriggerFileModel : BaseModel
        {
            private bool _runAsAdministrator;
            private string _userName;
            private string _passWord;
            private string _domain;



            /// <summary>
            /// The only property here that runs the validity callback, because IsValid depends on
            /// it alone. IsValid performs the non-blank check directly.
            /// </summary>
            [Required]
            public string FilePath
            {
                get
                {
                    return this._filePath;
                }
                set
                {
                    this._filePath = value;
                    this.OnPropertyChanged("FilePath");
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                }
            }

            private string _filePath = string.Empty;
            public string Args
            {
                get { return _args; }
                set 
                {
                    _args = value;
                    OnPropertyChanged("Args");
                }
            }

            private string _args = string.Empty;
            public bool RunWithoutWindows
            {
                get { return _runWithoutWindows; }
                set 
                { 
                    _runWithoutWindows = value;
                    OnPropertyChanged("RunWithoutWindows");
                }
            }

            /// <summary>
            /// Defaults to hidden: when this is true, ExecuteTriggerFile sets CreateNoWindow and a
            /// hidden window style.
            /// </summary>
            private bool _runWithoutWindows = true;
            public bool RunAsAdministrator
            {
                get { return _runAsAdministrator; }
                set 
                {
                    _runAsAdministrator = value;
                    OnPropertyChanged("RunAsAdministrator");
                }
            }
            public bool Asynchronous
            {
                get { return _asynchronous; }
                set 
                { 
                    _asynchronous = value;
                    OnPropertyChanged("Asynchronous");
                }
            }
            /// <summary>
            /// Defaults to true, so ExecuteTriggerFile starts the process and returns without
            /// waiting. False makes the stage wait for the process to exit.
            /// </summary>
            private bool _asynchronous = true;
            public string UserName
            {
                get { return _userName; }
                set
                {
                    _userName = value;
                    OnPropertyChanged("UserName");
                }
            }
            public string PassWord
            {
                get { return _passWord; }
                set
                {
                    _passWord = value;
                    OnPropertyChanged("PassWord");
                }
            }
            public string Domain
            {
                get { return _domain; }
                set
                {
                    _domain = value;
                    OnPropertyChanged("Domain");
                }
            }
            private Action _onValidChanged;

            /// <summary>
            /// A null callback, used for non-UI copies, turns the FilePath notification into a
            /// plain store.
            /// </summary>
            public TriggerFileModel(Action onValidChanged)
            {
                _onValidChanged = onValidChanged;
            }

            /// <summary>
            /// The object initializer runs after the constructor, so copying FilePath already fires
            /// the new callback once.
            /// </summary>
            public TriggerFileModel Clone(Action onValidChanged)
            {
                return new TriggerFileModel(onValidChanged)
                {
                    FilePath = this.FilePath,
                    Args = this.Args,
                    RunWithoutWindows = this.RunWithoutWindows,
                    RunAsAdministrator = this.RunAsAdministrator,
                    Asynchronous = this.Asynchronous,
                    UserName = this.UserName,
                    PassWord = this.PassWord,
                    Domain = this.Domain
                };
            }

            /// <summary>
            /// Compares every field, credentials included; src must not be null.
            /// </summary>
            public bool IsChanged(TriggerFileModel src)
            {
                return src.FilePath != this.FilePath || src.Args != this.Args || src.RunWithoutWindows != this.RunWithoutWindows || src.RunAsAdministrator != this.RunAsAdministrator || src.Asynchronous != this.Asynchronous || src.UserName != this.UserName || src.PassWord != this.PassWord || src.Domain != this.Domain;
            }

            /// <summary>
            /// Only a non-blank path is required. Whether the file exists is not checked until
            /// ExecuteTriggerFile starts it.
            /// </summary>
            public bool IsValid()
            {
                return !string.IsNullOrWhiteSpace(this.FilePath);
            }
            /// <summary>
            /// Builds the command-line arguments for one run by replacing placeholders in Args. The
            /// order is [orderValue], then [apiToken], [requestUrl] and [exportFilePath] from data,
            /// then [key] for each response entry, then [src_Column] and [dst_Field] from the row.
            /// Null values become empty strings, and values are inserted as their text without
            /// quoting. Example: "--id [src_Id] --run [orderValue]" with column Id holding 42 and
            /// orderValue 7 gives "--id 42 --run 7".
            /// </summary>
            public string Prepoprocess(ExecTriggerData data, object orderValue, QueryServiceInfomation.RowInfo rowInfo)
            {
                // Blank Args give null, and ExecuteTriggerFile then adds no arguments.
                if (string.IsNullOrWhiteSpace(this.Args))
                {
                    return null;
                }
                // Replacements work on this copy, so the Args template stays intact for the next
                // run.
                string text = string.Copy(this.Args);
                if (orderValue != null)
                {
                    text = text.Replace("[orderValue]", orderValue.ToString());
                }
                if (data != null)
                {
                    if (data.Token != null)
                    {
                        text = text.Replace("[apiToken]", data.Token);
                    }
                    if (data.Url != null)
                    {
                        text = text.Replace("[requestUrl]", data.Url);
                    }
                    if (data.ExportFilePath != null)
                    {
                        text = text.Replace("[exportFilePath]", data.ExportFilePath);
                    }
                    if (data.ResponseDatas != null)
                    {
                        // Each response entry is matched as a bracketed key, so a key "total"
                        // replaces every "[total]".
                        foreach (KeyValuePair<string, object> current in data.ResponseDatas)
                        {
                            string oldValue = "[" + current.Key + "]";
                            text = text.Replace(oldValue, (current.Value == null) ? "" : current.Value.ToString());
                        }
                    }
                }
                // The column scan runs only while both bracket characters remain, which skips the
                // row work once no placeholder can be left.
                if (rowInfo != null && text.Contains("[") && text.Contains("]"))
                {
                    ColumnDataObj[] columnDatas = rowInfo.ColumnDatas;
                    for (int i = 0; i < columnDatas.Length; i++)
                    {
                        ColumnDataObj columnDataObj = columnDatas[i];
                        // The source placeholder uses the SQL column name; the destination one
                        // below uses the selected field's display text.
                        string oldValue2 = "[src_" + columnDataObj.D.SQLColumnName + "]";
                        if (text.Contains(oldValue2))
                        {
                            text = text.Replace(oldValue2, (columnDataObj.SQLDataValue == null) ? "" : columnDataObj.SQLDataValue.ToString());
                        }
                        oldValue2 = "[dst_" + columnDataObj.D.SelectedFieldItemText + "]";
                        if (text.Contains(oldValue2))
                        {
                            text = text.Replace(oldValue2, (columnDataObj.MongoDataValue == null) ? "" : columnDataObj.MongoDataValue.ToString());
                        }
                    }
                }
                return text;
            }
        }
        /// <summary>
        /// Settings for an API trigger: target URL, method and content codes, a body template that
        /// may also be script text, and a token endpoint with credential field names and values. It
        /// also holds a send-status script and custom request headers. The Prepoprocess overloads
        /// turn these into per-run strings and script parameters for ExecuteTriggerApi.
        /// </summary>
        public class TriggerAPIModel : BaseModel
        {
            private string _apiUrl;
            private byte _method = 1;
            private byte _httpContentType;
            private byte _httpContentEncoding;
            private string _body = "";
            private string _apiGetTokenAddress = "";
            private string _apiUserNameField = "username";
            private string _userName = "";
            private string _apiPasswordField = "password";
            private string _passWord = "";
            private string _sendStatus = "";
            /// <summary>
            /// Header rows. In UI mode the list is kept ending with a blank row for entering the
            /// next header.
            /// </summary>
            private ObservableCollection<CustomApiHeaderModel> _customApiHeaderList;

            /// <summary>
            /// Runs the validity callback because IsValid depends on this value only.
            /// </summary>
            [Required]
            public string APIUrl
            {
                get { return _apiUrl; }
                set
                {
                    _apiUrl = value;
                    OnPropertyChanged("APIUrl");
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                }
            }

            public byte Method
            {
                get { return _method; }
                set
                {
                    _method = value;
                    OnPropertyChanged("Method");
                }
            }
            public byte HttpContentType
            {
                get { return _httpContentType; }
                set 
                { 
                    _httpContentType = value;
                    OnPropertyChanged("HttpContentType");
                }
            }
            public byte HttpContentEncoding
            {
                get { return _httpContentEncoding; }
                set 
                {
                    _httpContentEncoding = value;
                    OnPropertyChanged("HttpContentEncoding");
                }
            }

            public string Body
            {
                get { return _body; }
                set 
                {
                    _body = value;
                    OnPropertyChanged("Body");
                }
            }

            public string ApiGetTokenAddress
            {
                get { return _apiGetTokenAddress; }
                set 
                {
                    _apiGetTokenAddress = value;
                    OnPropertyChanged("ApiGetTokenAddress");
                }
            }

            public string ApiUserNameField
            {
                get { return _apiUserNameField; }
                set 
                {
                    _apiUserNameField = value;
                    OnPropertyChanged("ApiUserNameField");
                }
            }
            public string UserName
            {
                get { return _userName; }
                set 
                {
                    _userName = value;
                    OnPropertyChanged("UserName");
                }
            }
            public string ApiPasswordField
            {
                get { return _apiPasswordField; }
                set 
                {
                    _apiPasswordField = value;
                    OnPropertyChanged("ApiPasswordField");
                }
            }
            public string PassWord
            {
                get { return _passWord; }
                set 
                { 
                    _passWord = value;
                    OnPropertyChanged("PassWord");
                }
            }

            public string SendStatus
            {
                get { return _sendStatus; }
                set
                {
                    _sendStatus = value;
                    OnPropertyChanged("SendStatus");
                }
            }

            public ObservableCollection<CustomApiHeaderModel> CustomApiHeaderList
            {
                get { return _customApiHeaderList; }
                set 
                {
                    _customApiHeaderList = value;
                    OnPropertyChanged("CustomApiHeaderList");
                }
            }

            private Action _onValidChanged;

            /// <summary>
            /// The header list, with its blank entry row, is built only when a callback is given.
            /// An instance created without one starts with a null header list.
            /// </summary>
            public TriggerAPIModel(Action onValidChanged)
            {
                _onValidChanged = onValidChanged;
                if (onValidChanged != null)
                {
                    this.UpdateCustomApiHeader();
                }
            }

            /// <summary>
            /// Makes sure the list ends with a blank row. An empty list gets one, and a last row
            /// with a key or a value gets a new blank row after it. Each row is created with this
            /// method as its callback, so typing into the blank row adds the next one. Example:
            /// rows Auth=x then blank stay as they are; once the blank row is filled, a new blank
            /// row follows.
            /// </summary>
            public void UpdateCustomApiHeader()
            {
                if (this.CustomApiHeaderList == null)
                {
                    this.CustomApiHeaderList = new ObservableCollection<CustomApiHeaderModel>();
                }
                if (this.CustomApiHeaderList.Count == 0)
                {
                    this.CustomApiHeaderList.Add(CustomApiHeaderModel.Make("", "", new Action(this.UpdateCustomApiHeader)));
                    return;
                }
                CustomApiHeaderModel customApiHeaderModel = this.CustomApiHeaderList[this.CustomApiHeaderList.Count - 1];
                if (!string.IsNullOrEmpty(customApiHeaderModel.Key) || !string.IsNullOrEmpty(customApiHeaderModel.Value))
                {
                    this.CustomApiHeaderList.Add(CustomApiHeaderModel.Make("", "", new Action(this.UpdateCustomApiHeader)));
                }
            }

            /// <summary>
            /// Copies every field into a new object wired to onValidChanged. The blank row that the
            /// constructor adds in UI mode is discarded when the header list is replaced. A null
            /// header list stays null in the copy.
            /// </summary>
            public TriggerAPIModel Clone(Action onValidChanged)
            {
                TriggerAPIModel triggerAPIModel = new TriggerAPIModel(onValidChanged);
                triggerAPIModel.APIUrl = this.APIUrl;
                triggerAPIModel.Method = this.Method;
                triggerAPIModel.HttpContentType = this.HttpContentType;
                triggerAPIModel.HttpContentEncoding = this.HttpContentEncoding;
                triggerAPIModel.Body = this.Body;
                triggerAPIModel.ApiGetTokenAddress = this.ApiGetTokenAddress;
                triggerAPIModel.ApiUserNameField = this.ApiUserNameField;
                triggerAPIModel.UserName = this.UserName;
                triggerAPIModel.ApiPasswordField = this.ApiPasswordField;
                triggerAPIModel.PassWord = this.PassWord;
                triggerAPIModel.SendStatus = this.SendStatus;
                if (this.CustomApiHeaderList != null)
                {
                    triggerAPIModel.CustomApiHeaderList = new ObservableCollection<CustomApiHeaderModel>();
                    foreach (CustomApiHeaderModel current in this.CustomApiHeaderList)
                    {
                        // Header rows are wired to the copy's own UpdateCustomApiHeader only in UI
                        // mode, so rows of a non-UI copy do not grow the list.
                        if (onValidChanged != null)
                        {
                            triggerAPIModel.CustomApiHeaderList.Add(CustomApiHeaderModel.Make(current.Value, current.Key, new Action(triggerAPIModel.UpdateCustomApiHeader)));
                        }
                        else
                        {
                            triggerAPIModel.CustomApiHeaderList.Add(CustomApiHeaderModel.Make(current.Value, current.Key, null));
                        }
                    }
                }
                return triggerAPIModel;
            }

            /// <summary>
            /// Returns true at the first difference: any of the eleven scalar fields, a header list
            /// that is null on only one side, a different header count, or any pair of rows at the
            /// same index that differs.
            /// </summary>
            public bool IsChanged(TriggerAPIModel src)
            {
                if (src.APIUrl != this.APIUrl || src.Method != this.Method || src.HttpContentType != this.HttpContentType || src.HttpContentEncoding != this.HttpContentEncoding || src.Body != this.Body || src.ApiGetTokenAddress != this.ApiGetTokenAddress || src.ApiUserNameField != this.ApiUserNameField || src.UserName != this.UserName || src.ApiPasswordField != this.ApiPasswordField || src.PassWord != this.PassWord || src.SendStatus != this.SendStatus)
                {
                    return true;
                }
                if (this.CustomApiHeaderList == null && src.CustomApiHeaderList != null)
                {
                    return true;
                }
                if (this.CustomApiHeaderList != null && src.CustomApiHeaderList == null)
                {
                    return true;
                }
                if (this.CustomApiHeaderList != null && this.CustomApiHeaderList.Count != src.CustomApiHeaderList.Count)
                {
                    return true;
                }
                if (this.CustomApiHeaderList != null)
                {
                    // The counts are equal by now, so both lists can be indexed up to src's count.
                    for (int i = 0; i < src.CustomApiHeaderList.Count; i++)
                    {
                        if (src.CustomApiHeaderList[i].IsChanged(this.CustomApiHeaderList[i]))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// The URL must be non-blank and pass Util.IsUrl. It is checked as configured, before
            /// placeholders are replaced.
            /// </summary>
            public bool IsValid()
            {
                return !string.IsNullOrWhiteSpace(this.APIUrl) && Util.IsUrl(this.APIUrl);
            }
            
            /// <summary>
            /// Builds the script parameter for one row. It holds an "item" object with src_Column
            /// keys carrying SQL values and dst_Field keys carrying destination values, plus each
            /// response entry at the top level. Duplicate keys keep the first value, so a response
            /// key named "item" is ignored. rowInfo must not be null.
            /// </summary>
            public object Prepoprocess(QueryServiceInfomation.RowInfo rowInfo, object data)
            {
                object obj = new ExpandoObject();
                IDictionary<string, object> dictionary = obj as IDictionary<string, object>;
                dictionary.Add("item", new ExpandoObject());
                ColumnDataObj[] columnDatas = rowInfo.ColumnDatas;
                for (int i = 0; i < columnDatas.Length; i++)
                {
                    ColumnDataObj columnDataObj = columnDatas[i];
                    // The nested object is fetched through its dictionary view so keys can be
                    // added by name.
                    IDictionary<string, object> dictionary2 = dictionary["item"] as IDictionary<string, object>;
                    if (!dictionary2.ContainsKey("src_" + columnDataObj.D.SQLColumnName))
                    {
                        dictionary2.Add("src_" + columnDataObj.D.SQLColumnName, columnDataObj.SQLDataValue);
                    }
                    if (!dictionary2.ContainsKey("dst_" + columnDataObj.D.SelectedFieldItemText))
                    {
                        dictionary2.Add("dst_" + columnDataObj.D.SelectedFieldItemText, columnDataObj.MongoDataValue);
                    }
                }
                // data is declared as object here; its entries are read only when it is an
                // ExecTriggerData.
                if (data != null && data is ExecTriggerData)
                {
                    ExecTriggerData execTriggerData = data as ExecTriggerData;
                    if (execTriggerData.ResponseDatas != null)
                    {
                        foreach (KeyValuePair<string, object> current in execTriggerData.ResponseDatas)
                        {
                            if (!dictionary.ContainsKey(current.Key))
                            {
                                dictionary.Add(current.Key, current.Value);
                            }
                        }
                    }
                }
                return obj;
            }

            /// <summary>
            /// Builds the script parameter for a whole run: orderValue, apiToken, requestUrl and
            /// exportFilePath when present, and each response entry with a non-null value. Fixed
            /// keys are added first, so a response entry with the same name is skipped. "items" and
            /// the custom filter values are written with the indexer and replace any response entry
            /// of the same name. ExecuteTriggerApi passes null for customQueryFilter, so on that
            /// path CustomBody and CustomQuery are not added.
            /// </summary>
            public object Prepoprocess2(TriggerInfoModel trigger, ExecTriggerData data, object allData, object orderValue, CustomQueryFilter customQueryFilter)
            {
                object obj = new ExpandoObject();
                IDictionary<string, object> dictionary = obj as IDictionary<string, object>;
                if (orderValue != null)
                {
                    dictionary.Add("orderValue", orderValue);
                }
                if (data != null)
                {
                    if (data.Token != null)
                    {
                        dictionary.Add("apiToken", data.Token);
                    }
                    if (data.Url != null)
                    {
                        dictionary.Add("requestUrl", data.Url);
                    }
                    if (data.ExportFilePath != null)
                    {
                        dictionary.Add("exportFilePath", data.ExportFilePath);
                    }
                    if (data.ResponseDatas != null)
                    {
                        foreach (KeyValuePair<string, object> current in data.ResponseDatas)
                        {
                            if (current.Value != null && !dictionary.ContainsKey(current.Key))
                            {
                                dictionary.Add(current.Key, current.Value);
                            }
                        }
                    }
                }
                // Rows are converted only when the body or send-status text mentions data.items;
                // otherwise "items" is absent. The two checks cover the two row shapes allData can
                // have, and at most one of them matches.
                if (allData != null && allData is List<QueryServiceInfomation.RowInfo> && trigger.TriggerType == TriggerTypeEnum.API && ((Body != null && Body.Contains("data.items")) || (SendStatus != null && SendStatus.Contains("data.items"))))
                {
                    if (!dictionary.ContainsKey("items"))
                    {
                        // TriggerTime 4 is the after-syncing stage. There rows are exported with
                        // src_ and dst_ prefixes instead of raw column names and row numbers.
                        dictionary.Add("items", this.GetRows(allData as List<QueryServiceInfomation.RowInfo>, trigger.TriggerTime == 4));
                    }
                    else
                    {
                        dictionary["items"] = this.GetRows(allData as List<QueryServiceInfomation.RowInfo>, trigger.TriggerTime == 4);
                    }
                }
                if (allData != null && allData is List<SimpleColumnData[]> && trigger.TriggerType == TriggerTypeEnum.API && ((Body != null && Body.Contains("data.items")) || (SendStatus != null && SendStatus.Contains("data.items"))))
                {
                    if (!dictionary.ContainsKey("items"))
                    {
                        dictionary.Add("items", this.GetRows(allData as List<SimpleColumnData[]>, trigger.TriggerTime == 4));
                    }
                    else
                    {
                        dictionary["items"] = this.GetRows(allData as List<SimpleColumnData[]>, trigger.TriggerTime == 4);
                    }
                }
                // A filter value is written even when a response entry already used the same key.
                if (customQueryFilter != null && customQueryFilter.CustomBody != null)
                {
                    if (!dictionary.ContainsKey("CustomBody"))
                    {
                        dictionary.Add("CustomBody", customQueryFilter.CustomBody);
                    }
                    else
                    {
                        dictionary["CustomBody"] = customQueryFilter.CustomBody;
                    }
                }
                if (customQueryFilter != null && customQueryFilter.CustomQuery != null)
                {
                    if (!dictionary.ContainsKey("CustomQuery"))
                    {
                        dictionary.Add("CustomQuery", customQueryFilter.CustomQuery);
                    }
                    else
                    {
                        dictionary["CustomQuery"] = customQueryFilter.CustomQuery;
                    }
                }
                return obj;
            }

            /// <summary>
            /// Converts rows into script-friendly objects, skipping rows flagged IsError. With
            /// setDest, each object holds src_Column and dst_Field keys. Without it, each holds the
            /// raw SQL column names plus "__id__1s", a running number from 1 that is also written
            /// into the row's _RowId so UpdateAllData can match returned items to rows. Example:
            /// three rows where the second has an error give two objects numbered 1 and 2.
            /// </summary>
            private List<object> GetRows(List<QueryServiceInfomation.RowInfo> rowInfoList, bool setDest)
            {
                List<object> list = new List<object>();
                uint num = 1u;
                using (List<QueryServiceInfomation.RowInfo>.Enumerator enumerator = rowInfoList.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        QueryServiceInfomation.RowInfo current = enumerator.Current;
                        if (!current.IsError)
                        {
                            object obj = new ExpandoObject();
                            IDictionary<string, object> dictionary = obj as IDictionary<string, object>;
                            ColumnDataObj[] columnDatas = current.ColumnDatas;
                            for (int i = 0; i < columnDatas.Length; i++)
                            {
                                ColumnDataObj columnDataObj = columnDatas[i];
                                // Duplicate column names keep the first value because of the
                                // ContainsKey checks.
                                if (setDest)
                                {
                                    string str = "src_" + columnDataObj.D.SQLColumnName;
                                    if (!dictionary.ContainsKey(str))
                                    {
                                        dictionary.Add(str, columnDataObj.SQLDataValue);
                                    }
                                    string str2 = "dst_" + columnDataObj.D.SelectedFieldItemText;
                                    if (!dictionary.ContainsKey(str2))
                                    {
                                        dictionary.Add(str2, columnDataObj.MongoDataValue);
                                    }
                                }
                                else if (!dictionary.ContainsKey(columnDataObj.D.SQLColumnName))
                                {
                                    dictionary.Add(columnDataObj.D.SQLColumnName, columnDataObj.SQLDataValue);
                                }
                            }
                            if (!setDest)
                            {
                                // This write changes the caller's row. The numbering counts only
                                // the rows that are kept.
                                current._RowId = num;
                                dictionary.Add("__id__1s", current._RowId);
                                num += 1u;
                            }
                            list.Add(obj);
                        }
                    }
                }
                return list;
            }

            /// <summary>
            /// Same conversion for rows held as SimpleColumnData arrays. A row is dropped as soon
            /// as one of its columns has IsError set. The "__id__1s" number exists only in the
            /// object, since the arrays have no _RowId to store it in.
            /// </summary>
            private List<object> GetRows(List<SimpleColumnData[]> rowInfoList, bool setDest)
            {
                List<object> list = new List<object>();
                uint num = 1u;
                using (List<SimpleColumnData[]>.Enumerator enumerator = rowInfoList.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        SimpleColumnData[] current = enumerator.Current;
                        // flag ends up true only if the loop stopped on an error column. An empty
                        // array leaves it false, so an empty row becomes an empty object.
                        bool flag = false;
                        object obj = new ExpandoObject();
                        IDictionary<string, object> dictionary = obj as IDictionary<string, object>;
                        foreach (SimpleColumnData current2 in current)
                        {
                            flag = current2.IsError;
                            if (flag)
                            {
                                break;
                            }
                            if (setDest)
                            {
                                string str = "src_" + current2.SQLColumnName;
                                if (!dictionary.ContainsKey(str))
                                {
                                    dictionary.Add(str, current2.SQLValue);
                                }
                                string str2 = "dst_" + current2.MongoFieldName;
                                if (!dictionary.ContainsKey(str2))
                                {
                                    dictionary.Add(str2, current2.MongoValue);
                                }
                            }
                            else if (!dictionary.ContainsKey(current2.SQLColumnName))
                            {
                                dictionary.Add(current2.SQLColumnName, current2.SQLValue);
                            }
                        }
                        if (!flag)
                        {
                            if (!setDest)
                            {
                                dictionary.Add("__id__1s", num);
                                num += 1u;
                            }
                            list.Add(obj);
                        }
                    }
                }
                return list;
            }

            /// <summary>
            /// Produces per-run copies of the URL, body, headers and credentials with placeholders
            /// replaced, leaving the configured templates untouched. Values for [requestUrl],
            /// [exportFilePath] and response keys pass through Uri.EscapeDataString when inserted
            /// into the URL; the body, headers and credentials get raw text. Example: a response
            /// entry name = "a b" turns ".../[name]" into ".../a%20b" but a body "[name]" into "a
            /// b". An empty body comes back as null.
            /// </summary>
            public void Prepoprocess(ExecTriggerData data, object orderValue, QueryServiceInfomation.RowInfo rowInfo, out string apiUrl, out string body, out ObservableCollection<CustomApiHeaderModel> customApiHeaderList, out string username, out string password)
            {
                apiUrl = string.Copy(this.APIUrl);
                body = (string.IsNullOrEmpty(this.Body) ? string.Empty : string.Copy(this.Body));
                username = this.UserName;
                password = this.PassWord;
                // Headers are cloned so that replacing placeholders in their values does not
                // change the configured rows.
                customApiHeaderList = new ObservableCollection<CustomApiHeaderModel>();
                foreach (CustomApiHeaderModel current in this.CustomApiHeaderList)
                {
                    customApiHeaderList.Add(current.Clone());
                }
                // [orderValue] and [apiToken] are inserted without escaping, in the URL as well.
                if (orderValue != null)
                {
                    apiUrl = apiUrl.Replace("[orderValue]", orderValue.ToString());
                    body = body.Replace("[orderValue]", orderValue.ToString());
                    foreach (CustomApiHeaderModel current2 in customApiHeaderList)
                    {
                        current2.Value = current2.Value.Replace("[orderValue]", orderValue.ToString());
                    }
                }
                if (data != null)
                {
                    if (data.Token != null)
                    {
                        apiUrl = apiUrl.Replace("[apiToken]", data.Token);
                        body = body.Replace("[apiToken]", data.Token);
                        foreach (CustomApiHeaderModel current3 in customApiHeaderList)
                        {
                            current3.Value = current3.Value.Replace("[apiToken]", data.Token);
                        }
                    }
                    // [requestUrl] is escaped in the URL and raw in the body; header values are
                    // not searched for it.
                    if (data.Url != null)
                    {
                        apiUrl = apiUrl.Replace("[requestUrl]", Uri.EscapeDataString(data.Url));
                        body = body.Replace("[requestUrl]", data.Url);
                    }
                    if (data.ExportFilePath != null)
                    {
                        apiUrl = apiUrl.Replace("[exportFilePath]", Uri.EscapeDataString(data.ExportFilePath));
                        body = body.Replace("[exportFilePath]", data.ExportFilePath);
                        foreach (CustomApiHeaderModel current4 in customApiHeaderList)
                        {
                            current4.Value = current4.Value.Replace("[exportFilePath]", data.ExportFilePath);
                        }
                    }
                    if (data.ResponseDatas != null)
                    {
                        foreach (KeyValuePair<string, object> current5 in data.ResponseDatas)
                        {
                            string oldValue = "[" + current5.Key + "]";
                            apiUrl = apiUrl.Replace(oldValue, (current5.Value == null) ? "" : Uri.EscapeDataString(current5.Value.ToString()));
                            body = body.Replace(oldValue, (current5.Value == null) ? "" : current5.Value.ToString());
                            // Credentials are substituted only from response entries here and from
                            // row columns below.
                            username = username.Replace(oldValue, (current5.Value == null) ? "" : current5.Value.ToString());
                            password = password.Replace(oldValue, (current5.Value == null) ? "" : current5.Value.ToString());
                            foreach (CustomApiHeaderModel current6 in customApiHeaderList)
                            {
                                current6.Value = current6.Value.Replace(oldValue, (current5.Value == null) ? "" : current5.Value.ToString());
                            }
                        }
                    }
                }
                // Header values are scanned when they contain either bracket, while the URL, body
                // and credentials below need both.
                if (rowInfo != null)
                {
                    foreach (CustomApiHeaderModel current7 in customApiHeaderList)
                    {
                        if (current7.Value.Contains("[") || current7.Value.Contains("]"))
                        {
                            ColumnDataObj[] columnDatas = rowInfo.ColumnDatas;
                            for (int i = 0; i < columnDatas.Length; i++)
                            {
                                ColumnDataObj columnDataObj = columnDatas[i];
                                string oldValue2 = "[src_" + columnDataObj.D.SQLColumnName + "]";
                                if (current7.Value.Contains(oldValue2))
                                {
                                    current7.Value = current7.Value.Replace(oldValue2, (columnDataObj.SQLDataValue == null) ? "" : columnDataObj.SQLDataValue.ToString());
                                }
                                oldValue2 = "[dst_" + columnDataObj.D.SelectedFieldItemText + "]";
                                if (current7.Value.Contains(oldValue2))
                                {
                                    current7.Value = current7.Value.Replace(oldValue2, (columnDataObj.MongoDataValue == null) ? "" : columnDataObj.MongoDataValue.ToString());
                                }
                            }
                        }
                    }
                    // Each flag is computed once from the text left after the earlier
                    // substitutions, so the column loop skips strings that hold no placeholder.
                    bool flag = apiUrl.Contains("[") && apiUrl.Contains("]");
                    bool flag2 = body.Contains("[") && body.Contains("]");
                    bool flag3 = username != null && username.Contains("[") && username.Contains("]");
                    bool flag4 = password != null && password.Contains("[") && password.Contains("]");
                    if (flag || flag2 || flag3 || flag4)
                    {
                        ColumnDataObj[] columnDatas2 = rowInfo.ColumnDatas;
                        for (int j = 0; j < columnDatas2.Length; j++)
                        {
                            ColumnDataObj columnDataObj2 = columnDatas2[j];
                            string oldValue3 = "[src_" + columnDataObj2.D.SQLColumnName + "]";
                            if (flag && apiUrl.Contains(oldValue3))
                            {
                                apiUrl = apiUrl.Replace(oldValue3, (columnDataObj2.SQLDataValue == null) ? "" : columnDataObj2.SQLDataValue.ToString());
                            }
                            if (flag2 && body.Contains(oldValue3))
                            {
                                body = body.Replace(oldValue3, (columnDataObj2.SQLDataValue == null) ? "" : columnDataObj2.SQLDataValue.ToString());
                            }
                            if (flag3 && username.Contains(oldValue3))
                            {
                                username = username.Replace(oldValue3, (columnDataObj2.SQLDataValue == null) ? "" : columnDataObj2.SQLDataValue.ToString());
                            }
                            if (flag4 && password.Contains(oldValue3))
                            {
                                password = password.Replace(oldValue3, (columnDataObj2.SQLDataValue == null) ? "" : columnDataObj2.SQLDataValue.ToString());
                            }
                            oldValue3 = "[dst_" + columnDataObj2.D.SelectedFieldItemText + "]";
                            if (flag && apiUrl.Contains(oldValue3))
                            {
                                apiUrl = apiUrl.Replace(oldValue3, (columnDataObj2.MongoDataValue == null) ? "" : columnDataObj2.MongoDataValue.ToString());
                            }
                            if (flag2 && body.Contains(oldValue3))
                            {
                                body = body.Replace(oldValue3, (columnDataObj2.MongoDataValue == null) ? "" : columnDataObj2.MongoDataValue.ToString());
                            }
                            if (flag3 && username.Contains(oldValue3))
                            {
                                username = username.Replace(oldValue3, (columnDataObj2.MongoDataValue == null) ? "" : columnDataObj2.MongoDataValue.ToString());
                            }
                            if (flag4 && password.Contains(oldValue3))
                            {
                                password = password.Replace(oldValue3, (columnDataObj2.MongoDataValue == null) ? "" : columnDataObj2.MongoDataValue.ToString());
                            }
                        }
                    }
                }
                // Callers get null rather than an empty string when there is no body text.
                if (body.Length == 0)
                {
                    body = null;
                }
            }
        }

        /// <summary>
        /// Settings for a C# script trigger: only the script text. It is not a BaseModel and raises
        /// no property notifications; the Content setter only runs the validity callback.
        /// </summary>
        public class TriggerCSharpScriptModel
        {
            private Action _onValidChanged;

            public string Content
            {
                get { return _content; }
                set
                {
                    _content = value;
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                }
            }
            private string _content = "";


            /// <summary>
            /// The callback is null for non-UI instances.
            /// </summary>
            public TriggerCSharpScriptModel(Action onValidChanged)
            {
                _onValidChanged = onValidChanged;
            }

            /// <summary>
            /// Setting Content in the initializer fires the new callback once.
            /// </summary>
            public TriggerCSharpScriptModel Clone(Action onValidChanged)
            {
                return new TriggerCSharpScriptModel(onValidChanged)
                {
                    Content = this.Content
                };
            }

            public bool IsChanged(TriggerCSharpScriptModel src)
            {
                return this.Content != src.Content;
            }

            /// <summary>
            /// A script counts as valid when it has any non-blank text; it is not compiled here.
            /// </summary>
            public bool IsValid()
            {
                return !string.IsNullOrWhiteSpace(this.Content);
            }
            
            /// <summary>
            /// Builds the script parameter for one row. Unlike the API and mail versions,
            /// src_Column and dst_Field keys sit at the top level instead of under "item". A
            /// response entry whose key matches a column key is therefore skipped. rowInfo must not
            /// be null.
            /// </summary>
            public object Prepoprocess(QueryServiceInfomation.RowInfo rowInfo, object data)
            {
                object obj = new ExpandoObject();
                IDictionary<string, object> dictionary = obj as IDictionary<string, object>;
                ColumnDataObj[] columnDatas = rowInfo.ColumnDatas;
                for (int i = 0; i < columnDatas.Length; i++)
                {
                    ColumnDataObj columnDataObj = columnDatas[i];
                    if (!dictionary.ContainsKey("src_" + columnDataObj.D.SQLColumnName))
                    {
                        dictionary.Add("src_" + columnDataObj.D.SQLColumnName, columnDataObj.SQLDataValue);
                    }
                    if (!dictionary.ContainsKey("dst_" + columnDataObj.D.SelectedFieldItemText))
                    {
                        dictionary.Add("dst_" + columnDataObj.D.SelectedFieldItemText, columnDataObj.MongoDataValue);
                    }
                }
                if (data != null && data is ExecTriggerData)
                {
                    ExecTriggerData execTriggerData = data as ExecTriggerData;
                    if (execTriggerData.ResponseDatas != null)
                    {
                        foreach (KeyValuePair<string, object> current in execTriggerData.ResponseDatas)
                        {
                            if (!dictionary.ContainsKey(current.Key))
                            {
                                dictionary.Add(current.Key, current.Value);
                            }
                        }
                    }
                }
                return obj;
            }

            /// <summary>
            /// Whole-run parameter for scripts, built like the API version with two differences.
            /// "items" depends on the script text mentioning data.items. The caller's
            /// customQueryFilter is passed through, so CustomBody and CustomQuery reach the script.
            /// </summary>
            public object Prepoprocess(TriggerInfoModel trigger, ExecTriggerData data, object allData, object orderValue, CustomQueryFilter customQueryFilter)
            {
                object obj = new ExpandoObject();
                IDictionary<string, object> dictionary = obj as IDictionary<string, object>;
                if (orderValue != null)
                {
                    dictionary.Add("orderValue", orderValue);
                }
                if (data != null)
                {
                    if (data.Token != null)
                    {
                        dictionary.Add("apiToken", data.Token);
                    }
                    if (data.Url != null)
                    {
                        dictionary.Add("requestUrl", data.Url);
                    }
                    if (data.ExportFilePath != null)
                    {
                        dictionary.Add("exportFilePath", data.ExportFilePath);
                    }
                    if (data.ResponseDatas != null)
                    {
                        foreach (KeyValuePair<string, object> current in data.ResponseDatas)
                        {
                            if (current.Value != null && !dictionary.ContainsKey(current.Key))
                            {
                                dictionary.Add(current.Key, current.Value);
                            }
                        }
                    }
                }
                // At the after-syncing stage (TriggerTime 4) rows carry src_ and dst_ keys. At
                // other stages they carry raw column names and "__id__1s", which UpdateAllData
                // uses when a before-syncing script returns its list.
                if (allData != null && allData is List<QueryServiceInfomation.RowInfo> && trigger.TriggerType == TriggerTypeEnum.CSharpScript && trigger.TriggerCSharpScript.Content.Contains("data.items"))
                {
                    if (!dictionary.ContainsKey("items"))
                    {
                        dictionary.Add("items", this.GetRows(allData as List<QueryServiceInfomation.RowInfo>, trigger.TriggerTime == 4));
                    }
                    else
                    {
                        dictionary["items"] = this.GetRows(allData as List<QueryServiceInfomation.RowInfo>, trigger.TriggerTime == 4);
                    }
                }
                if (allData != null && allData is List<SimpleColumnData[]> && trigger.TriggerType == TriggerTypeEnum.CSharpScript && trigger.TriggerCSharpScript.Content.Contains("data.items"))
                {
                    if (!dictionary.ContainsKey("items"))
                    {
                        dictionary.Add("items", this.GetRows(allData as List<SimpleColumnData[]>, trigger.TriggerTime == 4));
                    }
                    else
                    {
                        dictionary["items"] = this.GetRows(allData as List<SimpleColumnData[]>, trigger.TriggerTime == 4);
                    }
                }
                if (customQueryFilter != null && customQueryFilter.CustomBody != null)
                {
                    if (!dictionary.ContainsKey("CustomBody"))
                    {
                        dictionary.Add("CustomBody", customQueryFilter.CustomBody);
                    }
                    else
                    {
                        dictionary["CustomBody"] = customQueryFilter.CustomBody;
                    }
                }
                if (customQueryFilter != null && customQueryFilter.CustomQuery != null)
                {
                    if (!dictionary.ContainsKey("CustomQuery"))
                    {
                        dictionary.Add("CustomQuery", customQueryFilter.CustomQuery);
                    }
                    else
                    {
                        dictionary["CustomQuery"] = customQueryFilter.CustomQuery;
                    }
                }
                return obj;
            }

            /// <summary>
            /// Same conversion as the API version, except that rows flagged IsError are kept. Every
            /// row of allData therefore gets a number and can be matched by UpdateAllData.
            /// </summary>
            private List<object> GetRows(List<QueryServiceInfomation.RowInfo> rowInfoList, bool setDest)
            {
                List<object> list = new List<object>();
                uint num = 1u;
                foreach (QueryServiceInfomation.RowInfo current in rowInfoList)
                {
                    object obj = new ExpandoObject();
                    IDictionary<string, object> dictionary = obj as IDictionary<string, object>;
                    ColumnDataObj[] columnDatas = current.ColumnDatas;
                    for (int i = 0; i < columnDatas.Length; i++)
                    {
                        ColumnDataObj columnDataObj = columnDatas[i];
                        if (setDest)
                        {
                            string str = "src_" + columnDataObj.D.SQLColumnName;
                            if (!dictionary.ContainsKey(str))
                            {
                                dictionary.Add(str, columnDataObj.SQLDataValue);
                            }
                            string str2 = "dst_" + columnDataObj.D.SelectedFieldItemText;
                            if (!dictionary.ContainsKey(str2))
                            {
                                dictionary.Add(str2, columnDataObj.MongoDataValue);
                            }
                        }
                        else if (!dictionary.ContainsKey(columnDataObj.D.SQLColumnName))
                        {
                            dictionary.Add(columnDataObj.D.SQLColumnName, columnDataObj.SQLDataValue);
                        }
                    }
                    // Numbers are written into each row's _RowId, replacing any earlier numbering
                    // from another trigger.
                    if (!setDest)
                    {
                        current._RowId = num;
                        dictionary.Add("__id__1s", current._RowId);
                        num += 1u;
                    }
                    list.Add(obj);
                }
                return list;
            }

            /// <summary>
            /// Same as the API version except that error columns are not checked, so every array
            /// becomes an object.
            /// </summary>
            private List<object> GetRows(List<SimpleColumnData[]> rowInfoList, bool setDest)
            {
                List<object> list = new List<object>();
                uint num = 1u;
                foreach (SimpleColumnData[] current in rowInfoList)
                {
                    object obj = new ExpandoObject();
                    IDictionary<string, object> dictionary = obj as IDictionary<string, object>;
                    foreach (SimpleColumnData current2 in current)
                    {
                        if (setDest)
                        {
                            string str = "src_" + current2.SQLColumnName;
                            if (!dictionary.ContainsKey(str))
                            {
                                dictionary.Add(str, current2.SQLValue);
                            }
                            string str2 = "dst_" + current2.MongoFieldName;
                            if (!dictionary.ContainsKey(str2))
                            {
                                dictionary.Add(str2, current2.MongoValue);
                            }
                        }
                        else if (!dictionary.ContainsKey(current2.SQLColumnName))
                        {
                            dictionary.Add(current2.SQLColumnName, current2.SQLValue);
                        }
                    }
                    if (!setDest)
                    {
                        dictionary.Add("__id__1s", num);
                        num += 1u;
                    }
                    list.Add(obj);
                }
                return list;
            }
        }
        /// <summary>
        /// Settings for a SendMail trigger. Every setter runs the validity callback before its
        /// property notification, so any edit re-evaluates IsEnableSaveButton.
        /// </summary>
        public class TriggerSendMailModel : BaseModel
        {
            private string _toMails = "";
            private string _fromMail = "";
            /// <summary>
            /// A new model starts with a preset SMTP host and port. The port is nullable, IsValid
            /// requires a value, and ToSetting reads .Value.
            /// </summary>
            private string _smtpServer = "smtp.gmail.com";
            private int? _mailPort = new int?(587);
            private int _security;
            private string _username = "";
            private string _password = "";
            private string _subject = "";
            private string _body = "";
            private string _sendStatus = "";
            private bool _attachmentExportFile;
            /// <summary>
            /// Starts as an empty collection rather than null.
            /// </summary>
            private ObservableCollection<AttachmentFile> _attachmentFiles = new ObservableCollection<AttachmentFile>();
            private string _attactmentFileScript = "";


            /// <summary>
            /// Recipients as text separated by commas or newlines. It may also be script text,
            /// which ExecuteTriggerSendMail runs when it contains "data" and "return ".
            /// </summary>
            public string ToMails
            {
                get { return _toMails; }
                set 
                { 
                    _toMails = value;
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                    OnPropertyChanged("ToMails");
                }
            }
            public string FromMail
            {
                get { return _fromMail; }
                set 
                { 
                    _fromMail = value;
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                    OnPropertyChanged("FromMail");
                }
            }
            public string SMTPServer
            {
                get { return _smtpServer; }
                set 
                { 
                    _smtpServer = value;
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                    OnPropertyChanged("SMTPServer");
                }
            }
            public int? MailPort
            {
                get { return _mailPort; }
                set 
                { 
                    _mailPort = value;
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                    OnPropertyChanged("MailPort");
                }
            }
            public int Security
            {
                get { return _security; }
                set 
                { 
                    _security = value;
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                    OnPropertyChanged("Security");
                }
            }
            public string Username
            {
                get { return _username; }
                set 
                { 
                    _username = value;
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                    OnPropertyChanged("Username");
                }
            }
            public string Password
            {
                get { return _password; }
                set 
                { 
                    _password = value;
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                    OnPropertyChanged("Password");
                }
            }
            public string Subject
            {
                get { return _subject; }
                set 
                { 
                    _subject = value;
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                    OnPropertyChanged("Subject");
                }
            }
            
            public string Body
            {
                get { return _body; }
                set 
                {
                    _body = value;
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                    OnPropertyChanged("Body");
                }
            }
            public string SendStatus
            {
                get { return _sendStatus; }
                set 
                { 
                    _sendStatus = value;
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                    OnPropertyChanged("SendStatus");
                }
            }
            public bool AttachmentExportFile
            {
                get { return _attachmentExportFile; }
                set
                {
                    _attachmentExportFile = value;
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                    OnPropertyChanged("AttachmentExportFile");
                }
            }
            public ObservableCollection<AttachmentFile> AttachmentFiles
            {
                get { return _attachmentFiles; }
                set 
                {
                    _attachmentFiles = value;
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                    OnPropertyChanged("AttachmentFiles");
                }
            }
            public string AttactmentFileScript
            {
                get { return _attactmentFileScript; }
                set
                {
                    _attactmentFileScript = value;
                    if (this._onValidChanged != null)
                    {
                        this._onValidChanged();
                    }
                    OnPropertyChanged("AttactmentFileScript");
                }
            }
            

            private Action _onValidChanged;

            public TriggerSendMailModel(Action onValidChanged)
            {
                _onValidChanged = onValidChanged;
            }

            /// <summary>
            /// Copies all fields. The attachment collection is a new one, but its AttachmentFile
            /// entries are shared with the source. Each assignment in the initializer runs the new
            /// callback.
            /// </summary>
            public TriggerSendMailModel Clone(Action onValidChanged)
            {
                return new TriggerSendMailModel(onValidChanged)
                {
                    ToMails = this.ToMails,
                    FromMail = this.FromMail,
                    SMTPServer = this.SMTPServer,
                    MailPort = this.MailPort,
                    Security = this.Security,
                    Username = this.Username,
                    Password = this.Password,
                    Subject = this.Subject,
                    Body = this.Body,
                    SendStatus = this.SendStatus,
                    AttactmentFileScript = this.AttactmentFileScript,
                    AttachmentFiles = this.Clone(this.AttachmentFiles),
                    AttachmentExportFile = this.AttachmentExportFile
                };
            }

            /// <summary>
            /// Returns true at the first differing field. Attachments are compared by count and
            /// then, in order, by FilePath only.
            /// </summary>
            public bool IsChanged(TriggerSendMailModel src)
            {
                return src.ToMails != this.ToMails || src.FromMail != this.FromMail || src.SMTPServer != this.SMTPServer || src.MailPort != this.MailPort || src.Security != this.Security || src.Username != this.Username || src.Password != this.Password || src.Subject != this.Subject || src.Body != this.Body || src.SendStatus != this.SendStatus || src.AttactmentFileScript != this.AttactmentFileScript || src.AttachmentExportFile != this.AttachmentExportFile || this.IsChangeAttachmentExportFile(src);
            }
            /// <summary>
            /// Attachment comparison: a collection that is null on only one side, a different
            /// count, or a different path at any index counts as a change.
            /// </summary>
            private bool IsChangeAttachmentExportFile(TriggerSendMailModel src)
            {
                if (this.AttachmentFiles == null && src.AttachmentFiles != null)
                {
                    return true;
                }
                if (this.AttachmentFiles != null && src.AttachmentFiles == null)
                {
                    return true;
                }
                if (this.AttachmentFiles.Count != src.AttachmentFiles.Count)
                {
                    return true;
                }
                for (int i = 0; i < this.AttachmentFiles.Count; i++)
                {
                    if (this.AttachmentFiles[i].FilePath != src.AttachmentFiles[i].FilePath)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Shallow copy: a new collection holding the same AttachmentFile objects.
            /// </summary>
            private ObservableCollection<AttachmentFile> Clone(ObservableCollection<AttachmentFile> src)
            {
                ObservableCollection<AttachmentFile> observableCollection = new ObservableCollection<AttachmentFile>();
                foreach (AttachmentFile current in src)
                {
                    observableCollection.Add(current);
                }
                return observableCollection;
            }

            /// <summary>
            /// Checks a list of addresses split on commas and newlines. Blank pieces are skipped,
            /// and every other trimmed piece must pass Util.IsEmail. Example: two valid addresses
            /// separated by ", ," pass; one invalid piece anywhere fails the whole list.
            /// </summary>
            private bool ValidEmail(string email)
            {
                string[] array = email.Split(new char[]
                {
                    ',',
                    '\n'
                });
                for (int i = 0; i < array.Length; i++)
                {
                    string text = array[i];
                    if (text.Trim().Length != 0 && !Util.IsEmail(text.Trim()))
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Requires recipients, a sender that passes ValidEmail, a server, a port and a
            /// subject; the body is optional. Recipients are only checked for non-blank text, since
            /// they may hold script text that ExecuteTriggerSendMail runs.
            /// </summary>
            public bool IsValid()
            {
                return !string.IsNullOrWhiteSpace(this.ToMails) && !string.IsNullOrWhiteSpace(this.FromMail) && this.ValidEmail(this.FromMail) && !string.IsNullOrWhiteSpace(this.SMTPServer) && this.MailPort.HasValue && !string.IsNullOrWhiteSpace(this.Subject);
            }

            public void RemoveAttachment(AttachmentFile attachmentFile)
            {
                this.AttachmentFiles.Remove(attachmentFile);
            }
            /// <summary>
            /// Produces per-send copies of subject, body, recipients and send status with
            /// placeholders replaced. [now] becomes local time as yyyy-MM-dd HH:mm:ss in the
            /// subject and body. [requestUrl], [exportFilePath] and response values are escaped in
            /// the subject and raw in the body; response values and row columns also fill the
            /// recipients. The send status is only copied, and an empty body returns as null.
            /// Example: "Report [orderValue]" with 17 gives "Report 17".
            /// </summary>
            public void Prepoprocess(ExecTriggerData data, object orderValue, QueryServiceInfomation.RowInfo rowInfo, out string subject, out string body, out string toMails, out string sendStatus)
            {
                // string.Copy throws on null, so Subject must be set; IsValid already requires it.
                subject = string.Copy(this.Subject);
                body = (string.IsNullOrEmpty(this.Body) ? string.Empty : string.Copy(this.Body));
                toMails = (string.IsNullOrEmpty(this.ToMails) ? string.Empty : string.Copy(this.ToMails));
                sendStatus = (string.IsNullOrEmpty(this.SendStatus) ? string.Empty : string.Copy(this.SendStatus));
                if (subject.Contains("[now]"))
                {
                    subject = subject.Replace("[now]", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                if (body.Contains("[now]"))
                {
                    body = body.Replace("[now]", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                if (orderValue != null)
                {
                    subject = subject.Replace("[orderValue]", orderValue.ToString());
                    body = body.Replace("[orderValue]", orderValue.ToString());
                }
                if (data != null)
                {
                    if (data.Token != null)
                    {
                        subject = subject.Replace("[apiToken]", data.Token);
                        body = body.Replace("[apiToken]", data.Token);
                    }
                    if (data.Url != null)
                    {
                        subject = subject.Replace("[requestUrl]", Uri.EscapeDataString(data.Url));
                        body = body.Replace("[requestUrl]", data.Url);
                    }
                    if (data.ExportFilePath != null)
                    {
                        subject = subject.Replace("[exportFilePath]", Uri.EscapeDataString(data.ExportFilePath));
                        body = body.Replace("[exportFilePath]", data.ExportFilePath);
                    }
                    if (data.ResponseDatas != null)
                    {
                        foreach (KeyValuePair<string, object> current in data.ResponseDatas)
                        {
                            string oldValue = "[" + current.Key + "]";
                            subject = subject.Replace(oldValue, (current.Value == null) ? "" : Uri.EscapeDataString(current.Value.ToString()));
                            body = body.Replace(oldValue, (current.Value == null) ? "" : current.Value.ToString());
                            toMails = toMails.Replace(oldValue, (current.Value == null) ? "" : current.Value.ToString());
                        }
                    }
                }
                // Row columns fill [src_Column] and [dst_Field] in the subject, body and
                // recipients, but only in strings that still contain both brackets.
                if (rowInfo != null)
                {
                    bool flag = subject.Contains("[") && subject.Contains("]");
                    bool flag2 = body.Contains("[") && body.Contains("]");
                    bool flag3 = toMails.Contains("[") && toMails.Contains("]");
                    if (flag || flag2 || flag3)
                    {
                        ColumnDataObj[] columnDatas = rowInfo.ColumnDatas;
                        for (int i = 0; i < columnDatas.Length; i++)
                        {
                            ColumnDataObj columnDataObj = columnDatas[i];
                            string oldValue2 = "[src_" + columnDataObj.D.SQLColumnName + "]";
                            if (flag && subject.Contains(oldValue2))
                            {
                                subject = subject.Replace(oldValue2, (columnDataObj.SQLDataValue == null) ? "" : columnDataObj.SQLDataValue.ToString());
                            }
                            if (flag2 && body.Contains(oldValue2))
                            {
                                body = body.Replace(oldValue2, (columnDataObj.SQLDataValue == null) ? "" : columnDataObj.SQLDataValue.ToString());
                            }
                            if (flag3 && toMails.Contains(oldValue2))
                            {
                                toMails = toMails.Replace(oldValue2, (columnDataObj.SQLDataValue == null) ? "" : columnDataObj.SQLDataValue.ToString());
                            }
                            oldValue2 = "[dst_" + columnDataObj.D.SelectedFieldItemText + "]";
                            if (flag && subject.Contains(oldValue2))
                            {
                                subject = subject.Replace(oldValue2, (columnDataObj.MongoDataValue == null) ? "" : columnDataObj.MongoDataValue.ToString());
                            }
                            if (flag2 && body.Contains(oldValue2))
                            {
                                body = body.Replace(oldValue2, (columnDataObj.MongoDataValue == null) ? "" : columnDataObj.MongoDataValue.ToString());
                            }
                            if (flag3 && toMails.Contains(oldValue2))
                            {
                                toMails = toMails.Replace(oldValue2, (columnDataObj.MongoDataValue == null) ? "" : columnDataObj.MongoDataValue.ToString());
                            }
                        }
                    }
                }
                // An empty body is handed back as null.
                if (body.Length == 0)
                {
                    body = null;
                }
            }

            /// <summary>
            /// Per-row script parameter for mail scripts, shaped like the API version: columns
            /// under "item", and response entries at the top level with the first value kept on
            /// duplicates.
            /// </summary>
            public object Prepoprocess(QueryServiceInfomation.RowInfo rowInfo, object data)
            {
                object obj = new ExpandoObject();
                IDictionary<string, object> dictionary = obj as IDictionary<string, object>;
                dictionary.Add("item", new ExpandoObject());
                ColumnDataObj[] columnDatas = rowInfo.ColumnDatas;
                for (int i = 0; i < columnDatas.Length; i++)
                {
                    ColumnDataObj columnDataObj = columnDatas[i];
                    IDictionary<string, object> dictionary2 = dictionary["item"] as IDictionary<string, object>;
                    if (!dictionary2.ContainsKey("src_" + columnDataObj.D.SQLColumnName))
                    {
                        dictionary2.Add("src_" + columnDataObj.D.SQLColumnName, columnDataObj.SQLDataValue);
                    }
                    if (!dictionary2.ContainsKey("dst_" + columnDataObj.D.SelectedFieldItemText))
                    {
                        dictionary2.Add("dst_" + columnDataObj.D.SelectedFieldItemText, columnDataObj.MongoDataValue);
                    }
                }
                if (data != null && data is ExecTriggerData)
                {
                    ExecTriggerData execTriggerData = data as ExecTriggerData;
                    if (execTriggerData.ResponseDatas != null)
                    {
                        foreach (KeyValuePair<string, object> current in execTriggerData.ResponseDatas)
                        {
                            if (!dictionary.ContainsKey(current.Key))
                            {
                                dictionary.Add(current.Key, current.Value);
                            }
                        }
                    }
                }
                return obj;
            }

            /// <summary>
            /// Whole-run script parameter for mail scripts. "items" is added only when the
            /// recipients, body or send-status text mentions data.items. ExecuteTriggerSendMail
            /// passes null for customQueryFilter, so the filter keys are not added on that path.
            /// </summary>
            public object Prepoprocess2(TriggerInfoModel trigger, ExecTriggerData data, object allData, object orderValue, CustomQueryFilter customQueryFilter)
            {
                object obj = new ExpandoObject();
                IDictionary<string, object> dictionary = obj as IDictionary<string, object>;
                if (orderValue != null)
                {
                    dictionary.Add("orderValue", orderValue);
                }
                if (data != null)
                {
                    if (data.Token != null)
                    {
                        dictionary.Add("apiToken", data.Token);
                    }
                    if (data.Url != null)
                    {
                        dictionary.Add("requestUrl", data.Url);
                    }
                    if (data.ExportFilePath != null)
                    {
                        dictionary.Add("exportFilePath", data.ExportFilePath);
                    }
                    if (data.ResponseDatas != null)
                    {
                        foreach (KeyValuePair<string, object> current in data.ResponseDatas)
                        {
                            if (current.Value != null && !dictionary.ContainsKey(current.Key))
                            {
                                dictionary.Add(current.Key, current.Value);
                            }
                        }
                    }
                }
                // ToMails, Body and SendStatus are read without null checks, so all three must be
                // non-null here.
                if (allData != null && allData is List<QueryServiceInfomation.RowInfo> && trigger.TriggerType == TriggerTypeEnum.SendMail && (trigger.TriggerSendMail.ToMails.Contains("data.items") || trigger.TriggerSendMail.Body.Contains("data.items") || trigger.TriggerSendMail.SendStatus.Contains("data.items")))
                {
                    if (!dictionary.ContainsKey("items"))
                    {
                        dictionary.Add("items", this.GetRows(allData as List<QueryServiceInfomation.RowInfo>, trigger.TriggerTime == 4));
                    }
                    else
                    {
                        dictionary["items"] = this.GetRows(allData as List<QueryServiceInfomation.RowInfo>, trigger.TriggerTime == 4);
                    }
                }
                if (allData != null && allData is List<SimpleColumnData[]> && trigger.TriggerType == TriggerTypeEnum.SendMail && (trigger.TriggerSendMail.ToMails.Contains("data.items") || trigger.TriggerSendMail.Body.Contains("data.items") || trigger.TriggerSendMail.SendStatus.Contains("data.items")))
                {
                    if (!dictionary.ContainsKey("items"))
                    {
                        dictionary.Add("items", this.GetRows(allData as List<SimpleColumnData[]>, trigger.TriggerTime == 4));
                    }
                    else
                    {
                        dictionary["items"] = this.GetRows(allData as List<SimpleColumnData[]>, trigger.TriggerTime == 4);
                    }
                }
                if (customQueryFilter != null && customQueryFilter.CustomBody != null)
                {
                    if (!dictionary.ContainsKey("CustomBody"))
                    {
                        dictionary.Add("CustomBody", customQueryFilter.CustomBody);
                    }
                    else
                    {
                        dictionary["CustomBody"] = customQueryFilter.CustomBody;
                    }
                }
                if (customQueryFilter != null && customQueryFilter.CustomQuery != null)
                {
                    if (!dictionary.ContainsKey("CustomQuery"))
                    {
                        dictionary.Add("CustomQuery", customQueryFilter.CustomQuery);
                    }
                    else
                    {
                        dictionary["CustomQuery"] = customQueryFilter.CustomQuery;
                    }
                }
                return obj;
            }

            /// <summary>
            /// Same row conversion as the API version: error rows are skipped, and row numbers are
            /// written to _RowId when setDest is false.
            /// </summary>
            private List<object> GetRows(List<QueryServiceInfomation.RowInfo> rowInfoList, bool setDest)
            {
                List<object> list = new List<object>();
                uint num = 1u;
                using (List<QueryServiceInfomation.RowInfo>.Enumerator enumerator = rowInfoList.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        QueryServiceInfomation.RowInfo current = enumerator.Current;
                        if (!current.IsError)
                        {
                            object obj = new ExpandoObject();
                            IDictionary<string, object> dictionary = obj as IDictionary<string, object>;
                            ColumnDataObj[] columnDatas = current.ColumnDatas;
                            for (int i = 0; i < columnDatas.Length; i++)
                            {
                                ColumnDataObj columnDataObj = columnDatas[i];
                                if (setDest)
                                {
                                    string str = "src_" + columnDataObj.D.SQLColumnName;
                                    if (!dictionary.ContainsKey(str))
                                    {
                                        dictionary.Add(str, columnDataObj.SQLDataValue);
                                    }
                                    string str2 = "dst_" + columnDataObj.D.SelectedFieldItemText;
                                    if (!dictionary.ContainsKey(str2))
                                    {
                                        dictionary.Add(str2, columnDataObj.MongoDataValue);
                                    }
                                }
                                else if (!dictionary.ContainsKey(columnDataObj.D.SQLColumnName))
                                {
                                    dictionary.Add(columnDataObj.D.SQLColumnName, columnDataObj.SQLDataValue);
                                }
                            }
                            if (!setDest)
                            {
                                current._RowId = num;
                                dictionary.Add("__id__1s", current._RowId);
                                num += 1u;
                            }
                            list.Add(obj);
                        }
                    }
                }
                return list;
            }

            /// <summary>
            /// Same array conversion as the API version: a row is dropped at its first error
            /// column.
            /// </summary>
            private List<object> GetRows(List<SimpleColumnData[]> rowInfoList, bool setDest)
            {
                List<object> list = new List<object>();
                uint num = 1u;
                using (List<SimpleColumnData[]>.Enumerator enumerator = rowInfoList.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        SimpleColumnData[] current = enumerator.Current;
                        bool flag = false;
                        object obj = new ExpandoObject();
                        IDictionary<string, object> dictionary = obj as IDictionary<string, object>;
                        foreach (SimpleColumnData current2 in current)
                        {
                            flag = current2.IsError;
                            if (flag)
                            {
                                break;
                            }
                            if (setDest)
                            {
                                string str = "src_" + current2.SQLColumnName;
                                if (!dictionary.ContainsKey(str))
                                {
                                    dictionary.Add(str, current2.SQLValue);
                                }
                                string str2 = "dst_" + current2.MongoFieldName;
                                if (!dictionary.ContainsKey(str2))
                                {
                                    dictionary.Add(str2, current2.MongoValue);
                                }
                            }
                            else if (!dictionary.ContainsKey(current2.SQLColumnName))
                            {
                                dictionary.Add(current2.SQLColumnName, current2.SQLValue);
                            }
                        }
                        if (!flag)
                        {
                            if (!setDest)
                            {
                                dictionary.Add("__id__1s", num);
                                num += 1u;
                            }
                            list.Add(obj);
                        }
                    }
                }
                return list;
            }

            /// <summary>
            /// Flattens these settings and the prepared texts into a SendMailSetting. Attachments
            /// are assembled in order: configured files as they are, then each configured folder
            /// expanded to the files directly inside it (Directory.GetFiles, not its subfolders).
            /// Next comes the export file, when AttachmentExportFile is set and one was produced,
            /// then each comma-separated path from the attachment script result.
            /// </summary>
            public SendMailSetting ToSetting(Guid triggerId, string subject, string body, string toMails, string exportFile, object[] par, string sendStatus, string attactmentFileScript)
            {
                SendMailSetting setting = new SendMailSetting();
                setting.Id = triggerId;
                setting.subject = subject;
                setting.body = body;
                setting.to = toMails;
                setting.from = this.FromMail;
                setting.smpt = this.SMTPServer;
                // MailPort must have a value. .Value throws InvalidOperationException on null,
                // which the caller's catch handles.
                setting.port = this.MailPort.Value;
                setting.security = this.Security;
                setting.user = this.Username;
                setting.pass = this.Password;
                setting.sendStatus = sendStatus;
                setting.par = par;
                setting.attachments = new List<AttachmentFile>();
                if (this.AttachmentFiles != null)
                {
                    foreach (AttachmentFile current in this.AttachmentFiles)
                    {
                        if (current.IsFile)
                        {
                            setting.attachments.Add(current);
                        }
                        else
                        {
                            // Directory.GetFiles throws if the folder is missing, which aborts
                            // building the setting.
                            string[] files = System.IO.Directory.GetFiles(current.FilePath);
                            for (int i = 0; i < files.Length; i++)
                            {
                                string filePath = files[i];
                                setting.attachments.Add(new AttachmentFile(filePath, true));
                            }
                        }
                    }
                }
                if (this.AttachmentExportFile && exportFile != null)
                {
                    setting.attachments.Add(new AttachmentFile(exportFile, true));
                }
                // The script result is split on commas only, and each piece is used as a path as
                // it stands.
                if (!string.IsNullOrWhiteSpace(attactmentFileScript))
                {
                    string[] array = attactmentFileScript.Split(new char[]
                    {
                        ','
                    });
                    for (int i = 0; i < array.Length; i++)
                    {
                        string filePath = array[i];
                        setting.attachments.Add(new AttachmentFile(filePath, true));
                    }
                }
                return setting;
            }
        }
        /// <summary>
        /// Data carrier passed to SendMailService. Id is the trigger's Id, and par holds the script
        /// parameters or null.
        /// </summary>
        public class SendMailSetting
        {
            public string subject;
            public string body;
            public string to;
            public string from;
            public string smpt;
            public int port;
            public int security;
            public string user;
            public string pass;
            public string sendStatus;
            public object[] par;
            public List<AttachmentFile> attachments;
            public Guid Id;
            /// <summary>
            /// Splits the recipient text on commas and newlines, trims each piece and keeps only
            /// those that pass Util.IsEmail. Invalid pieces are dropped rather than failing the
            /// call. Example: three pieces where one is not an address give a list of two.
            /// </summary>
            public List<string> GetToMails()
            {
                List<string> list = new List<string>();
                string[] array = this.to.Split(new char[]
                {
                    ',',
                    '\n'
                });
                for (int i = 0; i < array.Length; i++)
                {
                    string text = array[i];
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        if (Util.IsEmail(text.Trim()))
                        {
                            list.Add(text.Trim());
                        }
                    }
                }
                return list;
            }
        }
        /// <summary>
        /// Runs stage 1 (query start) triggers in list order; no trigger gets a row list or a row
        /// at this stage. customQueryFilter is passed by reference down to
        /// ExecuteTriggerCSharpScript, so a script here can create or fill the filter that the
        /// caller then uses.
        /// </summary>
        public void ExecuteBefore(QueryViewModel query, QueryServiceInfomation queryService, ExecTriggerData data, ref CustomQueryFilter customQueryFilter)
        {
            if (this.Triggers == null || this.Triggers.Count == 0)
            {
                return;
            }
            foreach (TriggerInfoModel current in Triggers)
            {
                if (current.IsEnable && current.TriggerTime == 1)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger query start: " + current.TriggerName, new object[0]));
                    switch (current.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            this.ExecuteTriggerApi(current, query, queryService, data, null, null);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            this.ExecuteTriggerCSharpScript(current, query, queryService, data, null, ref customQueryFilter, null);
                            break;
                        case TriggerTypeEnum.File:
                            this.ExecuteTriggerFile(current, query, data, null);
                            break;
                        case TriggerTypeEnum.SendMail:
                            this.ExecuteTriggerSendMail(current, query, queryService, data, null, null);
                            break;
                    }
                    // Logged only when the trigger returns. A trigger that rethrows under
                    // StopIfError skips this line and the rest of the list.
                    query.AddLog(LogItem.Normal("----- Execute trigger query start done!", new object[0]));
                }
            }
        }
        /// <summary>
        /// Runs stage 3 (before syncing) triggers with the full row list. The filter parameter is
        /// not ref here, so a script can change fields of an existing filter, but a filter it
        /// creates is lost when this method returns. A C# script at this stage that uses data.items
        /// can rewrite allData through UpdateAllData.
        /// </summary>
        public void ExecuteBeforeSyncing(QueryViewModel query, QueryServiceInfomation queryService, object data, object allData, CustomQueryFilter customQueryFilter)
        {
            if (this.Triggers == null || this.Triggers.Count == 0)
            {
                return;
            }
            foreach (TriggerInfoModel current in this.Triggers)
            {
                if (current.IsEnable && current.TriggerTime == 3)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger before syncing: " + current.TriggerName, new object[0]));
                    switch (current.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            this.ExecuteTriggerApi(current, query, queryService, data, allData, null);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            this.ExecuteTriggerCSharpScript(current, query, queryService, data, allData, ref customQueryFilter, null);
                            break;
                        case TriggerTypeEnum.File:
                            this.ExecuteTriggerFile(current, query, data, null);
                            break;
                        case TriggerTypeEnum.SendMail:
                            this.ExecuteTriggerSendMail(current, query, queryService, data, allData, null);
                            break;
                    }
                    query.AddLog(LogItem.Normal("----- Execute trigger before syncing done!", new object[0]));
                }
            }
        }
        /// <summary>
        /// Runs stage 4 (after syncing) triggers with the full row list. Rows handed to scripts at
        /// this stage carry src_ and dst_ keys.
        /// </summary>
        public void ExecuteAfterSyncing(QueryViewModel query, QueryServiceInfomation queryService, object data, object allData, CustomQueryFilter customQueryFilter)
        {
            if (this.Triggers == null || this.Triggers.Count == 0)
            {
                return;
            }
            foreach (TriggerInfoModel current in Triggers)
            {
                if (current.IsEnable && current.TriggerTime == 4)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger after syncing: " + current.TriggerName, new object[0]));
                    switch (current.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            this.ExecuteTriggerApi(current, query, queryService, data, allData, null);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            this.ExecuteTriggerCSharpScript(current, query, queryService, data, allData, ref customQueryFilter, null);
                            break;
                        case TriggerTypeEnum.File:
                            this.ExecuteTriggerFile(current, query, data, null);
                            break;
                        case TriggerTypeEnum.SendMail:
                            this.ExecuteTriggerSendMail(current, query, queryService, data, allData, null);
                            break;
                    }
                    query.AddLog(LogItem.Normal("----- Execute trigger after syncing done!", new object[0]));
                }
            }
        }
        /// <summary>
        /// Runs stage 5 triggers for one synced row. API and File triggers get null data here, so
        /// token, URL, export-path and response placeholders stay unreplaced for them; C# script
        /// and mail triggers get triggerData. A C# script that returns an ExpandoObject writes its
        /// values back into the row.
        /// </summary>
        public void ExecuteEachItem(QueryViewModel query, QueryServiceInfomation queryService, QueryServiceInfomation.RowInfo rowInfo, ExecTriggerData triggerData)
        {
            if (this.Triggers == null || this.Triggers.Count == 0)
            {
                return;
            }
            // A fresh null filter for each row; whatever a script puts in it is dropped after this
            // row.
            CustomQueryFilter customQueryFilter = null;
            foreach (TriggerInfoModel current in Triggers)
            {
                if (current.IsEnable && current.TriggerTime == 5)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger each item sync: " + current.TriggerName, new object[0]));
                    switch (current.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            this.ExecuteTriggerApi(current, query, queryService, null, null, rowInfo);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            this.ExecuteTriggerCSharpScript(current, query, queryService, triggerData, null, ref customQueryFilter, rowInfo);
                            break;
                        case TriggerTypeEnum.File:
                            this.ExecuteTriggerFile(current, query, null, rowInfo);
                            break;
                        case TriggerTypeEnum.SendMail:
                            this.ExecuteTriggerSendMail(current, query, queryService, triggerData, null, rowInfo);
                            break;
                    }
                    query.AddLog(LogItem.Normal("-----  Execute trigger each item sync done!", new object[0]));
                }
            }
        }
        /// <summary>
        /// Runs stage 7 triggers, passing the trigger data and the row, which may be null, to each
        /// kind.
        /// </summary>
        public void ExecuteWhenError(QueryViewModel query, QueryServiceInfomation queryService, ExecTriggerData triggerData, QueryServiceInfomation.RowInfo rowInfo)
        {
            if (this.Triggers == null || this.Triggers.Count == 0)
            {
                return;
            }
            CustomQueryFilter customQueryFilter = null;
            foreach (TriggerInfoModel current in Triggers)
            {
                if (current.IsEnable && current.TriggerTime == 7)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger when an error: " + current.TriggerName, new object[0]));
                    switch (current.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            this.ExecuteTriggerApi(current, query, queryService, triggerData, null, rowInfo);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            this.ExecuteTriggerCSharpScript(current, query, queryService, triggerData, null, ref customQueryFilter, rowInfo);
                            break;
                        case TriggerTypeEnum.File:
                            this.ExecuteTriggerFile(current, query, triggerData, rowInfo);
                            break;
                        case TriggerTypeEnum.SendMail:
                            this.ExecuteTriggerSendMail(current, query, queryService, triggerData, null, rowInfo);
                            break;
                    }
                    query.AddLog(LogItem.Normal("-----  Execute trigger when an error done!", new object[0]));
                }
            }
        }
        /// <summary>
        /// Runs stage 6 triggers in the same way as ExecuteWhenError; both write the same log text.
        /// </summary>
        public void ExecuteWhenDataError(QueryViewModel query, QueryServiceInfomation queryService, ExecTriggerData triggerData, QueryServiceInfomation.RowInfo rowInfo)
        {
            if (this.Triggers == null || this.Triggers.Count == 0)
            {
                return;
            }
            CustomQueryFilter customQueryFilter = null;
            foreach (TriggerInfoModel current in Triggers)
            {
                if (current.IsEnable && current.TriggerTime == 6)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger when an error: " + current.TriggerName, new object[0]));
                    switch (current.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            this.ExecuteTriggerApi(current, query, queryService, triggerData, null, rowInfo);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            this.ExecuteTriggerCSharpScript(current, query, queryService, triggerData, null, ref customQueryFilter, rowInfo);
                            break;
                        case TriggerTypeEnum.File:
                            this.ExecuteTriggerFile(current, query, triggerData, rowInfo);
                            break;
                        case TriggerTypeEnum.SendMail:
                            this.ExecuteTriggerSendMail(current, query, queryService, triggerData, null, rowInfo);
                            break;
                    }
                    query.AddLog(LogItem.Normal("-----  Execute trigger when an error done!", new object[0]));
                }
            }
        }
        /// <summary>
        /// Runs stage 8 triggers with the trigger data and no rows. The filter is passed by value,
        /// as in ExecuteBeforeSyncing.
        /// </summary>
        public void ExecuteSyncFolder(QueryViewModel query, QueryServiceInfomation queryService, ExecTriggerData triggerData, CustomQueryFilter customQueryFilter)
        {
            if (this.Triggers == null || this.Triggers.Count == 0)
            {
                return;
            }
            foreach (TriggerInfoModel current in Triggers)
            {
                if (current.IsEnable && current.TriggerTime == 8)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger sync folder: " + current.TriggerName, new object[0]));
                    switch (current.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            this.ExecuteTriggerApi(current, query, queryService, triggerData, null, null);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            this.ExecuteTriggerCSharpScript(current, query, queryService, triggerData, null, ref customQueryFilter, null);
                            break;
                        case TriggerTypeEnum.File:
                            this.ExecuteTriggerFile(current, query, triggerData, null);
                            break;
                        case TriggerTypeEnum.SendMail:
                            this.ExecuteTriggerSendMail(current, query, queryService, triggerData, null, null);
                            break;
                    }
                    query.AddLog(LogItem.Normal("-----  Execute trigger sync folder done!", new object[0]));
                }
            }
        }
        /// <summary>
        /// Runs stage 2 (query finished) triggers with the full row list, which may be null.
        /// </summary>
        public void ExecuteAfter(QueryViewModel query, QueryServiceInfomation queryService, object data, object allData, CustomQueryFilter customQueryFilter)
        {
            if (this.Triggers == null || this.Triggers.Count == 0)
            {
                return;
            }
            foreach (TriggerInfoModel current in Triggers)
            {
                if (current.IsEnable && current.TriggerTime == 2)
                {
                    query.AddLog(LogItem.Normal("----- Execute trigger query finished: " + current.TriggerName, new object[0]));
                    switch (current.TriggerType)
                    {
                        case TriggerTypeEnum.API:
                            this.ExecuteTriggerApi(current, query, queryService, data, allData, null);
                            break;
                        case TriggerTypeEnum.CSharpScript:
                            this.ExecuteTriggerCSharpScript(current, query, queryService, data, allData, ref customQueryFilter, null);
                            break;
                        case TriggerTypeEnum.File:
                            this.ExecuteTriggerFile(current, query, data, null);
                            break;
                        case TriggerTypeEnum.SendMail:
                            this.ExecuteTriggerSendMail(current, query, queryService, data, allData, null);
                            break;
                    }
                    query.AddLog(LogItem.Normal("-----  Execute trigger query finished done!", new object[0]));
                }
            }
        }

        /// <summary>
        /// Pre-scan before a run. It returns true when any enabled trigger is at a stage other than
        /// 1 and 5, and sets one output flag per stage that has an enabled trigger.
        /// isNeedStorageAllData is set when a stage 2 or 4 trigger's text passes the tests below.
        /// hasGetConnectionString is set when API or mail send-status text at stage 2, 4 or 5
        /// contains "data". The tests are plain substring checks, so a send status reading
        /// "metadata" also counts.
        /// </summary>
        public bool IsNeedGetTriggerData(out bool isNeedStorageAllData, out bool hasTriggerEachItem, out bool hasTriggerBeforeSyncing, out bool hasTriggerAfterSyncing, out bool hasTriggerStartQuery, out bool hasTriggerCatchDataErr, out bool hasTriggerCatchAllErr, out bool hasTriggerFinish, out bool hasGetConnectionString, out bool hasTriggerSyncFolder)
        {
            // All outputs are cleared first, so they hold false when the method returns early on
            // an empty list.
            isNeedStorageAllData = false;
            hasTriggerEachItem = false;
            hasTriggerBeforeSyncing = false;
            hasTriggerAfterSyncing = false;
            hasTriggerStartQuery = false;
            hasTriggerCatchDataErr = false;
            hasTriggerCatchAllErr = false;
            hasTriggerFinish = false;
            hasGetConnectionString = false;
            hasTriggerSyncFolder = false;
            if (this.Triggers == null || this.Triggers.Count == 0)
            {
                return false;
            }
            bool result = false;
            foreach (TriggerInfoModel current in Triggers)
            {
                if (current.IsEnable && current.TriggerTime != 1 && current.TriggerTime != 5)
                {
                    result = true;
                }
                // A C# script counts only at stage 4 and only when it mentions data.items; a stage
                // 3 script is not checked here.
                if (current.IsEnable && current.TriggerTime == 4 && current.TriggerType == TriggerTypeEnum.CSharpScript && current.TriggerCSharpScript != null && current.TriggerCSharpScript.Content != null && current.TriggerCSharpScript.Content.Contains("data.items"))
                {
                    isNeedStorageAllData = true;
                }
                // For mail recipients and body, text counts when it contains both "data" and
                // "return "; the send-status text needs only "data".
                if ((current.IsEnable && current.TriggerTime == 4 || (current.IsEnable && current.TriggerTime == 2)) && current.TriggerType == TriggerTypeEnum.SendMail && current.TriggerSendMail != null && current.TriggerSendMail.ToMails != null && current.TriggerSendMail.ToMails.Contains("data") && current.TriggerSendMail.ToMails.Contains("return "))
                {
                    isNeedStorageAllData = true;
                }
                if ((current.IsEnable && current.TriggerTime == 4 || (current.IsEnable && current.TriggerTime == 2)) && current.TriggerType == TriggerTypeEnum.SendMail && current.TriggerSendMail != null && current.TriggerSendMail.Body != null && current.TriggerSendMail.Body.Contains("data") && current.TriggerSendMail.Body.Contains("return "))
                {
                    isNeedStorageAllData = true;
                }
                if ((current.IsEnable && current.TriggerTime == 4 || (current.IsEnable && current.TriggerTime == 2)) && current.TriggerType == TriggerTypeEnum.SendMail && current.TriggerSendMail != null && current.TriggerSendMail.SendStatus != null && current.TriggerSendMail.SendStatus.Contains("data"))
                {
                    isNeedStorageAllData = true;
                }
                if ((current.IsEnable && current.TriggerTime == 4 || (current.IsEnable && current.TriggerTime == 2 || (current.IsEnable && current.TriggerTime == 5))) && current.TriggerType == TriggerTypeEnum.SendMail && current.TriggerSendMail != null && current.TriggerSendMail.SendStatus != null && current.TriggerSendMail.SendStatus.Contains("data"))
                {
                    hasGetConnectionString = true;
                }
                // An API body counts when it contains "throw new " or "return ", without any check
                // for "data".
                if ((current.IsEnable && current.TriggerTime == 4 || (current.IsEnable && current.TriggerTime == 2)) && current.TriggerType == TriggerTypeEnum.API && current.TriggerApi != null && current.TriggerApi.Body != null && (current.TriggerApi.Body.Contains("throw new ") || current.TriggerApi.Body.Contains("return ")))
                {
                    isNeedStorageAllData = true;
                }
                if ((current.IsEnable && current.TriggerTime == 4 || (current.IsEnable && current.TriggerTime == 2)) && current.TriggerType == TriggerTypeEnum.API && current.TriggerApi != null && current.TriggerApi.SendStatus != null && current.TriggerApi.SendStatus.Contains("data"))
                {
                    isNeedStorageAllData = true;
                }
                if ((current.IsEnable && current.TriggerTime == 4 || (current.IsEnable && current.TriggerTime == 2 || (current.IsEnable && current.TriggerTime == 5))) && current.TriggerType == TriggerTypeEnum.API && current.TriggerApi != null && current.TriggerApi.SendStatus != null && current.TriggerApi.SendStatus.Contains("data"))
                {
                    hasGetConnectionString = true;
                }
                if (current.IsEnable && current.TriggerTime == 5)
                {
                    hasTriggerEachItem = true;
                }
                if (current.IsEnable && current.TriggerTime == 3)
                {
                    hasTriggerBeforeSyncing = true;
                }
                if (current.IsEnable && current.TriggerTime == 4)
                {
                    hasTriggerAfterSyncing = true;
                }
                if (current.IsEnable && current.TriggerTime == 1)
                {
                    hasTriggerStartQuery = true;
                }
                if (current.IsEnable && current.TriggerTime == 6)
                {
                    hasTriggerCatchDataErr = true;
                }
                if (current.IsEnable && current.TriggerTime == 7)
                {
                    hasTriggerCatchAllErr = true;
                }
                if (current.IsEnable && current.TriggerTime == 2)
                {
                    hasTriggerFinish = true;
                }
                if (current.IsEnable && current.TriggerTime == 8)
                {
                    hasTriggerSyncFolder = true;
                }
            }
            return result;
        }
        /// <summary>
        /// Sends one mail for a trigger. Placeholders are replaced first. Then the recipients and
        /// body are each run as C# script when they contain "data" and "return ", and a non-null
        /// result's text replaces them. The attachment script runs whenever it is non-blank. The
        /// parameters go to SendMailService only when the send-status text mentions "data". The
        /// four branches below differ only in their guard and run the same steps.
        /// </summary>
        private void ExecuteTriggerSendMail(TriggerInfoModel trigger, QueryViewModel query, QueryServiceInfomation queryService, object data, object allData, QueryServiceInfomation.RowInfo rowInfo = null)
        {
            try
            {
                TriggerSendMailModel triggerSendMail = trigger.TriggerSendMail;
                // string.Copy throws on a null attachment script; the model starts it as an empty
                // string.
                string text = string.Copy(trigger.TriggerSendMail.AttactmentFileScript);
                string text2;
                string text3;
                string text4;
                string text5;
                // Outputs in order: subject, body, recipients, send status.
                triggerSendMail.Prepoprocess(data as ExecTriggerData, query.LastOrderValue, rowInfo, out text2, out text3, out text4, out text5);
                // One-element parameter array. It holds the per-row object when there is a row,
                // null when there is neither data nor an attachment script, and the whole-run
                // object otherwise.
                object[] par = new object[]
                {
                    (rowInfo != null) ? triggerSendMail.Prepoprocess(rowInfo, data) : ((data == null && string.IsNullOrWhiteSpace(text)) ? null : triggerSendMail.Prepoprocess2(trigger, data as ExecTriggerData, allData, query.LastOrderValue, null))
                };
                bool flag = false;
                if (allData != null && allData is List<SimpleColumnData[]> && ((text4.Contains("data") && text4.Contains("return ")) || (text3.Contains("data") && text3.Contains("return ")) || text5.Contains("data")))
                {
                    if (text4.Contains("data") && text4.Contains("return "))
                    {
                        object obj = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_tomail", text4, queryService, par);
                        if (obj != null)
                        {
                            text4 = obj.ToString();
                        }
                    }
                    if (text3.Contains("data") && text3.Contains("return "))
                    {
                        object obj = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_body", text3, queryService, par);
                        if (obj != null)
                        {
                            text3 = obj.ToString();
                        }
                    }
                    if (text5.Contains("data"))
                    {
                        flag = true;
                    }
                }
                else if (allData != null && allData is List<QueryServiceInfomation.RowInfo> && ((text4.Contains("data") && text4.Contains("return ")) || (text3.Contains("data") && text3.Contains("return ")) || text5.Contains("data")))
                {
                    if (text4.Contains("data") && text4.Contains("return "))
                    {
                        object obj2 = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_tomail", text4, queryService, par);
                        if (obj2 != null)
                        {
                            text4 = obj2.ToString();
                        }
                    }
                    if (text3.Contains("data") && text3.Contains("return "))
                    {
                        object obj2 = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_body", text3, queryService, par);
                        if (obj2 != null)
                        {
                            text3 = obj2.ToString();
                        }
                    }
                    if (text5.Contains("data"))
                    {
                        flag = true;
                    }
                }
                else if (rowInfo != null && ((text4.Contains("data") && text4.Contains("return ")) || (text3.Contains("data") && text3.Contains("return ")) || text5.Contains("data")))
                {
                    if (text4.Contains("data") && text4.Contains("return "))
                    {
                        object obj3 = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_tomail", text4, queryService, par);
                        if (obj3 != null)
                        {
                            text4 = obj3.ToString();
                        }
                    }
                    if (text3.Contains("data") && text3.Contains("return "))
                    {
                        object obj3 = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_body", text3, queryService, par);
                        if (obj3 != null)
                        {
                            text3 = obj3.ToString();
                        }
                    }
                    if (text5.Contains("data"))
                    {
                        flag = true;
                    }
                }
                else if ((text4 != null && text4.Contains("data") && text4.Contains("return ")) || (text3.Contains("data") && text3.Contains("return ")) || text5.Contains("data"))
                {
                    if (text4.Contains("data") && text4.Contains("return "))
                    {
                        object obj4 = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_tomail", text4, queryService, par);
                        if (obj4 != null)
                        {
                            text4 = obj4.ToString();
                        }
                    }
                    if (text3.Contains("data") && text3.Contains("return "))
                    {
                        object obj4 = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_body", text3, queryService, par);
                        if (obj4 != null)
                        {
                            text3 = obj4.ToString();
                        }
                    }
                    if (text5.Contains("data"))
                    {
                        flag = true;
                    }
                }
                // The attachment script's result text becomes the comma-separated path list that
                // ToSetting splits.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    object obj5 = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_attact", text, queryService, par);
                    if (obj5 != null)
                    {
                        text = obj5.ToString();
                    }
                }
                // Only an ExecTriggerData can supply an export file path to attach.
                ExecTriggerData execTriggerData = data as ExecTriggerData;
                // flag decides whether the script parameters are passed on with the send-status
                // text.
                SendMailService.Instance.SendAsync(triggerSendMail.ToSetting(trigger.Id, text2, text3, text4, execTriggerData != null ? execTriggerData.ExportFilePath : null, flag ? par : null, text5, text), query, queryService);
            }
            catch (Exception exception)
            {
                // Rethrowing stops the calling stage loop; otherwise the error is logged and the
                // next trigger runs.
                if (trigger.StopIfError)
                {
                    throw exception;
                }
                query.AddLog(LogItem.Error(exception));
            }
        }

        /// <summary>
        /// Calls the configured API for a trigger, replacing placeholders first. When a row list or
        /// a single row is available, a body containing "return " or "throw new " is run as C#
        /// script, and its result text becomes the body. A send-status text with "return ", "throw
        /// new " or "data" is then passed on together with the parameters. Example: ExecuteBefore
        /// passes neither rows nor a row, so a script-like body is sent as literal text.
        /// </summary>
        private void ExecuteTriggerApi(TriggerInfoModel trigger, QueryViewModel query, QueryServiceInfomation queryService, object data, object allData, QueryServiceInfomation.RowInfo rowInfo = null)
        {
            try
            {
                TriggerAPIModel triggerApi = trigger.TriggerApi;
                string apiUrl;
                string body;
                ObservableCollection<CustomApiHeaderModel> customApiHeaderList;
                string username;
                string password;
                triggerApi.Prepoprocess(data as ExecTriggerData, query.LastOrderValue, rowInfo, out apiUrl, out body, out customApiHeaderList, out username, out password);
                // flag marks the body as script; without a row list or a row it stays false.
                bool flag = (allData != null || rowInfo != null) && body != null && (body.Contains("return ") || body.Contains("throw new "));
                bool flag2 = (allData != null || rowInfo != null) && triggerApi.SendStatus != null && (triggerApi.SendStatus.Contains("return ") || triggerApi.SendStatus.Contains("throw new ") || triggerApi.SendStatus.Contains("data"));
                bool flag3 = flag2;
                object[] par = null;
                // The parameter array is built only when one of the scripts will use it.
                if (flag || flag3)
                {
                    par = new object[]
                    {
                        (rowInfo != null) ? triggerApi.Prepoprocess(rowInfo, data) : triggerApi.Prepoprocess2(trigger, data as ExecTriggerData, allData, query.LastOrderValue, null)
                    };
                }
                if (flag)
                {
                    object obj = CSharpScriptEngine.ExecuteTriggerMail(trigger.Id.ToString() + "_api", body, queryService, par);
                    if (obj != null)
                    {
                        body = obj.ToString();
                    }
                }
                // ApiHelper.Execute receives the prepared request pieces, the token settings and
                // the method and content codes. Its log messages are forwarded to the query log.
                ApiHelper.Execute(trigger.Id, queryService, apiUrl, triggerApi.ApiGetTokenAddress, customApiHeaderList, body, username, password, triggerApi.ApiUserNameField, triggerApi.ApiPasswordField, triggerApi.HttpContentType, triggerApi.HttpContentEncoding, triggerApi.Method, delegate(string msg, LogTypeEnum logType)
				{
					query.AddLog(LogItem.Log(msg, logType));
				}, flag3 ? par : null, flag3 ? triggerApi.SendStatus : null);
            }
            catch (Exception exception)
            {
                if (trigger.StopIfError)
                {
                    throw exception;
                }
                query.AddLog(LogItem.Error(exception));
            }
        }


        /// <summary>
        /// Runs a trigger's C# script and acts on its result; the checks run in order and the first
        /// match wins. A before-syncing item list rewrites allData, and an each-item ExpandoObject
        /// updates the row. A non-list result whose text contains one of four marker strings is
        /// read as CustomQueryFilter JSON to resume the query, run another query, merge filter
        /// fields, or set file settings. Any other non-null result is logged.
        /// </summary>
        private void ExecuteTriggerCSharpScript(TriggerInfoModel trigger, QueryViewModel query, QueryServiceInfomation queryService, object data, object allData, ref CustomQueryFilter customQueryFilter, QueryServiceInfomation.RowInfo rowInfo = null)
        {
            try
            {
                // The parameter is the per-row object when there is a row, null when there is no
                // data, and otherwise the whole-run object with the current filter.
                object[] par = new object[]
                {
                    (rowInfo != null) ? trigger.TriggerCSharpScript.Prepoprocess(rowInfo, data) : ((data == null) ? null : trigger.TriggerCSharpScript.Prepoprocess(trigger, data as ExecTriggerData, allData, query.LastOrderValue, customQueryFilter))
                };
                object ret = CSharpScriptEngine.ExecuteTrigger(trigger, queryService, trigger.TriggerCSharpScript.Content, par);
                // Stage 3, a script that uses data.items and a list result: the list replaces
                // allData's rows through UpdateAllData.
                if (trigger.TriggerTime == 3 && trigger.TriggerCSharpScript.Content.Contains("data.items") && par[0] != null && ((dynamic)par[0]).items != null && ret != null && ret is List<object>)
                {
                    this.UpdateAllData(allData, ret);
                }
                else if (trigger.TriggerTime == 5 && par[0] != null && ret != null && ret is ExpandoObject)
                {
                    // Stage 5 with an ExpandoObject result: its src_ and dst_ keys are written
                    // into the current row.
                    this.UpdateRowInfo(rowInfo, ret);
                }
                else if (ret != null && !(ret is System.Collections.IList) && ret.ToString().Contains("sddfsdfdfsdfsdf"))
                {
                    // First marker: resume this query with the filter in the result, where
                    // SleepTime is in milliseconds. Above 3000, the wait runs on the calling
                    // thread in one-second steps, showing a countdown and giving up if the query
                    // stops. At 3000 or below, the wait runs on a new thread.
                    CustomQueryFilter resumeQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(ret.ToString());
                    if (resumeQuery.SleepTime > 3000)
                    {
                        query.AddLog(LogItem.Info("Query resume after " + (resumeQuery.SleepTime / 1000).ToString() + " seconds", new object[0]));
                        query.UpdateQueryStatusText(string.Format("Query resume after {0} seconds", resumeQuery.SleepTime / 1000), false, false);
                        // The do-while runs until SleepTime drops below 0, so starting from 10000
                        // it takes eleven one-second sleeps. The status text shows whole seconds
                        // through integer division.
                        do
                        {
                            Thread.Sleep(1000);
                            if (query.IsStoping || !query.IsSyncing)
                            {
                                break;
                            }
                            resumeQuery.SleepTime -= 1000;
                            query.UpdateQueryStatusText(string.Format("Query resume after {0} seconds...", resumeQuery.SleepTime / 1000), false, false);
                        }
                        while (resumeQuery.SleepTime >= 0);
                        // When the countdown ended because the query stopped, nothing is
                        // restarted.
                        if (query.IsStoping || !query.IsSyncing)
                        {
                            query.AddLog(LogItem.Info("Query has stopped!", new object[0]));
                        }
                        else
                        {
                            // A background thread waits for the current run to finish, since
                            // RunQueryById is called only after IsSyncing turns false.
                            new Thread(delegate ()
                            {
                                while (query.IsSyncing)
                                {
                                    Thread.Sleep(1000);
                                    query.UpdateQueryStatusText("Wait for query stoped...", false, false);
                                }
                                Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                            })
                            {
                                IsBackground = true
                            }.Start();
                        }
                    }
                    else
                    {
                        new Thread(delegate ()
                        {
                            // The delay is raised to at least 3000 ms, so this path waits three
                            // seconds or more.
                            if (resumeQuery.SleepTime < 3000)
                            {
                                resumeQuery.SleepTime = 3000;
                            }
                            query.AddLog(LogItem.Info("Query resume after " + (resumeQuery.SleepTime / 1000).ToString() + " seconds, click here if you want to stop", new object[0]));
                            Thread.Sleep(resumeQuery.SleepTime);
                            // The wait for the current run ends when syncing stops or when
                            // IsNeedStopAutoResumeQuery is set. The query is started again in both
                            // cases.
                            while (query.IsSyncing && !query.IsNeedStopAutoResumeQuery)
                            {
                                Thread.Sleep(1000);
                                query.UpdateQueryStatusText("Wait for query stopped...", false, false);
                            }
                            Global.LayoutViewModel.RunQueryById(query.Query.Id, resumeQuery);
                        }).Start();
                    }
                }
                else if (ret != null && !(ret is System.Collections.IList) && ret.ToString().Contains("hjkdfgdetercvgd"))
                {
                    // Second marker: run the query named in the result after SleepTime. A null
                    // name is looked up as an empty string.
                    CustomQueryFilter runQuery = JsonConvert.DeserializeObject<CustomQueryFilter>(ret.ToString());
                    QueryViewModel query2 = Global.LayoutViewModel.FindQueryByName(runQuery.QueryName ?? "");
                    if (query2 != null)
                    {
                        // The target query is started on a new thread after at least three
                        // seconds; the current run continues meanwhile.
                        new Thread(delegate ()
                        {
                            if (runQuery.SleepTime < 3000)
                            {
                                runQuery.SleepTime = 3000;
                            }
                            query.AddLog(LogItem.Info("Run query " + query2.Query.Name + " after " + (runQuery.SleepTime / 1000).ToString() + " seconds, click here if you want to stop", new object[0]));
                            Thread.Sleep(runQuery.SleepTime);
                            Global.LayoutViewModel.RunQueryById(query2.Query.Id, runQuery);
                        }).Start();
                    }
                    else
                    {
                        // When no query has that name, the result is logged like an ordinary
                        // result.
                        query.AddLog(LogItem.Success("CSharp script result: " + ret.ToString(), new object[0]));
                    }
                }
                else if (ret != null && !(ret is System.Collections.IList) && ret.ToString().Contains("custsdf3bgnbg"))
                {
                    // Third marker: merge the result's filter fields into customQueryFilter,
                    // creating it when null. Only non-empty fields overwrite, so fields set by an
                    // earlier trigger stay unless this result gives new values. Example: an
                    // earlier CustomQuery "Q" plus a result with only CustomBody "B" leaves both
                    // set.
                    if (customQueryFilter == null)
                    {
                        customQueryFilter = new CustomQueryFilter();
                    }
                    CustomQueryFilter filter = JsonConvert.DeserializeObject<CustomQueryFilter>(ret.ToString());
                    if (!string.IsNullOrEmpty(filter.CustomQuery))
                    {
                        customQueryFilter.CustomQuery = filter.CustomQuery;
                    }
                    if (!string.IsNullOrEmpty(filter.CustomBody))
                    {
                        customQueryFilter.CustomBody = filter.CustomBody;
                    }
                    if (!string.IsNullOrEmpty(filter.ApiUrl))
                    {
                        customQueryFilter.ApiUrl = filter.ApiUrl;
                    }
                    if (!string.IsNullOrEmpty(filter.File))
                    {
                        customQueryFilter.File = filter.File;
                    }
                    if (!string.IsNullOrEmpty(filter.CallerId))
                    {
                        customQueryFilter.CallerId = filter.CallerId;
                    }
                    if (!string.IsNullOrEmpty(filter.QueryName))
                    {
                        customQueryFilter.QueryName = filter.QueryName;
                    }
                    query.AddLog(LogItem.Success("CSharp script result: " + ret.ToString(), new object[0]));
                }
                else if (ret != null && !(ret is System.Collections.IList) && ret.ToString().Contains("syddfdg345g"))
                {
                    // Fourth marker: Files and AddFileNameField are copied as they are, including
                    // null or default values when the result omits them.
                    if (customQueryFilter == null)
                    {
                        customQueryFilter = new CustomQueryFilter();
                    }
                    CustomQueryFilter setFiles = JsonConvert.DeserializeObject<CustomQueryFilter>(ret.ToString());
                    customQueryFilter.Files = setFiles.Files;
                    customQueryFilter.AddFileNameField = setFiles.AddFileNameField;
                }
                else if (ret != null)
                {
                    // Any other non-null result is only logged.
                    query.AddLog(LogItem.Success("CSharp script result: " + ret.ToString(), new object[0]));
                }
            }
            catch (Exception exception)
            {
                if (trigger.StopIfError)
                {
                    throw exception;
                }
                query.AddLog(LogItem.Error(exception));
            }
        }

        /// <summary>
        /// Writes a stage 5 script's returned values into the row. A key equal to "src_" plus a
        /// column name sets that column's SQL value, and a key equal to "dst_" plus a field's text
        /// sets its destination value. Keys matching nothing are ignored, and columns not named
        /// keep their values. Example: a result holding src_Price = 10 sets only the Price column's
        /// SQL value.
        /// </summary>
        private void UpdateRowInfo(QueryServiceInfomation.RowInfo rowInfo, object ret)
        {
            IDictionary<string, object> dictionary = ret as IDictionary<string, object>;
            foreach (string current in dictionary.Keys)
            {
                object value = dictionary[current];
                ColumnDataObj columnDataObj = Array.Find(rowInfo.ColumnDatas, delegate(ColumnDataObj x)
                {
                    return "src_" + x.D.SQLColumnName == current;
                });
                if (columnDataObj != null)
                {
                    columnDataObj.SQLDataValue = value;
                }
                ColumnDataObj columnDataObj2 = Array.Find(rowInfo.ColumnDatas, delegate(ColumnDataObj x)
                {
                    return "dst_" + x.D.SelectedFieldItemText == current;
                });
                if (columnDataObj2 != null)
                {
                    columnDataObj2.MongoDataValue = value;
                }
            }
        }
        /// <summary>
        /// Applies a stage 3 script's returned item list to allData. Items with "__id__1s" update
        /// the row with that number; items without it become new rows shaped like the first
        /// existing row. Afterwards, numbered rows whose number did not come back are removed.
        /// Example: rows 1, 2 and 3 with items for 1 and 3 plus one unnumbered item leave rows 1
        /// and 3 updated, row 2 removed and one row appended.
        /// </summary>
        private void UpdateAllData(object allData, object ret)
        {
            List<QueryServiceInfomation.RowInfo> ll = allData as List<QueryServiceInfomation.RowInfo>;
            List<object> list = ret as List<object>;
            SortedSet<uint> sortedSet = new SortedSet<uint>();
            foreach (object current in list)
            {
                IDictionary<string, object> dictionary = current as IDictionary<string, object>;
                if (!dictionary.ContainsKey("__id__1s"))
                {
                    // With no existing row there is no shape to copy, so unnumbered items are
                    // dropped.
                    if (ll.Count > 0)
                    {
                        QueryServiceInfomation.RowInfo rowInfo = ll[0];
                        // The new row copies the first row's flags and group values. Only its SQL
                        // values come from the item, looked up by raw column name, and columns
                        // missing from the item get null.
                        QueryServiceInfomation.RowInfo rowInfo2 = new QueryServiceInfomation.RowInfo(rowInfo.ColumnDatas.Length);
                        rowInfo2.HasColumnConverter = rowInfo.HasColumnConverter;
                        rowInfo2.HasInsertField = rowInfo.HasInsertField;
                        rowInfo2.HasUpdateField = rowInfo.HasUpdateField;
                        rowInfo2.GroupValue = rowInfo.GroupValue;
                        rowInfo2.GroupValue2 = rowInfo.GroupValue2;
                        rowInfo2.IsNeedUpdateDelted = rowInfo.IsNeedUpdateDelted;
                        short num = 0;
                        ColumnDataObj[] columnDatas = rowInfo.ColumnDatas;
                        for (int i = 0; i < columnDatas.Length; i++)
                        {
                            ColumnDataObj columnDataObj = columnDatas[i];
                            ColumnDataObj columnDataObj2 = new ColumnDataObj(columnDataObj.D);
                            if (dictionary.ContainsKey(columnDataObj2.D.SQLColumnName))
                            {
                                columnDataObj2.SQLDataValue = dictionary[columnDataObj2.D.SQLColumnName];
                            }
                            else
                            {
                                columnDataObj2.SQLDataValue = null;
                            }
                            rowInfo2.ColumnDatas[(int)num] = columnDataObj2;
                            num = (short)(num + 1);
                        }
                        ll.Add(rowInfo2);
                    }
                }
                else
                {
                    // Unboxing needs the stored value to be a uint, which GetRows writes. A script
                    // that replaces it with another numeric type makes this cast throw.
                    uint rowid = (uint)dictionary["__id__1s"];
                    QueryServiceInfomation.RowInfo rowInfo3 = ll.Find((QueryServiceInfomation.RowInfo x) => x._RowId == rowid);
                    ColumnDataObj[] columnDatas = rowInfo3.ColumnDatas;
                    for (int i = 0; i < columnDatas.Length; i++)
                    {
                        ColumnDataObj columnDataObj3 = columnDatas[i];
                        // Columns absent from the returned item are set to null, so a script must
                        // return every column it wants to keep.
                        if (dictionary.ContainsKey(columnDataObj3.D.SQLColumnName))
                        {
                            columnDataObj3.SQLDataValue = dictionary[columnDataObj3.D.SQLColumnName];
                        }
                        else
                        {
                            columnDataObj3.SQLDataValue = null;
                        }
                    }
                    // Records which numbered rows came back.
                    sortedSet.Add(rowid);
                }
            }
            List<QueryServiceInfomation.RowInfo> list2 = null;
            foreach (QueryServiceInfomation.RowInfo current2 in ll)
            {
                // Rows with _RowId 0 are never removed here.
                if (current2._RowId != 0u && !sortedSet.Contains(current2._RowId))
                {
                    if (list2 == null)
                    {
                        list2 = new List<QueryServiceInfomation.RowInfo>();
                    }
                    list2.Add(current2);
                }
            }
            // Removal happens after the scan because removing from ll inside its own foreach would
            // throw.
            if (list2 != null)
            {
                foreach (QueryServiceInfomation.RowInfo current3 in list2)
                {
                    ll.Remove(current3);
                }
            }
        }
        /// <summary>
        /// Starts the trigger's program. A .bat file, detected case-insensitively, runs through
        /// cmd.exe /c with its path in quotes; anything else is started directly. Example:
        /// "C:\Tools\run.BAT" with Args "[orderValue]" and order value 5 gives cmd.exe with /c
        /// "C:\Tools\run.BAT" 5. There is no catch here, so failures reach the stage method
        /// regardless of StopIfError.
        /// </summary>
        private void ExecuteTriggerFile(TriggerInfoModel trigger, QueryViewModel query, object data, QueryServiceInfomation.RowInfo rowInfo = null)
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            // The program runs in its own folder; an empty path makes FileInfo throw here.
            processStartInfo.WorkingDirectory = new System.IO.FileInfo(trigger.TriggerFile.FilePath).Directory.FullName;
            string text = trigger.TriggerFile.Prepoprocess(data as ExecTriggerData, query.LastOrderValue, rowInfo);
            if (trigger.TriggerFile.FilePath.ToLower().EndsWith(".bat"))
            {
                processStartInfo.FileName = "cmd.exe";
                processStartInfo.Arguments = "/c \"" + trigger.TriggerFile.FilePath + "\"";
                if (!string.IsNullOrWhiteSpace(text))
                {
                    processStartInfo.Arguments = processStartInfo.Arguments + " " + text;
                }
            }
            else
            {
                processStartInfo.FileName = trigger.TriggerFile.FilePath;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    processStartInfo.Arguments = text;
                }
            }
            // UseShellExecute false starts the file directly as a process. ProcessStartInfo
            // requires this setting when a UserName is set below.
            processStartInfo.UseShellExecute = false;
            processStartInfo.CreateNoWindow = trigger.TriggerFile.RunWithoutWindows;
            if (trigger.TriggerFile.RunWithoutWindows)
            {
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            }
            if (trigger.TriggerFile.RunAsAdministrator)
            {
                processStartInfo.Verb = "runas";
            }
            // Alternate credentials are used only when both the user name and the password are
            // non-blank; the domain is optional.
            if (!string.IsNullOrWhiteSpace(trigger.TriggerFile.UserName) && !string.IsNullOrWhiteSpace(trigger.TriggerFile.PassWord))
            {
                // ProcessStartInfo.Password takes a SecureString, so the stored password is copied
                // into one character by character.
                SecureString secureString = new SecureString();
                if (!string.IsNullOrWhiteSpace(trigger.TriggerFile.Domain))
                {
                    processStartInfo.Domain = trigger.TriggerFile.Domain;
                }
                processStartInfo.UserName = trigger.TriggerFile.UserName;
                string passWord = trigger.TriggerFile.PassWord;
                for (int i = 0; i < passWord.Length; i++)
                {
                    secureString.AppendChar(passWord[i]);
                }
                passWord = null;
                processStartInfo.Password = secureString;
            }
            Process process = new Process();
            process.StartInfo = processStartInfo;
            process.Start();
            // With Asynchronous off, the calling stage blocks until the program exits.
            if (!trigger.TriggerFile.Asynchronous)
            {
                process.WaitForExit();
            }
        }
    }
}
