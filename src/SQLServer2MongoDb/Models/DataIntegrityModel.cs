using MongoDB.Bson;
using MongoDB.Driver;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The data-integrity rules of a query: after a run, destination records whose key no longer
    /// comes from the source are deleted, or flagged in DeletedField when AddFieldToCollection.
    /// Filters limit which destination records are checked; flagged records are left out.
    /// </summary>
    public class DataIntegrityModel : BaseModel
    {
        private bool _enable;
        private bool _enableDebug;
        private bool _addFieldToCollection;
        private string _deletedField = "deleted";
        private string _log = "Deleted";
        private ObservableCollection<DataIntegrityFilterModel> _filters = new ObservableCollection<DataIntegrityFilterModel>();

        public bool Enable { get { return _enable; } set { _enable = value; OnPropertyChanged(nameof(Enable)); } }
        /// <summary>
        /// Logs the compared values instead of deleting.
        /// </summary>
        public bool EnableDebug { get { return _enableDebug; } set { _enableDebug = value; OnPropertyChanged(nameof(EnableDebug)); } }
        public bool AddFieldToCollection { get { return _addFieldToCollection; } set { _addFieldToCollection = value; OnPropertyChanged(nameof(AddFieldToCollection)); } }
        public string DeletedField { get { return _deletedField; } set { _deletedField = value; OnPropertyChanged(nameof(DeletedField)); } }
        /// <summary>
        /// The text logged before each deleted record.
        /// </summary>
        public string Log { get { return _log; } set { _log = value; OnPropertyChanged(nameof(Log)); } }
        public ObservableCollection<DataIntegrityFilterModel> Filters { get { return _filters; } set { _filters = value; OnPropertyChanged(nameof(Filters)); } }

        /// <summary>
        /// A copy to edit, so the query's own rules change only when it is saved.
        /// </summary>
        public DataIntegrityModel CloneUI()
        {
            var clone = new DataIntegrityModel();
            clone.CopyFrom(this);
            return clone;
        }

        public void CopyFrom(DataIntegrityModel src)
        {
            Enable = src.Enable;
            EnableDebug = src.EnableDebug;
            AddFieldToCollection = src.AddFieldToCollection;
            DeletedField = src.DeletedField;
            Log = src.Log;
            Filters = new ObservableCollection<DataIntegrityFilterModel>(src.Filters.Select(x => new DataIntegrityFilterModel { Field = x.Field, Operator = x.Operator, Value = x.Value }));
        }

        public void RemoveEmptyFilter()
        {
            foreach (var filter in Filters.Where(x => string.IsNullOrWhiteSpace(x.Field) || string.IsNullOrWhiteSpace(x.Operator)).ToList())
            {
                Filters.Remove(filter);
            }
        }

        /// <summary>
        /// The destination fields the source keys are compared on: the key fields of the query.
        /// </summary>
        public List<string> GetSelectFields(QueryViewModel query)
        {
            return query.InsertAndUpdateInfo.KeyColumnSelecteds.Select(x => x.Text).Distinct().ToList();
        }

        /// <summary>
        /// The MongoDB filter of the records to check: every filter, and, when deleted records are
        /// flagged, those whose flag is not deletedValue.
        /// </summary>
        public FilterDefinition<BsonDocument> GetQueryFilter(bool deletedValue)
        {
            var builder = Builders<BsonDocument>.Filter;
            var filters = new List<FilterDefinition<BsonDocument>>();
            foreach (var filter in Filters)
            {
                var value = BsonValue.Create(filter.GetValue());
                switch (filter.Operator)
                {
                    case "gt": filters.Add(builder.Gt(filter.Field, value)); break;
                    case "gte": filters.Add(builder.Gte(filter.Field, value)); break;
                    case "lt": filters.Add(builder.Lt(filter.Field, value)); break;
                    case "lte": filters.Add(builder.Lte(filter.Field, value)); break;
                    case "ne": filters.Add(builder.Ne(filter.Field, value)); break;
                }
            }
            if (AddFieldToCollection)
            {
                filters.Add(builder.Ne(DeletedField, deletedValue));
            }
            return filters.Count == 0 ? builder.Empty : builder.And(filters);
        }

        /// <summary>
        /// The same filter for a SQL destination: each key is the operator as "_gt__3", "_gte__3",
        /// "_lt__3", "_lte__3" or "_ne__3" followed by the column, and its value the parameter
        /// value; deletedValue is the flag of a deleted row (1).
        /// </summary>
        public Dictionary<string, object> GetQueryFilter(int deletedValue)
        {
            var result = new Dictionary<string, object>();
            foreach (var filter in Filters)
            {
                result["_" + filter.Operator + "__3" + filter.Field] = filter.GetValue();
            }
            if (AddFieldToCollection)
            {
                result["_ne__3" + DeletedField] = deletedValue;
            }
            return result;
        }
    }

    /// <summary>
    /// A condition on a destination field: Operator is gt, gte, lt, lte or ne. The value is
    /// compared as a number or a date when it reads as one, otherwise as text.
    /// </summary>
    public class DataIntegrityFilterModel
    {
        public string Field { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }

        public object GetValue()
        {
            if (long.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
            {
                return integer;
            }
            if (double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                return number;
            }
            if (DateTime.TryParse(Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return date;
            }
            return Value;
        }
    }
}
