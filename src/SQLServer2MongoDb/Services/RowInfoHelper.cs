/*
 * Turns one source record (a SQL Server, MySQL or Oracle reader row, a MongoDB BsonDocument, or an
 * already built parent RowInfo) into a RowInfo whose ColumnDatas hold one ColumnDataObj per
 * BaseColumnData entry, each tied to its MappingColumnInfo through MappingColumnIdx. Each Create
 * overload reads a raw value through the matching Get...DataValue converter, which picks a typed
 * CLR or BSON value from the mapped data type name. It then applies the insert-not-null rule and
 * raises the row's converter, insert and update flags. A failing field marks the row with IsError,
 * appends to ErrorMsg and logs to the query, but the loop goes on, so every column slot is still
 * filled. The reader and document overloads add a trailing _ROW_INDEX column; GetJoinColumnInfo
 * splits join expressions, and GetSQLDataValueRow separately converts DataRow values to target
 * MongoDB types.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Options;
using Xceed.Wpf.Toolkit.Core;
using MongoDB.Bson;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Text.RegularExpressions;
using static SQLServer2MongoDb.Services.QueryServiceInfomation;

namespace SQLServer2MongoDb.Services
{
    /// <summary>
    /// Static helpers with no fields of their own; everything they read comes from their arguments,
    /// and their side effects land only on the RowInfo being built and on the query logs.
    /// </summary>
    public static class RowInfoHelper
    {
        /// <summary>
        /// 创建 _ROW_INDEX 列
        /// </summary>
        public static ColumnDataObj CreateRowIndexColumn(int rowIndex)
        {
            // Builds a synthetic column for the row number: IsChecked is on while every insert,
            // update and check flag is off, and _ROW_INDEX is used as both the SQL column name and
            // the selected field text.
            var rowIndexColumn = new ColumnDataObj(new BaseColumnDataObj(-1)
            {
                IsChecked = true,
                IsCustomColumn = false,
                IsDuplicateColumn = false,
                SQLColumnName = "_ROW_INDEX",
                SelectedFieldItemText = "_ROW_INDEX",
                IsInsertChecked = false,
                IsInsertNotNullChecked = false,
                IsUpdateChecked = false,
                IsUpdateIfNullChecked = false,
                CompareValueType = 0,
                HasCheckInsertFunc = false,
                HasCheckUpdateFunc = false,
            });
            // The stored number is one-based: a rowIndex of 0 gives 1 and a rowIndex of 41 gives
            // 42. The same number goes into the SQL, Mongo and old Mongo values, so all three
            // start equal.
            rowIndexColumn.SQLDataValue = rowIndex + 1;
            rowIndexColumn.MongoDataValue = rowIndex + 1;
            rowIndexColumn.OldMongoDataValue = rowIndex + 1;
            return rowIndexColumn;
        }

        /// <summary>
        /// 创建 _FILE_NAME 列
        /// </summary>
        public static ColumnDataObj CreateFileNameColumn(string fileName)
        {
            // Same settings as the _ROW_INDEX column, except that the name is _FILE_NAME and the
            // value is text.
            var fileNameColumn = new ColumnDataObj(new BaseColumnDataObj(-1)
            {
                IsChecked = true,
                IsCustomColumn = false,
                IsDuplicateColumn = false,
                SQLColumnName = "_FILE_NAME",
                SelectedFieldItemText = "_FILE_NAME",
                IsInsertChecked = false,
                IsInsertNotNullChecked = false,
                IsUpdateChecked = false,
                IsUpdateIfNullChecked = false,
                CompareValueType = 0,
                HasCheckInsertFunc = false,
                HasCheckUpdateFunc = false,
            });
            // The given file name goes unchanged into all three value slots, so they start equal;
            // a null name stays null in each of them.
            fileNameColumn.SQLDataValue = fileName;
            fileNameColumn.MongoDataValue = fileName;
            fileNameColumn.OldMongoDataValue = fileName;
            return fileNameColumn;
        }

        /// <summary>
        /// Builds one RowInfo from the current row of a SQL Server reader. The reader must already
        /// be positioned on a row, because every plain column is read through its name indexer.
        /// </summary>
        public static QueryServiceInfomation.RowInfo Create(
            System.Data.SqlClient.SqlDataReader row,
            MappingModel MappingInfo, int rowIndex,
            ColumnDataManager columnDataManager)
        {
            // Sized one slot larger than BaseColumnData: with 3 base columns the array has 4
            // entries, slots 0 to 2 for the mapped columns and slot 3 for _ROW_INDEX.
            var sqlData = new QueryServiceInfomation.RowInfo(columnDataManager.BaseColumnData.Length + 1);
            short sqlDataIdx = 0;
            foreach (var bcob in columnDataManager.BaseColumnData)
            {
                // Wraps the base entry in a new ColumnDataObj for this row. The MappingColumnIdx
                // on its D then picks the MappingColumnInfo that drives how the value is read.
                var cob = new ColumnDataObj(bcob);
                var column = MappingInfo.MappingColumnInfos[cob.D.MappingColumnIdx];
                try
                {
                   // Join columns always go to the converter, which returns null itself for a
                   // database null. Plain columns are read only when they are not custom and not
                   // DBNull, so GetSQLDataValue never sees DBNull for them. Custom and null
                   // columns leave SQLDataValue as the ColumnDataObj constructor set it.
                   if (column.IsJoinColumn)
                    {
                        cob.SQLDataValue = GetSQLDataValue(row, column);

                    }
                    else if (!column.IsCustomColumn && row[column.SQLColumnName] != System.DBNull.Value)
                    {
                        cob.SQLDataValue = GetSQLDataValue(row, column);
                    }

                    // Required check: a null value, or one whose text is empty, throws, and the
                    // catch below turns that into a row error. Custom columns are exempt. For
                    // example, an nvarchar holding "" in a column with IsInsertNotNullChecked
                    // produces "Error at field X: Column Y is required".
                    if (!column.IsCustomColumn && cob.D.IsInsertNotNullChecked)
                    {
                        if (cob.SQLDataValue == null || cob.SQLDataValue.ToString() == "")
                        {
                            throw new Exception($"Column {cob.D.SQLColumnName} is required");
                        }
                    }

                    // These flags only ever move from false to true, so after the loop each one
                    // says whether any column asked for a converter, an insert or an update.
                    // Because they come after the reads and the required check inside the try, a
                    // column that failed earlier adds no flags.
                    if (column.IsChecked && column.EnableConverter)
                    {
                        sqlData.HasColumnConverter = true;
                    }
                    if (cob.D.IsInsertChecked)
                    {
                        sqlData.HasInsertField = true;
                    }
                    if (cob.D.IsUpdateChecked)
                    {
                        sqlData.HasUpdateField = true;
                    }




                }
                catch (Exception e)
                {
                    // A field error doesn't stop the row: IsError is set, the message is added,
                    // and the column is still stored below. The first message starts ErrorMsg and
                    // each later one is joined with a newline. An inner exception's message is
                    // preferred over the outer message.
                    sqlData.IsError = true;
                    if (sqlData.ErrorMsg == null)
                    {
                        sqlData.ErrorMsg = "Error at field " + column.SelectedFieldItemText + ": " + (e?.InnerException?.Message ?? e.Message);
                    }
                    else
                    {
                        sqlData.ErrorMsg += "\nError at field " + column.SelectedFieldItemText + ": " + (e?.InnerException?.Message ?? e.Message);
                    }
                    // The full exception is logged to the query together with the field text and
                    // the mapping column's Index.
                    columnDataManager.Query.AddLog(LogItem.Error(e, $"Error at field {column.SelectedFieldItemText}[{column.Index}]"));
                }

                // Stored whether or not the field failed, so slot positions always follow
                // BaseColumnData order and the _ROW_INDEX slot is always the last one.
                sqlData.ColumnDatas[sqlDataIdx] = cob;
                sqlDataIdx++;
            }

            // 添加 _ROW_INDEX 列
            sqlData.ColumnDatas[sqlDataIdx] = CreateRowIndexColumn(rowIndex);

            // Per-field problems are reported only through IsError and ErrorMsg; no exception from
            // the per-field steps leaves this method.
            return sqlData;
        }

        /// <summary>
        /// Same steps as the SQL Server overload, reading through GetMySQLDataValue. That converter
        /// also wraps parse failures in an exception naming the value and the data type, and that
        /// message is what lands in ErrorMsg.
        /// </summary>
        public static QueryServiceInfomation.RowInfo Create(
           MySql.Data.MySqlClient.MySqlDataReader row,
           MappingModel MappingInfo, int rowIndex,
           ColumnDataManager columnDataManager)
        {
            // Sized for the base columns plus the trailing _ROW_INDEX slot, as in the other reader
            // overloads.
            var sqlData = new QueryServiceInfomation.RowInfo(columnDataManager.BaseColumnData.Length + 1);
            int sqlDataIdx = 0;
            foreach (var bcob in columnDataManager.BaseColumnData)
            {
                var cob = new ColumnDataObj(bcob);
                var column = MappingInfo.MappingColumnInfos[cob.D.MappingColumnIdx];
                try
                {
                    // For a dotted join column the converter may scan the reader's schema table to
                    // find the column by table and name. It throws when nothing matches, and that
                    // becomes a field error here.
                    if (column.IsJoinColumn)
                    {
                        cob.SQLDataValue = GetMySQLDataValue(row, column);

                    }
                    else if (!column.IsCustomColumn && row[column.SQLColumnName] != System.DBNull.Value)
                    {
                        cob.SQLDataValue = GetMySQLDataValue(row, column);
                    }

                    // Same required rule as the other overloads: custom columns are exempt, and a
                    // null value or empty text is rejected.
                    if (!column.IsCustomColumn && cob.D.IsInsertNotNullChecked)
                    {
                        if (cob.SQLDataValue == null || cob.SQLDataValue.ToString() == "")
                        {
                            throw new Exception($"Column {cob.D.SQLColumnName} is required");
                        }
                    }

                    if (column.IsChecked && column.EnableConverter)
                    {
                        sqlData.HasColumnConverter = true;
                    }
                    if (cob.D.IsInsertChecked)
                    {
                        sqlData.HasInsertField = true;
                    }
                    if (cob.D.IsUpdateChecked)
                    {
                        sqlData.HasUpdateField = true;
                    }




                }
                catch (Exception e)
                {
                    sqlData.IsError = true;
                    if (sqlData.ErrorMsg == null)
                    {
                        sqlData.ErrorMsg = "Error at field " + column.SelectedFieldItemText + ": " + (e?.InnerException?.Message ?? e.Message);
                    }
                    else
                    {
                        sqlData.ErrorMsg += "\nError at field " + column.SelectedFieldItemText + ": " + (e?.InnerException?.Message ?? e.Message);
                    }
                    columnDataManager.Query.AddLog(LogItem.Error(e, $"Error at field {column.SelectedFieldItemText}[{column.Index}]"));
                }

                // Stored even after an error, so that the slot order still follows BaseColumnData.
                sqlData.ColumnDatas[sqlDataIdx] = cob;
                sqlDataIdx++;
            }

            // 添加 _ROW_INDEX 列
            sqlData.ColumnDatas[sqlDataIdx] = CreateRowIndexColumn(rowIndex);

            return sqlData;
        }

        /// <summary>
        /// Same flow for an Oracle reader, converting through GetOracleDataValue. A join column
        /// needs an AS alias, because the one-output GetJoinColumnInfo it uses throws without one.
        /// </summary>
        public static QueryServiceInfomation.RowInfo Create(
        Oracle.DataAccess.Client.OracleDataReader row,
        MappingModel MappingInfo, int rowIndex,
        ColumnDataManager columnDataManager)
        {
            var sqlData = new QueryServiceInfomation.RowInfo(columnDataManager.BaseColumnData.Length + 1);
            short sqlDataIdx = 0;
            foreach (var bcob in columnDataManager.BaseColumnData)
            {
                var cob = new ColumnDataObj(bcob);
                var column = MappingInfo.MappingColumnInfos[cob.D.MappingColumnIdx];
                try
                {
                    // Join values are read by their alias, and a DBNull becomes null inside the
                    // converter.
                    if (column.IsJoinColumn)
                    {
                        cob.SQLDataValue = GetOracleDataValue(row, column);

                    }
                    else if (!column.IsCustomColumn && row[column.SQLColumnName] != System.DBNull.Value)
                    {
                        cob.SQLDataValue = GetOracleDataValue(row, column);
                    }

                    if (!column.IsCustomColumn && cob.D.IsInsertNotNullChecked)
                    {
                        if (cob.SQLDataValue == null || cob.SQLDataValue.ToString() == "")
                        {
                            throw new Exception($"Column {cob.D.SQLColumnName} is required");
                        }
                    }

                    if (column.IsChecked && column.EnableConverter)
                    {
                        sqlData.HasColumnConverter = true;
                    }
                    if (cob.D.IsInsertChecked)
                    {
                        sqlData.HasInsertField = true;
                    }
                    if (cob.D.IsUpdateChecked)
                    {
                        sqlData.HasUpdateField = true;
                    }




                }
                catch (Exception e)
                {
                    sqlData.IsError = true;
                    if (sqlData.ErrorMsg == null)
                    {
                        sqlData.ErrorMsg = "Error at field " + column.SelectedFieldItemText + ": " + (e?.InnerException?.Message ?? e.Message);
                    }
                    else
                    {
                        sqlData.ErrorMsg += "\nError at field " + column.SelectedFieldItemText + ": " + (e?.InnerException?.Message ?? e.Message);
                    }
                    columnDataManager.Query.AddLog(LogItem.Error(e, $"Error at field {column.SelectedFieldItemText}[{column.Index}]"));
                }

                sqlData.ColumnDatas[sqlDataIdx] = cob;
                sqlDataIdx++;
            }

            // 添加 _ROW_INDEX 列
            sqlData.ColumnDatas[sqlDataIdx] = CreateRowIndexColumn(rowIndex);

            return sqlData;
        }

        /// <summary>
        /// Builds a row from a MongoDB document, treating each SQLColumnName as a field name of
        /// that document.
        /// </summary>
        public static QueryServiceInfomation.RowInfo Create(
        MongoDB.Bson.BsonDocument row,
        MappingModel MappingInfo, int rowIndex,
        ColumnDataManager columnDataManager)
        {
            var sqlData = new QueryServiceInfomation.RowInfo(columnDataManager.BaseColumnData.Length + 1);
            short sqlDataIdx = 0;
            foreach (var bcob in columnDataManager.BaseColumnData)
            {
                var cob = new ColumnDataObj(bcob);
                var column = MappingInfo.MappingColumnInfos[cob.D.MappingColumnIdx];
                try
                {
                    // There is no join handling here. BsonDocument.Contains checks only top-level
                    // names, so a dotted name is not followed into subdocuments. A missing field,
                    // a BsonNull value or a custom column leaves SQLDataValue unset; only present
                    // non-null fields reach GetMongoDataValue.
                    if (!column.IsCustomColumn && row.Contains(column.SQLColumnName) && row[column.SQLColumnName] != MongoDB.Bson.BsonNull.Value)
                    {
                        cob.SQLDataValue = GetMongoDataValue(row, column);
                    }

                    // A field missing from the document fails this check just like a null one when
                    // the column requires a value.
                    if (!column.IsCustomColumn && cob.D.IsInsertNotNullChecked)
                    {
                        if (cob.SQLDataValue == null || cob.SQLDataValue.ToString() == "")
                        {
                            throw new Exception($"Column {cob.D.SQLColumnName} is required");
                        }
                    }

                    if (column.IsChecked && column.EnableConverter)
                    {
                        sqlData.HasColumnConverter = true;
                    }
                    if (cob.D.IsInsertChecked)
                    {
                        sqlData.HasInsertField = true;
                    }
                    if (cob.D.IsUpdateChecked)
                    {
                        sqlData.HasUpdateField = true;
                    }




                }
                catch (Exception e)
                {
                    sqlData.IsError = true;
                    if (sqlData.ErrorMsg == null)
                    {
                        sqlData.ErrorMsg = "Error at field " + column.SelectedFieldItemText + ": " + (e?.InnerException?.Message ?? e.Message);
                    }
                    else
                    {
                        sqlData.ErrorMsg += "\nError at field " + column.SelectedFieldItemText + ": " + (e?.InnerException?.Message ?? e.Message);
                    }
                    columnDataManager.Query.AddLog(LogItem.Error(e, $"Error at field {column.SelectedFieldItemText}[{column.Index}]"));
                }

                sqlData.ColumnDatas[sqlDataIdx] = cob;
                sqlDataIdx++;
            }

            // 添加 _ROW_INDEX 列
            sqlData.ColumnDatas[sqlDataIdx] = CreateRowIndexColumn(rowIndex);

            return sqlData;
        }

        /// <summary>
        /// Builds a row by copying values out of an already built parent RowInfo through
        /// GetSQLColumnValue, keyed by SQLColumnName. Unlike the reader overloads, no _ROW_INDEX
        /// slot is added, so the arrays are exactly BaseColumnData.Length long. Errors are logged
        /// to _query rather than to columnDataManager.Query.
        /// </summary>
        public static QueryServiceInfomation.RowInfo Create(
            QueryServiceInfomation.RowInfo parentSQLData,
            QueryViewModel _query, Guid multiParentQuerySubId,
            ColumnDataManager columnDataManager)
        {
            // Fan-out case: when the parent holds sub rows and the given id equals this query's
            // id, one child RowInfo is built per sub row. Otherwise a single row is built from the
            // parent itself. A null or empty SubRowInfos always takes the single-row branch.
            if (parentSQLData.SubRowInfos != null
                && parentSQLData.SubRowInfos.Count > 0
                && multiParentQuerySubId == _query.Query.Id)
            {
                // The container row only gets the SubRowInfos list. This method fills none of its
                // ColumnDatas slots and never touches its flags or error fields, because those are
                // set on each child.
                var sqlData = new QueryServiceInfomation.RowInfo(columnDataManager.BaseColumnData.Length);
                sqlData.SubRowInfos = new List<RowInfo>();
                foreach (var prdRow in parentSQLData.SubRowInfos)
                {
                    // Each child has its own flags and error message, so one failing sub row
                    // doesn't mark the others. Two sub rows give two children, in the same order
                    // as the parent's list.
                    var prowData = new QueryServiceInfomation.RowInfo(columnDataManager.BaseColumnData.Length);
                    short sqlDataIdx = 0;
                    foreach (var bcob in columnDataManager.BaseColumnData)
                    {
                        var cob = new ColumnDataObj(bcob);
                        var column = _query.MappingInfo.MappingColumnInfos[cob.D.MappingColumnIdx];
                        try
                        {
                            if (!column.IsCustomColumn)
                            {
                                // The sub row's value is copied as it is returned, with no DBNull
                                // test and no type conversion at this point.
                                cob.SQLDataValue = prdRow.GetSQLColumnValue(column.SQLColumnName);
                            }
                            if (!column.IsCustomColumn && cob.D.IsInsertNotNullChecked)
                            {
                                if (cob.SQLDataValue == null || cob.SQLDataValue.ToString() == "")
                                {
                                    throw new Exception($"Column {cob.D.SQLColumnName} is required");
                                }
                            }

                            if (column.IsChecked && column.EnableConverter)
                            {
                                prowData.HasColumnConverter = true;
                            }
                            if (cob.D.IsInsertChecked)
                            {
                                prowData.HasInsertField = true;
                            }
                            if (cob.D.IsUpdateChecked)
                            {
                                prowData.HasUpdateField = true;
                            }
                        }
                        catch (Exception e)
                        {
                            prowData.IsError = true;
                            if (prowData.ErrorMsg == null)
                            {
                                prowData.ErrorMsg = "Error at field " + column.SelectedFieldItemText + ": " + (e?.InnerException?.Message ?? e.Message);
                            }
                            else
                            {
                                prowData.ErrorMsg += "\nError at field " + column.SelectedFieldItemText + ": " + (e?.InnerException?.Message ?? e.Message);
                            }
                            _query.AddLog(LogItem.Error(e, $"Error at field {column.SelectedFieldItemText}[{column.Index}]"));
                        }

                        prowData.ColumnDatas[sqlDataIdx] = cob;
                        sqlDataIdx++;
                    }

                    // The child is added even when IsError is set, so the list length always
                    // equals the parent's sub row count.
                    sqlData.SubRowInfos.Add(prowData);
                }

                return sqlData;
            }
            else
            {
                // Single-row branch: the same per-column steps, applied directly to the parent row
                // and its values.
                var sqlData = new QueryServiceInfomation.RowInfo(columnDataManager.BaseColumnData.Length);

                short sqlDataIdx = 0;
                foreach (var bcob in columnDataManager.BaseColumnData)
                {
                    var cob = new ColumnDataObj(bcob);
                    var column = _query.MappingInfo.MappingColumnInfos[cob.D.MappingColumnIdx];
                    try
                    {
                        if (!column.IsCustomColumn)
                        {
                            // Values come straight from the parent row by SQLColumnName, with no
                            // conversion.
                            cob.SQLDataValue = parentSQLData.GetSQLColumnValue(column.SQLColumnName);
                        }
                        if (!column.IsCustomColumn && cob.D.IsInsertNotNullChecked)
                        {
                            if (cob.SQLDataValue == null || cob.SQLDataValue.ToString() == "")
                            {
                                throw new Exception($"Column {cob.D.SQLColumnName} is required");
                            }
                        }

                        if (column.IsChecked && column.EnableConverter)
                        {
                            sqlData.HasColumnConverter = true;
                        }
                        if (cob.D.IsInsertChecked)
                        {
                            sqlData.HasInsertField = true;
                        }
                        if (cob.D.IsUpdateChecked)
                        {
                            sqlData.HasUpdateField = true;
                        }
                    }
                    catch (Exception e)
                    {
                        sqlData.IsError = true;
                        if (sqlData.ErrorMsg == null)
                        {
                            sqlData.ErrorMsg = "Error at field " + column.SelectedFieldItemText + ": " + (e?.InnerException?.Message ?? e.Message);
                        }
                        else
                        {
                            sqlData.ErrorMsg += "\nError at field " + column.SelectedFieldItemText + ": " + (e?.InnerException?.Message ?? e.Message);
                        }
                        _query.AddLog(LogItem.Error(e, $"Error at field {column.SelectedFieldItemText}[{column.Index}]"));
                    }

                    sqlData.ColumnDatas[sqlDataIdx] = cob;
                    sqlDataIdx++;
                }

                return sqlData;
            }
        }

        /// <summary>
        /// Converts one SQL Server column value to a CLR value chosen by the mapped
        /// SQLColumnDataType name. A non-join column is read by SQLColumnName without a DBNull
        /// test, so the caller must check for DBNull first, as Create does. An unlisted type name
        /// returns the reader value as it is.
        /// </summary>
        public static object GetSQLDataValue(System.Data.SqlClient.SqlDataReader reader, MappingColumnInfo columnInfo)
        {
            object value = null;
            if (columnInfo.IsJoinColumn)
            {
                // A join column must carry an AS alias, which is used as the reader column name.
                // For example, "o.name as orderName" is read as reader["orderName"], and a DBNull
                // there returns null before the switch.
                string joinTableName;
                RowInfoHelper.GetJoinColumnInfo(columnInfo.SQLColumnName, out joinTableName);
                value = reader[joinTableName];
                if (value == DBNull.Value)
                {
                    return null;
                }
            }
            else
            {
                value = reader[columnInfo.SQLColumnName];
            }

            string str = null;
            // Most numeric cases go through text: the reader value is turned into a string and
            // parsed again, so a value of another numeric type works if its text fits. Text that
            // doesn't fit throws FormatException or OverflowException, and Create records that as
            // a field error.
            switch (columnInfo.SQLColumnDataType)
            {
                case "varchar":
                case "nvarchar":
                case "ntext":
                case "nchar":
                case "text":
                case "char":
                case "xml":
                    str = value.ToString();
                    // A declared length of "1", compared as a string, yields a single char: the
                    // first character, or '\0' for an empty string. For example, "Y" returns 'Y'.
                    // Any other length returns the full string.
                    if (columnInfo.SQLColumnDataTypeLength == "1")
                    {
                        if (str.Length > 0)
                        {
                            return str[0];
                        }
                        return '\0';
                    }
                    return str;
                case "long raw":
                case "bfile":
                case "clob":
                case "blob":
                case "binary":
                case "varbinary":
                    // Binary types require the value to be a byte[]. With length "1" only the
                    // first byte is returned, and an empty array throws IndexOutOfRangeException.
                    var binaryValue = ((byte[])value);
                    if (columnInfo.SQLColumnDataTypeLength == "1")
                    {
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (byte?)((byte[])value)[0];
                        }
                        return ((byte[])value)[0];
                    }
                    return binaryValue;
                case "bit":
                    // The nullable and plain branches give the same runtime type, because a
                    // nullable that holds a value boxes as its underlying type; the split only
                    // changes the static cast.
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return (bool?)((bool)value);
                    }
                    return (bool)((bool)value);
                case "bigint":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return (long?)Int64.Parse(value.ToString());
                    }
                    return Int64.Parse(value.ToString());
                case "datetime":
                    // datetime is first cast to DateTime?, which unboxes a boxed DateTime just as
                    // well; the date types below cast to DateTime directly.
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return (DateTime?)((DateTime?)value);
                    }
                    return (DateTime)((DateTime)value);
                case "date":
                case "datetime2":
                case "smalldatetime":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return (DateTime?)((DateTime)value);
                    }
                    return (DateTime)((DateTime)value);
                case "datetimeoffset":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return (DateTimeOffset?)((DateTimeOffset)value);
                    }
                    return (DateTimeOffset)((DateTimeOffset)value);
                case "decimal":
                case "numeric":
                case "money":
                case "smallmoney":
                    // money and smallmoney share the decimal path. For example, a value of 12.50
                    // becomes text and parses back to 12.50m using the current culture.
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return (decimal?)Decimal.Parse(value.ToString());
                    }
                    return Decimal.Parse(value.ToString());
                case "image":
                // Row-version style types are returned as the raw byte[], without the length-1
                // shortcut used for binary.
                case "timestamp":
                case "filestream":
                case "rowversion":
                    return (byte[])value;
                case "float":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return (double?)Double.Parse(value.ToString());
                    }
                    return Double.Parse(value.ToString());
                case "int":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return (int?)Int32.Parse(value.ToString());
                    }
                    return Int32.Parse(value.ToString());
                case "real":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return (float?)float.Parse(value.ToString());
                    }
                    return float.Parse(value.ToString());
                case "smallint":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return (Int16?)Int16.Parse(value.ToString());
                    }
                    return Int16.Parse(value.ToString());
                case "sql_variant":
                    // sql_variant is returned untouched, as is any type name that isn't listed.
                    return value;
                case "time":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return (TimeSpan?)((TimeSpan)value);
                    }
                    return (TimeSpan)((TimeSpan)value);
                case "tinyint":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return (byte?)byte.Parse(value.ToString());
                    }
                    return byte.Parse(value.ToString());
                case "uniqueidentifier":
                    if (columnInfo.SQLDataTypeIsNullable)
                    {
                        return (Guid?)((Guid)value);
                    }
                    return (Guid)((Guid)value);

                default:
                    return value;
            }
        }

        /// <summary>
        /// MySQL version of the converter. It returns null for DBNull on every path, and wraps any
        /// conversion error in an exception that quotes the value and the type name.
        /// </summary>
        public static object GetMySQLDataValue(MySql.Data.MySqlClient.MySqlDataReader reader, MappingColumnInfo columnInfo)
        {
            object value = null;
            if (columnInfo.IsJoinColumn)
            {
                // The schema table is needed to tell apart same-named columns from different
                // tables; a null schema throws before any lookup happens.
                var dataSchema = reader.GetSchemaTable();
                if (dataSchema == null)
                {
                    throw new Exception("Empty field count");
                }
                string joinTableName;
                string joinDBName;
                // The second output receives the column part and the third the table part.
                // "orders.id" gives joinTableName "id" and joinDBName "orders", while "o.id as
                // oid" gives "oid" and an empty joinDBName.
                RowInfoHelper.GetJoinColumnInfo(columnInfo.SQLColumnName, out joinTableName, out joinDBName);
                if (joinDBName == "") // 没有数据库名，只用表名
                {
                    // An aliased join column is looked up directly by the alias through the
                    // reader's name indexer.
                    value = reader[joinTableName];
                    if (value == DBNull.Value)
                    {
                        return null;
                    }
                }
                else
                { // 有数据库名，需要比较数据库名和表名

                    // index starts at -1 and is incremented first, so it equals the current schema
                    // row's position. Schema rows describe the result columns in ordinal order, so
                    // the first row whose BaseTableName and ColumnName both match gives the
                    // ordinal passed to GetValue.
                    int index = -1;
                    bool columnFound = false;
                    foreach (DataRow dataRow in dataSchema.Rows)
                    {
                        index++;
                        var basetableName = dataRow["BaseTableName"].ToString();
                        if (basetableName != joinDBName)
                        {
                            continue;
                        }
                        var mysqlColumnName = dataRow["ColumnName"].ToString();
                        if (mysqlColumnName == joinTableName)
                        {
                            columnFound = true;
                            break;
                        }
                    }
                    // A dotted name with no matching table and column in the result throws, and
                    // Create records that as a field error.
                    if (!columnFound)
                    {
                        throw new Exception("Join column " + columnInfo.SQLColumnName + " not found");
                    }
                    value = reader.GetValue(index);
                    if (value == DBNull.Value)
                    {
                        return null;
                    }
                }
            }
            else
            {
                // Plain columns are DBNull-checked here too, so a null value never reaches the
                // switch below.
                value = reader[columnInfo.SQLColumnName];
                if (value == DBNull.Value)
                {
                    return null;
                }
            }
            // Cast and parse errors below are rewrapped with the value text, the type name and the
            // original message. The original exception is not attached as the inner one, so Create
            // reports this outer message.
            try
            {

                string str = null;
                switch (columnInfo.SQLColumnDataType)
                {
                    case "varchar":
                    case "nvarchar":
                    case "tinytext":
                    case "longtext":
                    case "ntext":
                    case "nchar":
                    case "text":
                    case "char":
                    // enum and the text types are handled like strings, including the length-1
                    // char rule.
                    case "enum":
                    case "xml":
                    case "mediumtext":
                        str = value.ToString();
                        if (columnInfo.SQLColumnDataTypeLength == "1")
                        {
                            if (str.Length > 0)
                            {
                                return str[0];
                            }
                            return '\0';
                        }
                        return str;

                    case "longblob":
                    case "long raw":
                    case "bfile":
                    case "blob":
                    case "clob":
                    case "binary":
                    case "varbinary":
                        var binaryValue = ((byte[])value);
                        if (columnInfo.SQLColumnDataTypeLength == "1")
                        {
                            if (columnInfo.SQLDataTypeIsNullable)
                            {
                                return (byte?)((byte[])value)[0];
                            }
                            return ((byte[])value)[0];
                        }
                        return binaryValue;
                    // bool and bit give true only when the value's text is exactly "1"; any other
                    // text, such as "0" or "2", gives false, for nullable and plain columns alike.
                    case "bool":
                    case "bit":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (value != null && value.ToString() == "1" ? true : false);
                        }
                        return (value != null && value.ToString() == "1" ? true : false);
                    // boolean needs an actual bool value and throws InvalidCastException
                    // otherwise, which the outer catch then rewraps.
                    case "boolean":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (bool?)((bool)value);
                        }
                        return (bool)((bool)value);
                    case "bigint":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (long?)Int64.Parse(value.ToString());
                        }
                        return Int64.Parse(value.ToString());
                    case "datetime":
                    // MySQL timestamp shares the datetime path, so the reader value has to unbox
                    // as a DateTime.
                    case "timestamp":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (DateTime?)((DateTime?)value);
                        }
                        return (DateTime)((DateTime)value);
                    case "date":
                    case "datetime2":
                    case "smalldatetime":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (DateTime?)((DateTime)value);
                        }
                        return (DateTime)((DateTime)value);
                    case "datetimeoffset":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (DateTimeOffset?)((DateTimeOffset)value);
                        }
                        return (DateTimeOffset)((DateTimeOffset)value);
                    case "decimal":
                    case "numeric":
                    case "money":
                    case "smallmoney":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (decimal?)Decimal.Parse(value.ToString());
                        }
                        return Decimal.Parse(value.ToString());
                    case "image":
                    case "filestream":
                    case "rowversion":
                        return (byte[])value;
                    case "float":
                    // double shares the float path, and both return a double.
                    case "double":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (double?)Double.Parse(value.ToString());
                        }
                        return Double.Parse(value.ToString());
                    case "integer":
                    case "int":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (int?)Int32.Parse(value.ToString());
                        }
                        return Int32.Parse(value.ToString());
                    case "real":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (float?)float.Parse(value.ToString());
                        }
                        return float.Parse(value.ToString());
                    case "smallint":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (Int16?)Int16.Parse(value.ToString());
                        }
                        return Int16.Parse(value.ToString());
                    case "sql_variant":
                        return value;
                    case "time":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (TimeSpan?)((TimeSpan)value);
                        }
                        return (TimeSpan)((TimeSpan)value);
                    case "tinyint":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (byte?)byte.Parse(value.ToString());
                        }
                        return byte.Parse(value.ToString());
                    case "uniqueidentifier":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (Guid?)((Guid)value);
                        }
                        return (Guid)((Guid)value);
                    // json: null or blank text gives null. Otherwise the text is deserialized into
                    // a dictionary of the top-level object's members. Text that is not a JSON
                    // object, such as an array like [1,2], fails to deserialize and the raw value
                    // is returned instead, so this case never throws.
                    case "json":
                        try
                        {
                            if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
                                return null;
                            return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<object, object>>(value.ToString());
                        }
                        catch
                        {
                            return value;
                        }

                    default:
                        return value;
                }
            }
            catch (Exception e)
            {
                // The message includes value.ToString(); value is never DBNull here, since every
                // read path returned earlier for that.
                throw new Exception("Parse value failed: " + value.ToString() + ", data type: " + columnInfo.SQLColumnDataType + ", exception: " + e.Message);

            }
        }

        /// <summary>
        /// Reads a value from a DataRow by SelectedFieldItemText. It converts the value to the
        /// target MongoDB type named in SelectedFieldDataTypeItemText, not by any source SQL type.
        /// </summary>
        public static object GetSQLDataValueRow(System.Data.DataRow reader, MappingColumnInfo columnInfo, DestDataServer destDataServer)
        {
            object value = reader[columnInfo.SelectedFieldItemText];

            // notNull is true when the field is absent from destDataServer.NotNullColumns. So a
            // null value in a listed field throws, a null in an unlisted field returns null, and
            // any other value goes to the switch.
            var notNull = !destDataServer.NotNullColumns.Contains(columnInfo.SelectedFieldItemText);
            if (value == null && !notNull)
            {
                throw new Exception("Column " + columnInfo.SelectedFieldItemText + " required value");
            }
            else if (value == null && notNull)
            {
                return null;
            }
            else
            {
                var valueInt32 = 0;
                var valueInt64 = (long)0;
                var valueDouble = (double)0.0;
                var valueDecimal = (decimal)0;
                string str = columnInfo.SelectedFieldDataTypeItemText;
                // Conversion goes through text again. For example, Int64 with a value of 7 becomes
                // "7" and returns 7L. Unparsable text throws FormatException straight to the
                // caller, because this method has no catch.
                switch (str)
                {
                    case "Int32":
                        valueInt32 = Int32.Parse(value.ToString());
                        return notNull ? (Int32)valueInt32 : (Int32?)valueInt32;
                    case "Int64":
                        valueInt64 = Int64.Parse(value.ToString());
                        return notNull ? (Int64)valueInt64 : (Int64?)valueInt64;
                    case "String":
                        return value.ToString();
                    case "ObjectId":
                        return ObjectId.Parse(value.ToString());
                    case "Decimal":
                        valueDecimal = Decimal.Parse(value.ToString());
                        return notNull ? (decimal)valueDecimal : (decimal?)valueDecimal;
                    // Decimal128 is parsed into a .NET decimal exactly like Decimal; no Decimal128
                    // value is built here.
                    case "Decimal128":
                        valueDecimal = Decimal.Parse(value.ToString());
                        return notNull ? (decimal)valueDecimal : (decimal?)valueDecimal;
                    case "Double":
                        valueDouble = Double.Parse(value.ToString());
                        return notNull ? (double)valueDouble : (double?)valueDouble;
                    case "Binary":
                        return (byte[])value;
                    case "Boolean":
                        // Boolean.Parse accepts only the words true or false, in any case and with
                        // surrounding white space; other text throws FormatException.
                        return notNull ? (Boolean)Boolean.Parse(value.ToString()) : (Boolean?)Boolean.Parse(value.ToString());
                    // Date keeps only the date part, with the time set to midnight; DateTime and
                    // Timestamp keep the full parsed value.
                    case "Date":
                        return DateTime.Parse(value.ToString()).Date;
                    case "DateTime":
                    case "Timestamp":
                        return DateTime.Parse(value.ToString());
                    case "Object":
                        return value;
                    case "Guid":
                        // The text must be in a format that Guid.Parse accepts, or FormatException
                        // is thrown.
                        return notNull ? (Guid)Guid.Parse(value.ToString()) : (Guid?)Guid.Parse(value.ToString());
                    default:
                        return value;
                }
            }
        }

        /// <summary>
        /// Converts a field of a BsonDocument to a .NET or BSON value chosen by the BSON type name
        /// in SQLColumnDataType. A missing field or BsonNull returns null before the switch. An
        /// accessor that doesn't match the stored BSON type throws, and the catch rewraps that
        /// error with the raw value and the type name.
        /// </summary>
        public static object GetMongoDataValue(MongoDB.Bson.BsonDocument reader, MappingColumnInfo columnInfo)
        {
            if (!reader.Contains(columnInfo.SQLColumnName))
            {
                return null;
            }
            var bval = reader[columnInfo.SQLColumnName];
            if (bval == BsonNull.Value)
            {
                return null;
            }
            try
            {
                switch (columnInfo.SQLColumnDataType)
                {
                    case "Int32":
                        // The nullable flag only picks between the nullable and plain accessors.
                        // The boxed result is the same either way: an Int32 of 42 returns 42 in
                        // both branches.
                        return columnInfo.SQLDataTypeIsNullable ? (int?)bval.AsNullableInt32 : (int?)bval.AsInt32;
                    case "Int64":
                        return columnInfo.SQLDataTypeIsNullable ? (long?)bval.AsNullableInt64 : bval.AsNullableInt64;
                    case "String":
                        // String uses the raw value's text, so a non-string BSON value such as an
                        // Int32 of 5 still returns "5" rather than throwing.
                        return bval.RawValue.ToString();
                    case "ObjectId":
                        return columnInfo.SQLDataTypeIsNullable ? (ObjectId?)bval.AsNullableObjectId : (ObjectId?)bval.AsObjectId;
                    case "Decimal":
                        return columnInfo.SQLDataTypeIsNullable ? (decimal?)bval.AsNullableDecimal : (decimal?)bval.AsDecimal;
                    case "Decimal128":
                        return columnInfo.SQLDataTypeIsNullable ? (Decimal128?)bval.AsNullableDecimal128 : (Decimal128?)bval.AsDecimal128;
                    case "Double":
                        return columnInfo.SQLDataTypeIsNullable ? (double?)bval.AsNullableDouble : (double?)bval.AsDouble;
                    case "Binary":
                        return bval.AsByteArray;
                    case "Boolean":
                        return columnInfo.SQLDataTypeIsNullable ? (bool?)bval.AsNullableBoolean : (bool?)bval.AsBoolean;
                    case "DateTime":
                    case "Date":
                        // DateTime and Date are converted to local time, so the returned value
                        // depends on the machine's time zone.
                        return columnInfo.SQLDataTypeIsNullable ? (DateTime?)bval.ToNullableLocalTime() : (DateTime?)bval.ToLocalTime();
                    case "Timestamp":
                        // Timestamp values are read as a BsonTimestamp and converted to local time
                        // in the same way.
                        return columnInfo.SQLDataTypeIsNullable ? (DateTime?)bval.AsBsonTimestamp.ToNullableLocalTime() : (DateTime?)bval.AsBsonTimestamp.ToLocalTime();
                    case "Object":
                        // Object returns documents and arrays as BSON objects, and any other value
                        // as its raw .NET value.
                        if (bval.IsBsonDocument)
                        {
                            return bval.AsBsonDocument;
                        }
                        if (bval.IsBsonNull)
                        {
                            return bval.AsBsonNull;
                        }
                        if (bval.IsBsonArray)
                        {
                            return bval.AsBsonArray;
                        }
                        return bval.RawValue;
                    case "Regex":
                        return bval.AsRegex;
                    case "BsonRegularExpression":
                        return bval.AsBsonRegularExpression;
                    case "BsonSymbol":
                        return bval.AsBsonSymbol;
                    case "BsonJavaScript":
                        return bval.AsBsonJavaScript;
                    case "BsonJavaScriptWithScope":
                        return bval.AsBsonJavaScriptWithScope;
                    case "MaxKey":
                        return bval.AsBsonMaxKey;
                    case "MinKey":
                        return bval.AsBsonMinKey;
                    case "Document":
                    // Document and Null share one rule: an array comes back as a BsonArray, and
                    // anything else as its raw value.
                    case "Null":
                        if (bval.IsBsonArray)
                        {
                            return bval.AsBsonArray;
                        }
                        return bval.RawValue;
                    case "Undefined":
                        return bval.AsBsonUndefined;
                    case "Guid":
                        return columnInfo.SQLDataTypeIsNullable ? (Guid?)bval.AsNullableGuid : (Guid?)bval.AsGuid;
                    case "ObjectArray":
                        // ObjectArray returns the array's elements as BsonValue items, or the raw
                        // value when the field isn't an array.
                        if (bval.IsBsonArray)
                        {
                            return bval.AsBsonArray.Values;
                        }
                        return bval.RawValue;
                    default:
                        return bval.RawValue;
                }
            }
            catch (Exception e)
            {
                // The null-conditional call keeps the message from failing when RawValue is null.
                throw new Exception("Parse value failed: " + bval.RawValue?.ToString() + ", data type: " + columnInfo.SQLColumnDataType + ", exception: " + e.Message);
            }
        }

        /// <summary>
        /// Oracle version of the converter. Like the MySQL one, it returns null for DBNull on every
        /// path and rewraps conversion errors; join columns need an AS alias and are read by that
        /// alias, as in the SQL Server version.
        /// </summary>
        public static object GetOracleDataValue(Oracle.DataAccess.Client.OracleDataReader reader, MappingColumnInfo columnInfo)
        {
            object value = null;
            if (columnInfo.IsJoinColumn)
            {
                string joinTableName;
                RowInfoHelper.GetJoinColumnInfo(columnInfo.SQLColumnName, out joinTableName);
                value = reader[joinTableName];
                if (value == DBNull.Value)
                {
                    return null;
                }
            }
            else
            {
                value = reader[columnInfo.SQLColumnName];

                if (value == DBNull.Value)
                {
                    return null;
                }
            }

            try
            {

                string str = null;
                switch (columnInfo.SQLColumnDataType)
                {
                    case "varchar":
                    case "varchar2":
                    case "nvarchar":
                    case "nvarchar2":
                    case "ntext":
                    case "nchar":
                    // rowid and urowid are treated as text, with the same length-1 char rule.
                    case "rowid":
                    case "text":
                    case "char":
                    case "xml":
                    case "urowid":
                        str = value.ToString();
                        if (columnInfo.SQLColumnDataTypeLength == "1")
                        {
                            if (str.Length > 0)
                            {
                                return str[0];
                            }
                            return '\0';
                        }
                        return str;

                    case "long raw":
                    case "varbinary":
                    case "bfile":
                    case "clob":
                    case "blob":
                    case "binary":
                        var binaryValue = ((byte[])value);
                        if (columnInfo.SQLColumnDataTypeLength == "1")
                        {
                            if (columnInfo.SQLDataTypeIsNullable)
                            {
                                return (byte?)((byte[])value)[0];
                            }
                            return ((byte[])value)[0];
                        }
                        return binaryValue;
                    case "bit":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (bool?)((bool)value);
                        }
                        return (bool)((bool)value);
                    // long and bigint both parse to a 64-bit integer.
                    case "long":
                    case "bigint":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (long?)Int64.Parse(value.ToString());
                        }
                        return Int64.Parse(value.ToString());
                    case "datetime":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (DateTime?)((DateTime?)value);
                        }
                        return (DateTime)((DateTime)value);
                    case "datetime2":
                    // timestamp and date both require the value to unbox as a DateTime.
                    case "timestamp":
                    case "date":
                    case "smalldatetime":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (DateTime?)((DateTime)value);
                        }
                        return (DateTime)((DateTime)value);
                    case "datetimeoffset":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (DateTimeOffset?)((DateTimeOffset)value);
                        }
                        return (DateTimeOffset)((DateTimeOffset)value);
                    case "decimal":
                    case "numeric":
                    case "money":
                    case "smallmoney":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (decimal?)Decimal.Parse(value.ToString());
                        }
                        return Decimal.Parse(value.ToString());
                    case "image":
                    case "filestream":
                    case "rowversion":
                        return (byte[])value;
                    case "float":
                    // binary_float shares the float path and returns a double.
                    case "binary_float":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (double?)Double.Parse(value.ToString());
                        }
                        return Double.Parse(value.ToString());
                    // number is parsed as a double, so an integral NUMBER such as 12345 comes back
                    // as 12345.0.
                    case "number":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (double?)Double.Parse(value.ToString());
                        }
                        return Double.Parse(value.ToString());
                    case "int":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (int?)Int32.Parse(value.ToString());
                        }
                        return Int32.Parse(value.ToString());
                    case "real":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (float?)float.Parse(value.ToString());
                        }
                        return float.Parse(value.ToString());
                    case "smallint":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (Int16?)Int16.Parse(value.ToString());
                        }
                        return Int16.Parse(value.ToString());
                    case "sql_variant":
                        return value;
                    case "time":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (TimeSpan?)((TimeSpan)value);
                        }
                        return (TimeSpan)((TimeSpan)value);
                    case "tinyint":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (byte?)byte.Parse(value.ToString());
                        }
                        return byte.Parse(value.ToString());
                    case "uniqueidentifier":
                        if (columnInfo.SQLDataTypeIsNullable)
                        {
                            return (Guid?)((Guid)value);
                        }
                        return (Guid)((Guid)value);
                    default:
                        return value;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Parse value failed: " + value.ToString() + ", data type: " + columnInfo.SQLColumnDataType + ", exception: " + e.Message);

            }
        }

        /// <summary>
        /// Splits a join column expression into either an alias or a table and column pair. An
        /// expression containing AS with a space on each side yields only columnName, the trimmed
        /// text after the keyword, and leaves tableName empty.
        /// </summary>
        public static void GetJoinColumnInfo(string str, out string columnName, out string tableName)
        {
            columnName = "";
            tableName = "";
            // The four casings of the keyword are tried in order, and the first one found wins.
            // Tabs around the keyword are not matched.
            var idx = str.IndexOf(" as ");
            if (idx == -1)
            {
                idx = str.IndexOf(" AS ");
            }
            if (idx == -1)
            {
                idx = str.IndexOf(" aS ");
            }
            if (idx == -1)
            {
                idx = str.IndexOf(" As ");
            }
            if (idx == -1)
            {
                // Without an alias, the text is split on dots and needs at least two parts. The
                // first part becomes tableName and the second columnName, with backticks and
                // opening brackets removed; for example, "`orders`.`id`" gives table "orders" and
                // column "id". Any parts after the second are ignored.
                var arr = str.Split('.');
                if (arr.Length == 1)
                {
                    throw new Exception("Join column " + str + " is valid");
                }
                tableName = arr[0].Replace("`", "").Replace("[", "");
                columnName = arr[1].Replace("`", "").Replace("[", "");
                return;
            }
            // The substring starts four characters past the match, skipping the space, the two
            // keyword letters and the next space. For example, "o.id as oid " gives "oid" after
            // Trim.
            columnName = str.Substring(idx + 4).Trim();
        }

        /// <summary>
        /// Alias-only variant, used for SQL Server and Oracle join columns. It throws when no AS
        /// keyword is found, and otherwise returns the trimmed alias.
        /// </summary>
        public static void GetJoinColumnInfo(string str, out string columnName)
        {
            columnName = "";
            var idx = str.IndexOf(" as ");
            if (idx == -1)
            {
                idx = str.IndexOf(" AS ");
            }
            if (idx == -1)
            {
                idx = str.IndexOf(" aS ");
            }
            if (idx == -1)
            {
                idx = str.IndexOf(" As ");
            }
            if (idx == -1)
            {
                throw new Exception("Please add AS to join column " + str);
            }
            columnName = str.Substring(idx + 4).Trim();
        }
    }
}
