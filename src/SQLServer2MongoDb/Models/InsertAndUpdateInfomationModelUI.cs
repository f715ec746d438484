using Newtonsoft.Json;
using SQLServer2MongoDb.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// How a query writes its rows: the key fields that find an existing record
    /// (KeyColumnSelecteds), the priority fields that pick one of several
    /// (PriorityColumnSelecteds), the order column that lets each run read only newer rows, and
    /// the insert and update options. FieldList follows the checked columns of the mapping.
    /// </summary>
    public class InsertAndUpdateInfomationModelUI : ValidateBindableBase
    {
        #region private fields
        private bool _isNoneOrderColumn = true;
        private MappingColumnInfo _orderColumnSelected;
        private int _orderOperatorSelectedIndex;
        private bool _autoAddToQuery = true;
        private bool _isCurrentDate;
        private bool _isOrderByStartDay;
        private string _customWhereQuery;
        private string _customOrderQuery;
        private bool _isVisibleCustomOrderQuery;
        private List<ComboboxItemMT<string>> _keyColumnSelecteds = new List<ComboboxItemMT<string>>();
        private List<ComboboxItemMT<string>> _priorityColumnSelecteds = new List<ComboboxItemMT<string>>();
        private bool _allowKeyValueNull;
        private bool _allowUpdateMulti;
        private bool _enableTimestamp;
        private bool _enableMemoryOptimization;
        private int _syncThread = 1;
        private int _numDataSave = 1;
        private string _insertedLog = "";
        private string _updatedLog = "";
        private SimpleConvertInfo _checkUpdateFunction;
        private bool _hasContentCheckUpdate;
        private ObservableCollection<MappingColumnInfo> _fieldList = new ObservableCollection<MappingColumnInfo>();
        private bool _isVisibleFilter;
        private MappingModelUI _mappingInfo;
        private Action<bool> _onErrorValueChanged;
        #endregion

        #region public properties
        public bool IsNoneOrderColumn { get => _isNoneOrderColumn; set { _isNoneOrderColumn = value; OnPropertyChanged(nameof(IsNoneOrderColumn)); CheckValid(); } }
        public MappingColumnInfo OrderColumnSelected { get => _orderColumnSelected; set { _orderColumnSelected = value; OnPropertyChanged(nameof(OrderColumnSelected)); CheckValid(); } }
        /// <summary>
        /// 0 reads rows after the last order value, 1 from it on, any other value equal to it.
        /// </summary>
        public int OrderOperatorSelectedIndex { get => _orderOperatorSelectedIndex; set { _orderOperatorSelectedIndex = value; OnPropertyChanged(nameof(OrderOperatorSelectedIndex)); } }
        /// <summary>
        /// Adds the order condition to the query; otherwise the custom query places it with
        /// [orderValue].
        /// </summary>
        public bool AutoAddToQuery { get => _autoAddToQuery; set { _autoAddToQuery = value; OnPropertyChanged(nameof(AutoAddToQuery)); } }
        public bool IsCurrentDate { get => _isCurrentDate; set { _isCurrentDate = value; OnPropertyChanged(nameof(IsCurrentDate)); } }
        public bool IsOrderByStartDay { get => _isOrderByStartDay; set { _isOrderByStartDay = value; OnPropertyChanged(nameof(IsOrderByStartDay)); } }
        public string CustomWhereQuery { get => _customWhereQuery; set { _customWhereQuery = value; OnPropertyChanged(nameof(CustomWhereQuery)); } }
        public string CustomOrderQuery { get => _customOrderQuery; set { _customOrderQuery = value; OnPropertyChanged(nameof(CustomOrderQuery)); } }
        public bool IsVisibleCustomOrderQuery { get => _isVisibleCustomOrderQuery; set { _isVisibleCustomOrderQuery = value; OnPropertyChanged(nameof(IsVisibleCustomOrderQuery)); } }
        public List<ComboboxItemMT<string>> KeyColumnSelecteds { get => _keyColumnSelecteds; set { _keyColumnSelecteds = value; OnPropertyChanged(nameof(KeyColumnSelecteds)); } }
        public List<ComboboxItemMT<string>> PriorityColumnSelecteds { get => _priorityColumnSelecteds; set { _priorityColumnSelecteds = value; OnPropertyChanged(nameof(PriorityColumnSelecteds)); } }
        public bool AllowKeyValueNull { get => _allowKeyValueNull; set { _allowKeyValueNull = value; OnPropertyChanged(nameof(AllowKeyValueNull)); } }
        public bool AllowUpdateMulti { get => _allowUpdateMulti; set { _allowUpdateMulti = value; OnPropertyChanged(nameof(AllowUpdateMulti)); } }
        public bool EnableTimestamp { get => _enableTimestamp; set { _enableTimestamp = value; OnPropertyChanged(nameof(EnableTimestamp)); } }
        public bool EnableMemoryOptimization { get => _enableMemoryOptimization; set { _enableMemoryOptimization = value; OnPropertyChanged(nameof(EnableMemoryOptimization)); } }
        public int SyncThread { get => _syncThread; set { _syncThread = value; OnPropertyChanged(nameof(SyncThread)); } }
        /// <summary>
        /// How many records a MongoDB destination saves at once.
        /// </summary>
        public int NumDataSave { get => _numDataSave; set { _numDataSave = value; OnPropertyChanged(nameof(NumDataSave)); } }
        /// <summary>
        /// Log templates for inserted and updated rows; {field} takes the field's value.
        /// </summary>
        public string InsertedLog { get => _insertedLog; set { _insertedLog = value ?? ""; OnPropertyChanged(nameof(InsertedLog)); } }
        public string UpdatedLog { get => _updatedLog; set { _updatedLog = value ?? ""; OnPropertyChanged(nameof(UpdatedLog)); } }
        public SimpleConvertInfo CheckUpdateFunction { get => _checkUpdateFunction; set { _checkUpdateFunction = value; OnPropertyChanged(nameof(CheckUpdateFunction)); HasContentCheckUpdate = value != null && !string.IsNullOrEmpty(value.Content); } }
        public bool HasContentCheckUpdate { get => _hasContentCheckUpdate; set { _hasContentCheckUpdate = value; OnPropertyChanged(nameof(HasContentCheckUpdate)); } }
        public ObservableCollection<MappingColumnInfo> FieldList { get => _fieldList; set { _fieldList = value; OnPropertyChanged(nameof(FieldList)); } }
        [JsonIgnore]
        public bool IsVisibleFilter { get => _isVisibleFilter; set { _isVisibleFilter = value; OnPropertyChanged(nameof(IsVisibleFilter)); } }

        /// <summary>
        /// A query that reads by order needs its order column.
        /// </summary>
        [JsonIgnore]
        public bool IsValidInfomation => IsNoneOrderColumn || OrderColumnSelected != null;
        #endregion

        public InsertAndUpdateInfomationModelUI(MappingModelUI mappingInfo, Action<bool> onErrorValueChanged)
        {
            _mappingInfo = mappingInfo;
            _onErrorValueChanged = onErrorValueChanged;
            if (_mappingInfo != null)
            {
                // The mapping recounts its checked columns after every load and check change.
                _mappingInfo.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == nameof(MappingModelUI.NumOfItemChecked) && _mappingInfo.MappingColumnInfos != null)
                    {
                        FieldList = new ObservableCollection<MappingColumnInfo>(_mappingInfo.MappingColumnInfos.Where(x => x.IsChecked));
                    }
                };
            }
        }

        public override void ErrorValueChanged(bool isError)
        {
            _onErrorValueChanged?.Invoke(isError);
        }

        private void CheckValid()
        {
            ErrorValueChanged(!IsValidInfomation);
        }

        /// <summary>
        /// Takes every saved setting of src; collections are copied, not shared.
        /// </summary>
        public void CopyFrom(InsertAndUpdateInfomationModelUI src)
        {
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(src), this, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }

        /// <summary>
        /// The operator of the order condition in SQL.
        /// </summary>
        public string GetOrderOperatorString()
        {
            return OrderOperatorSelectedIndex == 0 ? ">" : OrderOperatorSelectedIndex == 1 ? ">=" : "=";
        }

        /// <summary>
        /// The order value a query starts from: the earliest date for a date order field, 0 for a
        /// number; null without an order column.
        /// </summary>
        public object GetStartOrderValue()
        {
            if (IsNoneOrderColumn || OrderColumnSelected == null)
            {
                return null;
            }
            var type = OrderColumnSelected.SelectedFieldDataTypeItemText;
            if (type == "DateTime" || type == "Date")
            {
                return new DateTime(1900, 1, 1);
            }
            return 0L;
        }

        /// <summary>
        /// The index in FieldList of the first field whose destination or source name contains
        /// text, ignoring case; -1 when none does.
        /// </summary>
        public int SearchItemIndex(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || FieldList == null)
            {
                return -1;
            }
            text = text.Trim();
            for (int i = 0; i < FieldList.Count; i++)
            {
                var field = FieldList[i];
                if ((field.SelectedFieldItemText != null && field.SelectedFieldItemText.IndexOf(text, StringComparison.OrdinalIgnoreCase) != -1)
                    || (field.SQLColumnName != null && field.SQLColumnName.IndexOf(text, StringComparison.OrdinalIgnoreCase) != -1))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
