/*
 * Writes one source row's changed, update-enabled column values to a destination MongoDB
 * collection, SQL Server table or MySQL table, and holds the checks and connection-string setup
 * those writes use. Each Update method builds its change set from the row's ColumnDatas, may add a
 * reset of the deleted flag, and runs the optional row-level script check only once something is
 * left to write. It then updates either the single record named by the row's key or every record
 * listed in the row's MultiRowData. Both IsValidUpdate overloads collect a name-to-value
 * dictionary of the row and pass it with the row's source data to
 * CSharpScriptEngine.ExcuteInValidFun. The connection-string methods record source and destination
 * strings, or an API URL, on the shared _triggerData.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using MongoDB.Bson;
using MySql.Data.MySqlClient;
using System.Data.SqlClient;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.ViewModels;
using System.Data;

using SQLServer2MongoDb.Database;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Util;
using ObdeNix.CrossSync;
using MongoDB.Driver;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {
        /// <summary>
        /// Returns true only when the update matched at least one document. It returns false when
        /// the row has no update field, when no field ends up in the $set document, when the
        /// row-level check rejects the row, or when no matched document has an _id. A column takes
        /// part only if it is checked, update-enabled and not _id, and its new or old value is
        /// non-null.
        /// </summary>
        bool UpdateToMongo(RowInfo sqlDataRow, MongoDbCollection dbCollection)
        {
            if (!sqlDataRow.HasUpdateField)
            {
                return false;
            }
            var set = new BsonDocument();
            foreach (var columnData in sqlDataRow.ColumnDatas)
            {
                if (columnData.D.IsChecked && columnData.D.IsUpdateChecked && columnData.D.SelectedFieldItemText != "_id")
                {
                    if (columnData.MongoDataValue != null || columnData.OldMongoDataValue != null)
                    {
                        // Update-if-null columns only fill empty fields. Old null and new "abc" is
                        // written; old "x" and new "y" is skipped; new "" is skipped.
                        if (columnData.D.IsUpdateIfNullChecked)
                        {
                            if ((columnData.OldMongoDataValue == null) && (columnData.MongoDataValue != null) && (columnData.MongoDataValue.ToString() != "") && IsValidUpdate(columnData, sqlDataRow))
                            {
                                set.Add(columnData.D.SelectedFieldItemText, BsonValue.Create(columnData.MongoDataValue));
                            }
                        }
                        else
                        {
                            // With multi-update on, the value is written whenever the column check
                            // passes, with no comparison against the old value.
                            if (_query.InsertAndUpdateInfo.AllowUpdateMulti)
                            {
                                if (IsValidUpdate(columnData, sqlDataRow))
                                {
                                    set.Add(columnData.D.SelectedFieldItemText, BsonValue.Create(columnData.MongoDataValue));
                                }
                            }
                            else
                            {
                                // The first two clauses catch the case where exactly one side is
                                // null. IsEqualObject decides the rest, so old 5 and new 5 adds
                                // nothing.
                                if (((columnData.MongoDataValue == null) && (columnData.OldMongoDataValue != null)) || ((columnData.MongoDataValue != null) && (columnData.OldMongoDataValue == null)) || !Util.Util.IsEqualObject(columnData.MongoDataValue, columnData.OldMongoDataValue))
                                {
                                    if (IsValidUpdate(columnData, sqlDataRow))
                                    {
                                        set.Add(columnData.D.SelectedFieldItemText, BsonValue.Create(columnData.MongoDataValue));
                                    }
                                }
                            }
                        }
                    }

                }
            }
            // Rows flagged for it get the deleted field set to false unless a mapped column
            // already put that field in the set. This entry alone keeps the set non-empty, so the
            // write goes ahead even when no column changed.
            if (sqlDataRow.IsNeedUpdateDelted ) {
                if ( !set.Contains(_query.Query.DataIntegrity.DeletedField))
                {
                    set.Add(_query.Query.DataIntegrity.DeletedField, false);
                }
            }
            if (set.ElementCount == 0)
            {
                return false;
            }
            // The row-level script runs after the empty check, so rows with nothing to write never
            // reach the script.
            if (_query.InsertAndUpdateInfo.HasContentCheckUpdate && !IsValidUpdate(sqlDataRow))
            {
                return false;
            }
            // The timestamp is added only when no mapped column has already written updated_at.
            if (_query.InsertAndUpdateInfo.EnableTimestamp && !set.Contains("updated_at"))
            {
                set.Add("updated_at", DateTime.UtcNow);
            }
            // The multi path requires MultiRowData to be a List of BsonDocument, as produced for
            // MongoDB destinations. Each document's _id is read with AsObjectId, which throws if
            // that _id is not an ObjectId.
            if (_query.InsertAndUpdateInfo.AllowUpdateMulti && sqlDataRow.MultiRowData != null && sqlDataRow.MultiRowData is List<BsonDocument>)
            {
                var lObjectIds = new List<ObjectId>();
                foreach (BsonDocument iMatchRow in (List<BsonDocument>)sqlDataRow.MultiRowData)
                {
                    if (iMatchRow.Contains("_id"))
                    {
                        lObjectIds.Add(iMatchRow["_id"].AsObjectId);
                    }
                }
                if (lObjectIds.Count == 0)
                {
                    return false;
                }
                // A single UpdateMulti call covers every collected id; any match counts as
                // success.
                return dbCollection.UpdateMulti(lObjectIds, set).MatchedCount > 0;
            }
            // The single path parses MongoId with ObjectId.Parse, which throws on a string that is
            // not a valid ObjectId.
            var obj = dbCollection.UpdateOne(ObjectId.Parse(sqlDataRow.MongoId), set);
            set.Clear();
            set = null;
            return obj.MatchedCount > 0;
        }

        bool UpdateToSQLServer(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            if (!sqlDataRow.HasUpdateField)
            {
                return false;
            }
            var colsSQL = "";
            var parameters = new Dictionary<string, object>();
            foreach (var columnData in sqlDataRow.ColumnDatas)
            {
                if (columnData.D.IsChecked && columnData.D.IsUpdateChecked && columnData.D.SelectedFieldItemText != destDataServer.KeyColumn)
                {
                    if (columnData.MongoDataValue != null || columnData.OldMongoDataValue != null)
                    {
                        if (!destDataServer.IdentityColumns.Contains(columnData.D.SelectedFieldItemText))
                        {
                            if (columnData.D.IsUpdateIfNullChecked)
                            {
                                if ((columnData.OldMongoDataValue == null) && (columnData.MongoDataValue != null) && (columnData.MongoDataValue.ToString() != "") && IsValidUpdate(columnData, sqlDataRow))
                                {
                                    colsSQL += $"[{columnData.D.SelectedFieldItemText}] = @{columnData.D.SelectedFieldItemText},";
                                    // Columns listed as time-zone columns are cast to DateTime and
                                    // sent as UTC, so their values must be DateTime.
                                    if (destDataServer.DateTimeZoneColumns.Contains(columnData.D.SelectedFieldItemText) )
                                    {
                                        parameters.Add("@" + columnData.D.SelectedFieldItemText, ((DateTime)columnData.MongoDataValue).ToUniversalTime());
                                    }
                                    else {
                                        parameters.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                                    }                                    
                                }
                            }
                            else
                            {
                                if (((columnData.MongoDataValue == null) && (columnData.OldMongoDataValue != null)) || ((columnData.MongoDataValue != null) && (columnData.OldMongoDataValue == null)) || !Util.Util.IsEqualObject(columnData.MongoDataValue, columnData.OldMongoDataValue))
                                {
                                    if (IsValidUpdate(columnData, sqlDataRow))
                                    {
                                        colsSQL += $"[{columnData.D.SelectedFieldItemText}] = @{columnData.D.SelectedFieldItemText},";
                                        if (destDataServer.DateTimeZoneColumns.Contains(columnData.D.SelectedFieldItemText))
                                        {
                                            parameters.Add("@" + columnData.D.SelectedFieldItemText, ((DateTime)columnData.MongoDataValue).ToUniversalTime());
                                        }
                                        else
                                        {
                                            parameters.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                                        }
                                    }
                                }
                            }
                        }
                    }

                }
            }

            // The deleted flag is reset to 0 unless a mapped column already added that parameter.
            if (sqlDataRow.IsNeedUpdateDelted && !parameters.ContainsKey("@" + _query.Query.DataIntegrity.DeletedField))
            {
                colsSQL += $"[{_query.Query.DataIntegrity.DeletedField}] = @{_query.Query.DataIntegrity.DeletedField},";
                parameters.Add("@" + _query.Query.DataIntegrity.DeletedField, 0);
            }
            if (colsSQL.Length == 0)
            {
                return false;
            }
            if (_query.InsertAndUpdateInfo.HasContentCheckUpdate && !IsValidUpdate(sqlDataRow))
            {
                return false;
            }
            // Drops the trailing comma: "[a] = @a,[b] = @b," becomes "[a] = @a,[b] = @b". The
            // empty check above ensures there is a comma to remove.
            colsSQL = colsSQL.Substring(0, colsSQL.Length - 1);
            // The table name comes from the destination connection's CollectionName, and the row
            // is matched on the key column through the @KeyColumn parameter.
            var query = $"UPDATE {destDataServer._query.MongoDBConnectionInfo.CollectionName} SET {colsSQL} WHERE [{destDataServer.KeyColumn}] = @{destDataServer.KeyColumn}";
            // Runs one UPDATE per DataTable row and reuses the same parameter dictionary,
            // replacing only the key value each time. Rows whose key reads as null are skipped.
            // The result is true if any statement affected a row.
            if (_query.InsertAndUpdateInfo.AllowUpdateMulti && sqlDataRow.MultiRowData != null && sqlDataRow.MultiRowData is DataTable)
            {
                var rsNewMulti = false;
                foreach (DataRow iMatchRow in ((DataTable)sqlDataRow.MultiRowData).Rows)
                {
                    var pKeyVal = iMatchRow[destDataServer.KeyColumn];
                    if (pKeyVal == null)
                    {
                        continue;
                    }
                    if (!parameters.ContainsKey("@" + destDataServer.KeyColumn))
                    {
                        parameters.Add("@" + destDataServer.KeyColumn, pKeyVal);
                    } else
                    {
                        parameters["@" + destDataServer.KeyColumn] = pKeyVal;
                    }
                    if (SQLServerHelper.ExecuteNonQuery(query, destDataServer._sqlConnection, parameters) > 0)
                    {
                        rsNewMulti = true;
                    }
                }
                return rsNewMulti;
            }
            // The single path takes the key from the row's mapped value for the key column and
            // falls back to destDataServer.KeyValue when that is null.
            var keyVal = sqlDataRow.GetMongoFieldValueOrDefault(destDataServer.KeyColumn);
            if (keyVal == null)
            {
                keyVal = destDataServer.KeyValue;
            }
            parameters.Add("@" + destDataServer.KeyColumn, keyVal);
            return SQLServerHelper.ExecuteNonQuery(query, destDataServer._sqlConnection, parameters) > 0;
        }

        /// <summary>
        /// Mirrors UpdateToSQLServer step for step. It quotes names with backticks and runs through
        /// MySQLHelper on the MySQL connection, with the same selection, deleted-flag, check and
        /// multi-row rules.
        /// </summary>
        bool UpdateToMySQL(RowInfo sqlDataRow, DestDataServer destDataServer)
        {
            if (!sqlDataRow.HasUpdateField)
            {
                return false;
            }
            var colsSQL = "";
            var parameters = new Dictionary<string, object>();
            foreach (var columnData in sqlDataRow.ColumnDatas)
            {
                if (columnData.D.IsChecked && columnData.D.IsUpdateChecked && columnData.D.SelectedFieldItemText != destDataServer.KeyColumn)
                {
                    if (columnData.MongoDataValue != null || columnData.OldMongoDataValue != null)
                    {
                        if (!destDataServer.IdentityColumns.Contains(columnData.D.SelectedFieldItemText))
                        {
                            if (columnData.D.IsUpdateIfNullChecked)
                            {
                                if ((columnData.OldMongoDataValue == null) && (columnData.MongoDataValue != null) && (columnData.MongoDataValue.ToString() != "") && IsValidUpdate(columnData, sqlDataRow))
                                {
                                    colsSQL += $"`{columnData.D.SelectedFieldItemText}` = @{columnData.D.SelectedFieldItemText},";
                                    if (destDataServer.DateTimeZoneColumns.Contains(columnData.D.SelectedFieldItemText))
                                    {
                                        parameters.Add("@" + columnData.D.SelectedFieldItemText, ((DateTime)columnData.MongoDataValue).ToUniversalTime());
                                    }
                                    else
                                    {
                                        parameters.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                                    }
                                }
                            }
                            else
                            {
                                if (((columnData.MongoDataValue == null) && (columnData.OldMongoDataValue != null)) || ((columnData.MongoDataValue != null) && (columnData.OldMongoDataValue == null)) || !Util.Util.IsEqualObject(columnData.MongoDataValue, columnData.OldMongoDataValue))
                                {
                                    if (IsValidUpdate(columnData, sqlDataRow))
                                    {
                                        colsSQL += $"`{columnData.D.SelectedFieldItemText}` = @{columnData.D.SelectedFieldItemText},";

                                        if (destDataServer.DateTimeZoneColumns.Contains(columnData.D.SelectedFieldItemText))
                                        {
                                            parameters.Add("@" + columnData.D.SelectedFieldItemText, ((DateTime)columnData.MongoDataValue).ToUniversalTime());
                                        }
                                        else
                                        {
                                            parameters.Add("@" + columnData.D.SelectedFieldItemText, columnData.MongoDataValue);
                                        }
                                    }
                                }
                            }
                        }
                    }

                }
            }
            if (sqlDataRow.IsNeedUpdateDelted && !parameters.ContainsKey("@" + _query.Query.DataIntegrity.DeletedField))
            {
                colsSQL += $"`{_query.Query.DataIntegrity.DeletedField}` = @{_query.Query.DataIntegrity.DeletedField},";
                parameters.Add("@" + _query.Query.DataIntegrity.DeletedField, 0);
            }
            if (colsSQL.Length == 0)
            {
                return false;
            }
            if (_query.InsertAndUpdateInfo.HasContentCheckUpdate && !IsValidUpdate(sqlDataRow))
            {
                return false;
            }
            // Removes the trailing comma left by the clause loop; the empty check above guarantees
            // at least one clause.
            colsSQL = colsSQL.Substring(0, colsSQL.Length - 1);
            var query = $"UPDATE {destDataServer._query.MongoDBConnectionInfo.CollectionName} SET {colsSQL} WHERE `{destDataServer.KeyColumn}` = @{destDataServer.KeyColumn}";

            if (_query.InsertAndUpdateInfo.AllowUpdateMulti && sqlDataRow.MultiRowData != null && sqlDataRow.MultiRowData is DataTable)
            {
                var rsNewMulti = false;
                foreach (DataRow iMatchRow in ((DataTable)sqlDataRow.MultiRowData).Rows)
                {
                    var pKeyVal = iMatchRow[destDataServer.KeyColumn];
                    if (pKeyVal == null)
                    {
                        continue;
                    }
                    if (!parameters.ContainsKey("@" + destDataServer.KeyColumn))
                    {
                        parameters.Add("@" + destDataServer.KeyColumn, pKeyVal);
                    }
                    else
                    {
                        parameters["@" + destDataServer.KeyColumn] = pKeyVal;
                    }
                    if (MySQLHelper.ExecuteNonQuery(query, destDataServer._mysqlConnection, parameters) > 0)
                    {
                        rsNewMulti = true;
                    }
                }
                return rsNewMulti;
            }
            var keyVal = sqlDataRow.GetMongoFieldValueOrDefault(destDataServer.KeyColumn);
            if (keyVal == null)
            {
                keyVal = destDataServer.KeyValue;
            }
            parameters.Add("@" + destDataServer.KeyColumn, keyVal);
            return MySQLHelper.ExecuteNonQuery(query, destDataServer._mysqlConnection, parameters) > 0;
        }

        /// <summary>
        /// Runs a column's own validation script. Without a check function the column is always
        /// valid. A MappingColumnIdx of -1 means no mapping info, and the column is then rejected.
        /// </summary>
        bool IsValidUpdate(ColumnDataObj columnData, RowInfo sqlDataRow)
        {
            if (!columnData.D.HasCheckUpdateFunc)
            {
                return true;
            }
            var lMappingColumnInfo = (columnData.D.MappingColumnIdx == -1) ? (null) : _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
            if (lMappingColumnInfo == null)
            {
                return false;
            }
            // The row's source data is built lazily here, so the script always receives it.
            if (sqlDataRow.SQLServerRowData == null)
            {
                sqlDataRow.InitSQLServerRowData();
            }
            // For each checked column the value used is the old value when the new one is null or
            // the column is custom, otherwise the new one. New null with old 7 gives 7; a custom
            // column with new 3 and old 9 gives 9. Two checked columns with the same target name
            // make Add throw.
            var columnDataOldDic = new Dictionary<string, object>();
            foreach (var iColumnData in sqlDataRow.ColumnDatas)
            {
                if (iColumnData.D.IsChecked)
                {
                    columnDataOldDic.Add(iColumnData.D.SelectedFieldItemText, (((iColumnData.MongoDataValue == null) || (iColumnData.D.IsCustomColumn)) ? (iColumnData.OldMongoDataValue) : (iColumnData.MongoDataValue)));
                }
            }
            // The source MongoDB collection is passed when set, otherwise the destination's source
            // connection. The column's candidate new value is passed separately from the
            // dictionary. The result is cast to bool, so the script must return a bool.
            return (bool)CSharpScriptEngine.ExcuteInValidFun(_mongoDbCollection ?? _destDataServer?._srcMongoDbConnection, _extParam, _query, lMappingColumnInfo, columnData.MongoDataValue, sqlDataRow.SQLServerRowData, columnDataOldDic, this);
        }

        /// <summary>
        /// Row-level check used when HasContentCheckUpdate is on. It builds the same value
        /// dictionary as the column overload but runs InsertAndUpdateInfo.CheckUpdateFunction, with
        /// no single-column value.
        /// </summary>
        bool IsValidUpdate(RowInfo sqlDataRow)
        {
            if (sqlDataRow.SQLServerRowData == null)
            {
                sqlDataRow.InitSQLServerRowData();
            }
            var columnDataOldDic = new Dictionary<string, object>();
            foreach (var iColumnData in sqlDataRow.ColumnDatas)
            {
                if (iColumnData.D.IsChecked)
                {
                    columnDataOldDic.Add(iColumnData.D.SelectedFieldItemText, (((iColumnData.MongoDataValue == null) || (iColumnData.D.IsCustomColumn)) ? (iColumnData.OldMongoDataValue) : (iColumnData.MongoDataValue)));
                }
            }
            return (bool)CSharpScriptEngine.ExcuteInValidFun(_mongoDbCollection ?? _destDataServer?._srcMongoDbConnection, _extParam, _query, _query.InsertAndUpdateInfo.CheckUpdateFunction, sqlDataRow.SQLServerRowData, columnDataOldDic, this);
        }

        /// <summary>
        /// Stops at the first checked mapping column that is enabled for insert or update; an empty
        /// or all-unchecked list yields false.
        /// </summary>
        bool IsHasInsertAndUpdateColumn()
        {
            foreach (MappingColumnInfo iColumnData in _query.MappingInfo.MappingColumnInfos)
            {
                if (!iColumnData.IsChecked) continue;
                if (iColumnData.IsInsertChecked || iColumnData.IsUpdateChecked)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks the connection-string helper from the destination server type. Any other type
        /// leaves the string null and returns without creating _triggerData.
        /// </summary>
        void GetDestConnectionString()
        {
            string connectionString = null;
            switch (_query.MongoDBConnectionInfo.ServerType)
            {
                case (int)ServerTypeEnum.MongoDB:
                    connectionString = MongoDbHelper.GetMongoConnectionString(_query.MongoDBConnectionInfo);
                    break;
                case (int)ServerTypeEnum.SQLServer:
                    connectionString = SQLServerHelper.GetSqlConnectionString(_query.MongoDBConnectionInfo);
                    break;
                case (int)ServerTypeEnum.MySQL:
                    connectionString = MySQLHelper.GetSqlConnectionString(_query.MongoDBConnectionInfo);
                    break;
            }
            if (connectionString == null)
            {
                return;
            }
            // _triggerData and its ResponseDatas are created only when missing, so data stored by
            // earlier calls survives.
            if (_triggerData == null)
            {
                _triggerData = new ExecTriggerData();
            }
            if (_triggerData.ResponseDatas == null)
            {
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }
            // The first stored value wins; repeated calls never overwrite dstConnectionString.
            if (!_triggerData.ResponseDatas.ContainsKey("dstConnectionString"))
            {
                _triggerData.ResponseDatas.Add("dstConnectionString", connectionString);
            }
        }

        /// <summary>
        /// Builds the source connection string for SQL Server, MySQL, Oracle or MongoDB sources and
        /// stores it under srcConnectionString, keeping any value already stored. An API source
        /// stores no connection string; it sets _triggerData.Url instead and then returns at the
        /// null check below.
        /// </summary>
        void GetSrcConnectionString()
        {
            string connectionString = null;
            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.SQLServer)
            {
                connectionString = SQLServerHelper.GetSqlConnectionString(_query.SQLConnectionInfo);
            }
            else
            {
                if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MySQL)
                {
                    connectionString = MySQLHelper.GetSqlConnectionString(_query.SQLConnectionInfo);
                }
                else
                {
                    if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.Oracle)
                    {
                        connectionString = OracleServerHelper.GetConnectionString(_query.SQLConnectionInfo);
                    }
                    else
                    {
                        if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.MongoDB)
                        {
                            connectionString = MongoDbHelper.GetMongoConnectionString(_query.SQLConnectionInfo);
                        }
                        else
                        {
                            if (_query.SQLConnectionInfo.ServerType == (int)ServerTypeEnum.API)
                            {
                                if (_triggerData == null)
                                {
                                    _triggerData = new ExecTriggerData();
                                }
                                // Any exception while formatting the URL from ServerName is
                                // swallowed, leaving Url as it was.
                                try
                                {
                                    _triggerData.Url = _query.SQLConnectionInfo.GetFormatOrderValue(_query, _query.SQLConnectionInfo.ServerName, true);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            if (connectionString == null)
            {
                return;
            }
            if (_triggerData == null)
            {
                _triggerData = new ExecTriggerData();
            }
            if (_triggerData.ResponseDatas == null)
            {
                _triggerData.ResponseDatas = new Dictionary<string, object>();
            }
            // As with the destination string, an existing srcConnectionString entry is kept rather
            // than replaced.
            if (!_triggerData.ResponseDatas.ContainsKey("srcConnectionString"))
            {
                _triggerData.ResponseDatas.Add("srcConnectionString", connectionString);
            }
        }
    }
}
