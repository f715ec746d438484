/*
 * Builds per-run column snapshots from a mapping. A ColumnDataManager keeps the mapping columns
 * that are present in the source, matched by name or by data index, plus any checked custom
 * column. It copies each one into a BaseColumnDataObj whose insert, update and compare settings
 * are cleared unless the column is checked. ColumnDataObj pairs such a snapshot with a row's SQL,
 * Mongo and previous Mongo values. MongoDataValueCls collects field values by name together with
 * an id and a key name.
 */
using System;
using System.Collections.Generic;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;

namespace SQLServer2MongoDb.Services {
    /// <summary>
    /// Per-row value holder; D points to the column's shared settings, so one BaseColumnDataObj can
    /// serve many rows.
    /// </summary>
    public class ColumnDataObj {
        public Object SQLDataValue;
        public Object MongoDataValue;
        public Object OldMongoDataValue;
        public BaseColumnDataObj D;

        public ColumnDataObj(BaseColumnDataObj baseColumnData) { D = baseColumnData; }
    }

    public class BaseColumnDataObj {
        public string SQLColumnName;
        public string SelectedFieldItemText;
        public bool IsChecked;
        public bool IsInsertChecked;
        public bool IsInsertNotNullChecked;
        public bool IsUpdateChecked;
        public bool IsUpdateIfNullChecked;
        public bool IsCustomColumn;
        public bool IsDuplicateColumn;
        public bool HasCheckInsertFunc;
        public bool HasCheckUpdateFunc;
        public int CompareValueType;
        /// <summary>
        /// Position of the column in the full MappingColumnInfos list. The -1 default is always
        /// replaced by the constructor argument.
        /// </summary>
        public int MappingColumnIdx = -1;

        public BaseColumnDataObj(int mappingColumnIdx) { MappingColumnIdx = mappingColumnIdx; }
    }

    public class ColumnDataManager {

        /// <summary>
        /// One entry per kept mapping column, in the mapping list's order.
        /// </summary>
        public BaseColumnDataObj[] BaseColumnData;
        public SQLServer2MongoDb.ViewModels.QueryViewModel Query;
        public MappingModel MappingInfo;
        /// <summary>
        /// Keeps a mapping column when its SQL name is in the selected set, or when it is both
        /// checked and custom. For example, with columns A, B and C, where C is a checked custom
        /// column, and the selection {A}, BaseColumnData ends up as A then C.
        /// </summary>
        public ColumnDataManager(MappingModel MappingInfo, SortedSet<string> selectColumnNames) {
            List<MappingColumnInfo> cs = new List<MappingColumnInfo>();
            short idx = 0;
            foreach (MappingColumnInfo columnInfo in MappingInfo.MappingColumnInfos) {
                if (selectColumnNames.Contains(columnInfo.SQLColumnName) || (columnInfo.IsChecked && columnInfo.IsCustomColumn)) {
                    cs.Add(columnInfo);
                }

                idx++;
            }

            // idx is reset here to serve as the write position in BaseColumnData.
            idx = 0;
            BaseColumnData = new BaseColumnDataObj[cs.Count];
            foreach (MappingColumnInfo columnInfo in cs) {
                // FindIndex looks the column up in the unfiltered list, so MappingColumnIdx points
                // back to the original entry. In the A, B, C example, C keeps index 2 even though
                // it is stored at slot 1. For unchecked columns the insert and update flags are
                // forced to false. CompareValueType comes from the converter only when the column
                // is checked, has a content converter and the converter is not null; otherwise it
                // is 0.
                BaseColumnData[idx] = new BaseColumnDataObj(MappingInfo.MappingColumnInfos.FindIndex(x => x == columnInfo)) {
                    IsChecked = columnInfo.IsChecked,
                    IsCustomColumn = columnInfo.IsCustomColumn,
                    IsDuplicateColumn = columnInfo.IsDuplicateColumn,
                    SQLColumnName = columnInfo.SQLColumnName,
                    SelectedFieldItemText = columnInfo.SelectedFieldItemText,
                    IsInsertChecked = columnInfo.IsChecked ? columnInfo.IsInsertChecked : false,
                    IsInsertNotNullChecked = columnInfo.IsChecked ? columnInfo.IsInsertNotNullChecked : false,
                    IsUpdateChecked = columnInfo.IsChecked ? columnInfo.IsUpdateChecked : false,
                    IsUpdateIfNullChecked = columnInfo.IsChecked ? columnInfo.IsUpdateIfNullChecked : false,
                    CompareValueType = columnInfo.IsChecked && columnInfo.HasContentConverter && columnInfo.ConverterFunction != null ? columnInfo.ConverterFunction.SelectedCompareValue : 0,
                };
                // A check function counts only if the matching insert or update flag survived the
                // step above and the function exists and is valid, so an unchecked column never
                // has one.
                BaseColumnData[idx].HasCheckInsertFunc = BaseColumnData[idx].IsInsertChecked && columnInfo.CheckInsertFunction != null && columnInfo.CheckInsertFunction.IsValid;
                BaseColumnData[idx].HasCheckUpdateFunc = BaseColumnData[idx].IsUpdateChecked && columnInfo.CheckUpdateFunction != null && columnInfo.CheckUpdateFunction.IsValid;
                idx++;
            }
        }

