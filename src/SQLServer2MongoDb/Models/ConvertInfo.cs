using SQLServer2MongoDb.Base.Enum;
using System;
using System.Collections.Generic;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The converter of a mapped column: its C# method, and for the SubQuery kind the sub query
    /// that fills the column and the columns that join it to the row. ReferencesColumnIndex2 is -1
    /// when the join has one column.
    /// </summary>
    public class ConvertInfo : SimpleConvertInfo
    {
        public ConvertFieldValueTypeEnum Type { get; set; }

        public Guid SubQueryId { get; set; }

        public List<ConditionFilterInfo> ConditionFilters { get; set; }

        public bool IsVisibileConditionFilter { get; set; }

        public ReferencesTypeEnum ReferencesType { get; set; }

        public int ReferencesColumnIndex { get; set; }

        public int ReferencesColumnIndex2 { get; set; } = -1;

        /// <summary>
        /// The method also receives the value and document already in the destination.
        /// </summary>
        public bool UseMongoValue { get; set; }

        public bool UseForDelete { get; set; }

        public int SelectedCompareValue { get; set; }

        public ConvertInfo()
        {
        }

        public ConvertInfo(ConvertInfo src) : base(src)
        {
            Type = src.Type;
            SubQueryId = src.SubQueryId;
            ConditionFilters = src.ConditionFilters != null ? new List<ConditionFilterInfo>(src.ConditionFilters) : null;
            IsVisibileConditionFilter = src.IsVisibileConditionFilter;
            ReferencesType = src.ReferencesType;
            ReferencesColumnIndex = src.ReferencesColumnIndex;
            ReferencesColumnIndex2 = src.ReferencesColumnIndex2;
            UseMongoValue = src.UseMongoValue;
            UseForDelete = src.UseForDelete;
            SelectedCompareValue = src.SelectedCompareValue;
        }
    }
}
