/*
 * Per-row helpers for a RowInfo whose ColumnDatas array pairs each column's mapping settings (D)
 * with its SQL value, the new Mongo value to write and the old Mongo value read back from the
 * destination. Rows are compared, their values are looked up by SQL column name or by destination
 * field name, and they are turned into an ExpandoObject document carrying an _id and a save
 * status. The two SetMongoData overloads fill OldMongoDataValue from an existing BsonDocument or
 * DataRow and flag rows whose deleted field is true. MappingOldValueToValue then merges those old
 * values into MongoDataValue. Most field-name lookups consider only columns whose D.IsChecked is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Windows.Controls;
using MongoDB.Bson;
using MySqlX.XDevAPI.Relational;
using ObdeNix.Report;
using Newtonsoft.Json;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using static SQLServer2MongoDb.Util.CSharpScriptEngine;
using SQLServer2MongoDb.ViewModels;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        public partial class RowInfo
        {
            /// <summary>
            /// There are two paths. When both rows have a SQLServerRowData snapshot from
            /// InitSQLServerRowData, they are equal if the two snapshots serialize to the same JSON
            /// text, so key order matters. Otherwise the column counts must match. Each checked
            /// column of this row is then compared with src's value, which is fetched through
            /// GetSQLColumnValueOrDefault (it matches on SQLColumnName) using this column's
            /// SelectedFieldItemText.
            /// </summary>
            public bool EqualValues(RowInfo src)
            {
                if (SQLServerRowData != null && src.SQLServerRowData != null)
                {
                    return JsonConvert.SerializeObject(SQLServerRowData) ==
                           JsonConvert.SerializeObject(src.SQLServerRowData);
                }

                // This path is also taken when only one of the two rows has a snapshot.
                if (ColumnDatas.Length != src.ColumnDatas.Length)
                {
                    return false;
                }

                foreach (var col in ColumnDatas)
                {
                    if (col.D.IsChecked)
                    {
                        var value = src.GetSQLColumnValueOrDefault(col.D.SelectedFieldItemText);
                        // Two nulls count as equal and are skipped. If only one side is null, the
                        // decision is left to Util.IsEqualObject.
                        if (value != null || col.SQLDataValue != null)
                        {
                            if (!Util.Util.IsEqualObject(value, col.SQLDataValue))
                            {
                                return false;
                            }
                        }
                    }
                }

                return true;
            }

            public object GetSQLColumnValue(string columnName)
            {
                // Array.Find returns the first match, so if two columns share an SQL name, the
                // first one wins.
                var item = Array.Find(ColumnDatas, x => x.D.SQLColumnName == columnName);
                if (item == null)
                {
                    // This is thrown only when no column has that name. A matching column whose
                    // value is null returns null.
                    throw new Exception("GetSQLColumnValue: " + columnName + " value is null");
                }

                return item.SQLDataValue;
            }

            public object GetSQLColumnValueOrDefault(string columnName)
            {
                var item = Array.Find(ColumnDatas, x => x.D.SQLColumnName == columnName);
                if (item == null)
                {
                    return null;
                }

                return item.SQLDataValue;
            }


            public object GetSQLColumnValueFromField(string fieldName)
            {
                // The caller must ensure a checked column with this field name exists. Otherwise
                // item is null and the next line throws NullReferenceException.
                var item = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);
                return item.SQLDataValue;
            }


            /// <summary>
            /// This reads OldMongoDataValue, the value that SetMongoData loaded from the
            /// destination. It has the same existence precondition as GetSQLColumnValueFromField.
            /// </summary>
            public object GetMongoFieldValue(string fieldName)
            {
                var item = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);
                return item.OldMongoDataValue;
            }

            /// <summary>
            /// Null is returned both when no checked column matches and when the stored old value
            /// is null, so callers cannot tell the two cases apart.
            /// </summary>
            public object GetMongoFieldValueOrDefault(string fieldName)
            {
                var item = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);

                if (item == null)
                {
                    return null;
                }

                return item.OldMongoDataValue;
            }

            /// <summary>
            /// This returns MongoDataValue, the value to be written, rather than the old
            /// destination value.
            /// </summary>
            public object GetNewMongoFieldValueOrDefault(string fieldName)
            {
                var item = Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);

                if (item == null)
                {
                    return null;
                }

                return item.MongoDataValue;
            }


            public ColumnDataObj GetMongoField(string fieldName)
            {
                // The result may be null when no checked column maps to fieldName.
                return Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName);
            }

            public bool ContainsField(string fieldName)
            {
                return Array.Find(ColumnDatas, x => x.D.IsChecked && x.D.SelectedFieldItemText == fieldName) != null;
            }

            /// <summary>
            /// Builds a snapshot keyed by SQL column name for EqualValues to compare. Custom and
            /// duplicate columns are left out, and when a name repeats, the first column's value is
            /// kept.
            /// </summary>
            public void InitSQLServerRowData()
            {
                SQLServerRowData = new ExpandoObject();
                var _SQLServerRowData = SQLServerRowData as IDictionary<string, object>;
                foreach (var col in ColumnDatas)
                {
                    if (!col.D.IsCustomColumn && !col.D.IsDuplicateColumn)
                    {
                        if (!_SQLServerRowData.ContainsKey(col.D.SQLColumnName))
                        {
                            _SQLServerRowData.Add(col.D.SQLColumnName, col.SQLDataValue);
                        }
                    }
                }
            }

            /// <summary>
            /// The document starts with an _id, which is the parsed MongoId when a destination
            /// document was found and ObjectId.Empty otherwise. Checked columns are then added
            /// under their field names, and the first column wins for a repeated name. The
            /// exception is a column mapped to "_id", which overwrites the preset _id; for example,
            /// MongoId set plus a checked column mapped to _id with value 5 gives _id = 5.
            /// </summary>
            public dynamic GetDynamicMongoData(SaveStatusEnum saveStatus)
            {
                ExpandoObject eo = new ExpandoObject();
                IDictionary<string, object> eoDict = eo; // use the ExpandoObject as a Dictionary

                if (MongoId != null)
                {
                    // ObjectId.Parse throws if MongoId is not a valid ObjectId string.
                    eoDict.Add("_id", ObjectId.Parse(MongoId));
                }
                else
                {
                    eoDict.Add("_id", ObjectId.Empty);
                }

                // Because this key is added before the columns, a column mapped to "__saveStatus"
                // is treated as a duplicate and dropped.
                eoDict.Add("__saveStatus", saveStatus);
                foreach (var col in ColumnDatas)
                {
                    if (col.D.IsChecked)
                    {
                        if (!eoDict.ContainsKey(col.D.SelectedFieldItemText))
                        {
                            eoDict.Add(col.D.SelectedFieldItemText, col.MongoDataValue);
                        }
                        else
                        {
                            if (col.D.SelectedFieldItemText == "_id")
                            {
                                eoDict[col.D.SelectedFieldItemText] = col.MongoDataValue;
                            }
                        }
                    }
                }

                return eo;
            }

            /// <summary>
            /// Each name in logFields is replaced as a "{name}" placeholder by that column's
            /// MongoDataValue text, and a null value becomes an empty string. For example, "Saved
            /// {Name}" with Name = "A" gives "Saved A". Null or empty content returns null.
            /// </summary>
            public LogItem GetFormatLog(string logContent, List<string> logFields)
            {
                if (string.IsNullOrEmpty(logContent))
                {
                    return null;
                }

                if (logFields.Count == 0)
                {
                    LogItem.Success(logContent);
                }

                logContent = string.Copy(logContent);
                foreach (var columnName in logFields)
                {
                    // The match ignores IsChecked. Every name in logFields must exist as some
                    // column's SelectedFieldItemText, or col is null and the replacement throws.
                    var col = Array.Find(ColumnDatas, x => x.D.SelectedFieldItemText == columnName);
                    var fieldName = "{" + columnName + "}";
                    logContent = logContent.Replace(fieldName,
                        col.MongoDataValue != null ? col.MongoDataValue.ToString() : "");
                }

                return LogItem.Success(logContent);
            }

            /// <summary>
            /// Columns are processed in parallel. Each iteration touches only its own column, so no
            /// state is shared. A non-null old value always wins, and otherwise a null new value
            /// falls back to the SQL value. For example, new null and old 3 gives 3; new 7 and old
            /// null keeps 7; new 7 and old 3 gives 3.
            /// </summary>
            public void MappingOldValueToValue()
            {
                System.Threading.Tasks.Parallel.ForEach(ColumnDatas, column =>
                {
                    if (column.MongoDataValue == null)
                    {
                        if (column.OldMongoDataValue != null)
                        {
                            column.MongoDataValue = column.OldMongoDataValue;
                        }
                        else
                        {
                            if (column.SQLDataValue != null)
                            {
                                column.MongoDataValue = column.SQLDataValue;
                            }
                        }
                    }
                    else if (column.MongoDataValue != null && column.OldMongoDataValue != null)
                    {
                        column.MongoDataValue = column.OldMongoDataValue;
                    }
                });
            }


            /// <summary>
            /// An empty document leaves the row untouched. Field names are matched to checked
            /// mappings case-insensitively, and the mapping's exact SelectedFieldItemText then
            /// locates the column.
            /// </summary>
            public void SetMongoData(BsonDocument mongoData, QueryViewModel query)
            {
                if (mongoData.ElementCount == 0)
                {
                    return;
                }

                foreach (var element in mongoData.Elements)
                {
                    if (element.Name == "_id")
                    {
                        // AsObjectId throws if the stored _id is not an ObjectId.
                        MongoId = element.Value.AsObjectId.ToString();
                    }

                    // The row is flagged only when the AddFieldToCollection option is on and the
                    // element is boolean true. Nothing here resets the flag to false.
                    if (query.Query.DataIntegrity.AddFieldToCollection
                        && element.Name == query.Query.DataIntegrity.DeletedField &&
                        element.Value.BsonType == BsonType.Boolean && element.Value.AsBoolean)
                    {
                        IsNeedUpdateDelted = true;
                    }


                    // Only the first checked mapping whose field name matches case-insensitively
                    // is used.
                    var columnInfo = query.MappingInfo.MappingColumnInfos.Find(x =>
                        x.IsChecked && x.SelectedFieldItemText.ToLower() == element.Name.ToLower());
                    if (columnInfo == null)
                    {
                        // no need to check if it is not in select list
                    }
                    else
                    {
                        var col = Array.Find(ColumnDatas,
                            x => x.D.IsChecked && x.D.SelectedFieldItemText == columnInfo.SelectedFieldItemText);
                        if (col != null)
                        {
                            col.OldMongoDataValue = GetMongoDataValue(element, columnInfo);
                        }
                    }
                }
            }

            /// <summary>
            /// This is the relational-destination counterpart. Values are converted through
            /// RowInfoHelper.GetSQLDataValueRow instead of BsonTypeMapper.
            /// </summary>
            public void SetMongoData(System.Data.DataRow row, QueryViewModel query, DestDataServer destDataServer)
            {
                if (row.ItemArray.Length == 0)
                {
                    return;
                }

                foreach (System.Data.DataColumn column in row.Table.Columns)
                {
                    var columnName = column.ColumnName;
                    var value = row[columnName];

                    // Database nulls arrive as DBNull.Value, which is not null, so they still pass
                    // this check.
                    if (value != null)
                    {
                        // Only a value whose runtime type is System.Boolean and that is true sets
                        // the flag.
                        if (query.Query.DataIntegrity.AddFieldToCollection
                            && column.ColumnName == query.Query.DataIntegrity.DeletedField && value.GetType() ==
                            typeof(System.Boolean) && value.ToString().ToLower() == "true")
                        {
                            IsNeedUpdateDelted = true;
                        }

                        var columnInfo = query.MappingInfo.MappingColumnInfos.Find(x =>
                            x.IsChecked && x.SelectedFieldItemText.ToLower() == column.ColumnName.ToLower());
                        if (columnInfo == null)
                        {
                            // no need to check if it is not in select list
                            if (column.ColumnName == destDataServer.KeyColumn)
                            {
                                destDataServer.KeyValue = value;
                            }
                        }
                        else
                        {
                            var col = Array.Find(ColumnDatas,
                                x => x.D.IsChecked && x.D.SelectedFieldItemText == columnInfo.SelectedFieldItemText);
                            if (col != null)
                            {
                                col.OldMongoDataValue = RowInfoHelper.GetSQLDataValueRow(row, columnInfo, destDataServer);
                            }
                        }
                    }
                }
            }

            // mongo Bson to .Net object;
            private object GetMongoDataValue(BsonElement element, MappingColumnInfo columnInfo)
            {
                // A BSON null becomes .NET null rather than a BsonNull value. Every other type is
                // converted by BsonTypeMapper.
                if (element.Value.BsonType == BsonType.Null)
                {
                    return null;
                }

                return BsonTypeMapper.MapToDotNetValue(element.Value);
            }

            /// <summary>
            /// The slots start as null and must all be filled before any lookup, because every Find
            /// predicate dereferences x.D.
            /// </summary>
            public RowInfo(int totalCl)
            {
                ColumnDatas = new ColumnDataObj[totalCl];
            }
        }
    }
}