        /// <summary>
        /// Same construction as the name-based constructor, except that a column is kept when its
        /// DataIndex is a key of SupportColumnsInfo instead of when its name is selected.
        /// </summary>
        public ColumnDataManager(MappingModel MappingInfo, Dictionary<int, ColumnImportInfo> SupportColumnsInfo) {
            List<MappingColumnInfo> cs = new List<MappingColumnInfo>();
            short idx = 0;
            foreach (MappingColumnInfo columnInfo in MappingInfo.MappingColumnInfos) {
                if (SupportColumnsInfo.ContainsKey(columnInfo.DataIndex) || (columnInfo.IsChecked && columnInfo.IsCustomColumn)) {
                    cs.Add(columnInfo);
                }

                idx++;
            }

            idx = 0;
            BaseColumnData = new BaseColumnDataObj[cs.Count];
            foreach (MappingColumnInfo columnInfo in cs) {
                BaseColumnData[idx] = new BaseColumnDataObj(MappingInfo.MappingColumnInfos.FindIndex(x => x == columnInfo)) {
                    IsChecked = columnInfo.IsChecked,
                    IsCustomColumn = columnInfo.IsCustomColumn,
                    IsDuplicateColumn = columnInfo.IsDuplicateColumn,
                    SQLColumnName = columnInfo.SQLColumnName,
                    SelectedFieldItemText = columnInfo.SelectedFieldItemText,
                    IsInsertChecked = columnInfo.IsChecked ? columnInfo.IsInsertChecked : false,
                    IsInsertNotNullChecked = columnInfo.IsChecked ? columnInfo.IsInsertNotNullChecked : false,
                    IsUpdateChecked = columnInfo.IsChecked ? columnInfo.IsUpdateChecked : false,
                    IsUpdateIfNullChecked = columnInfo.IsChecked ? columnInfo.IsUpdateIfNullChecked : false,
                    CompareValueType = columnInfo.IsChecked && columnInfo.HasContentConverter && columnInfo.ConverterFunction != null ? columnInfo.ConverterFunction.SelectedCompareValue : 0,
                };
                BaseColumnData[idx].HasCheckInsertFunc = BaseColumnData[idx].IsInsertChecked && columnInfo.CheckInsertFunction != null && columnInfo.CheckInsertFunction.IsValid;
                BaseColumnData[idx].HasCheckUpdateFunc = BaseColumnData[idx].IsUpdateChecked && columnInfo.CheckUpdateFunction != null && columnInfo.CheckUpdateFunction.IsValid;
                idx++;
            }
        }
    }

    /// <summary>
    /// MongoValues starts as an empty dictionary so fields can be added right away; MongoId and
    /// FirstValueKey start as null.
    /// </summary>
    public class MongoDataValueCls {
        public Dictionary<string, object> MongoValues { get; set; }
        public object MongoId { get; set; }
        public string FirstValueKey { get; set; }
        public MongoDataValueCls() {
            MongoValues = new Dictionary<string, object>();
        }
    }
}
