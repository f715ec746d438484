/*
 * Looks up, validates and writes single mapped rows against the destination. The two Find methods
 * turn a row's key columns into a parameterised WHERE clause for SQL Server or MySQL, optionally
 * narrowed and ordered by the configured priority columns, and return the first matching row.
 * GetFindQueryParms supplies the key/value pairs those lookups use. GetAPIBody, InsertToMySQL and
 * InsertToMongo each collect the checked insert columns of a row, filtered through IsValidInsert,
 * which may run a configured script. GetSQLValueByType and GetSQLDataValueRow turn text or raw
 * values into typed values, and every method reads the shared _query configuration.
 */
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Util;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using static System.Net.Mime.MediaTypeNames;

namespace SQLServer2MongoDb.Services
{
    public partial class QueryServiceInfomation
    {

		#region Find SQL Data By Key
		/// <summary>
		/// 檢查資料是否已經存在來源SQL DB，存在則取出
		/// </summary>
		/// <param name="sqlDataRow"></param>
		/// <returns></returns>
		private DataRow FindSQLDataByKey(RowInfo sqlDataRow, DestDataServer dbCollection, out bool keyIsNullOrEmpty)
		{
			// Set first so every return reports false except the missing-key path below.
			keyIsNullOrEmpty = false;

			// For a main query, a row with no update field is never looked up, so the caller gets
			// null without a database round trip.
			if (_query.Query.QueryType == QueryTypeEnum.Main
					&& !sqlDataRow.HasUpdateField)
			{
				return null;
			}

			// GetFindQueryParms throws when a required key is missing; it returns null only when
			// null keys are allowed for the last insert sub-query, and that case is reported
			// through keyIsNullOrEmpty.
			var findQueryParms = GetFindQueryParms(sqlDataRow);
			if (findQueryParms == null)
			{
				keyIsNullOrEmpty = true;
				return null;
			}

			var dicParam = new Dictionary<string, object>();
			string sqlWhere = "";
			// Keys with the or__12_ prefix lose it and are joined with OR, all others with AND,
			// and the first term gets no connector; for {A:1, or__12_B:2} the clause is " [A] = @A
			// OR [B] = @B ".
			foreach (var kv in findQueryParms)
			{
				var key = kv.Key;

				if (kv.Key.StartsWith("or__12_"))
				{
					key = kv.Key.Substring("or__12_".Length);
					if (sqlWhere.Length > 0)
					{
						sqlWhere += $" OR [{key}] = @{key} ";
					}
					else
					{
						sqlWhere += $" [{key}] = @{key} ";
					}
					
				}
				else
				{
					if (sqlWhere.Length > 0)
					{
						sqlWhere += $" AND [{key}] = @{key} ";
					}
					else
					{
						sqlWhere += $" [{key}] = @{key} ";
					}
				}

				
				// Parameter names equal the column names after the prefix is removed, so two
				// entries reducing to the same name make Dictionary.Add throw.
				dicParam.Add(key, kv.Value);

			}

			// The parentheses keep the key terms grouped, so priority filters appended later with
			// AND restrict the whole key match.
			string sql = $"SELECT * FROM {_query.MongoDBConnectionInfo.CollectionName} WHERE ({sqlWhere})";
			// With multi-update allowed, the plain key query runs first, without priority filters
			// or ordering, and the table is kept on the row only when more than one row matched.
			if (_query.InsertAndUpdateInfo.AllowUpdateMulti)
			{
				var t = SQLServerHelper.GetDataTable(null, dbCollection._sqlConnection, sql, dicParam);
				if (t.Rows.Count > 1)
				{
					sqlDataRow.MultiRowData = t;
				}
			}

			// Priority entries with SelectedIndex 0 to 5 add a comparison filter and 6 or 7 add
			// ordering; ordering is appended in a second pass so it follows every filter.
			if (_query.InsertAndUpdateInfo.PriorityColumnSelecteds != null
				&& _query.InsertAndUpdateInfo.PriorityColumnSelecteds.Count > 0)
			{
				foreach (var priorityKey in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
				{
					// An entry becomes a filter only when it has a comparison value and its Text
					// matches a mapped column, whose Mongo data type decides how that value text
					// is parsed.
					if ((priorityKey.SelectedIndex != 6
						&& priorityKey.SelectedIndex != 7)
						&& priorityKey.ExData != null)
					{
						var mappingColInfo = _query.MappingInfo.MappingColumnInfos.Find(x => x.SelectedFieldItemText == priorityKey.Text);
						
						if (mappingColInfo != null)
						{
							//等於
							if (priorityKey.SelectedIndex == 0)
							{
								// The pp prefix keeps this parameter apart from a key parameter on
								// the same column; Text "Status" with ExData "3" and an Int32
								// mapping adds " AND [Status] = @ppStatus" bound to int 3.
								sql += $" AND [{priorityKey.Text}] = @{"pp" + priorityKey.Text}";
								dicParam.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							//小於
							else if (priorityKey.SelectedIndex == 1)
							{
								sql += $" AND [{priorityKey.Text}] < @{"pp" + priorityKey.Text}";
								dicParam.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							//大於
							else if (priorityKey.SelectedIndex == 2)
							{
								sql += $" AND [{priorityKey.Text}] > @{"pp" + priorityKey.Text}";
								dicParam.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							//大於等於
							else if (priorityKey.SelectedIndex == 3)
							{
								sql += $" AND [{priorityKey.Text}] >= @{"pp" + priorityKey.Text}";
								dicParam.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							//小於等於
							else if (priorityKey.SelectedIndex == 4)
							{
								sql += $" AND [{priorityKey.Text}] <= @{"pp" + priorityKey.Text}";
								dicParam.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							//不等於
							else if (priorityKey.SelectedIndex == 5)
							{
								sql += $" AND [{priorityKey.Text}] <> @{"pp" + priorityKey.Text}";
								dicParam.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
						}
					}
					
				}

				foreach (var priorityKey in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
				{
					if (priorityKey.SelectedIndex == 6)
					{
						sql += $" ORDER BY [{priorityKey.Text}] DESC";
					}
					else if (priorityKey.SelectedIndex == 7)
					{
						sql += $" ORDER BY [{priorityKey.Text}] ASC";
					}	
				}

			}


			// This query carries the priority filters and ordering, so when several rows match,
			// the ordering decides which one is returned.
			var dt = SQLServerHelper.GetDataTable(null, dbCollection._sqlConnection, sql, dicParam);
			// A null table and an empty one both mean no existing row.
			if (dt == null || dt.Rows.Count == 0)
			{
				return null;
			}
			return dt.Rows[0];
		}
		#endregion Find SQL Data By Key

		#region Find MySQL Data By Key
		/// <summary>
		/// 檢查資料是否已經存在來源MySQL DB，存在則取出
		/// </summary>
		/// <param name="sqlDataRow"></param>
		/// <returns></returns>
		private DataRow FindMySQLDataByKey(RowInfo sqlDataRow, DestDataServer dbCollection, out bool keyIsNullOrEmpty)
		{
			// Same flow as the SQL Server lookup, but identifiers are quoted with backticks and
			// queries run through MySQLHelper on the MySQL connection.
			keyIsNullOrEmpty = false;

			if (_query.Query.QueryType == QueryTypeEnum.Main
					&& !sqlDataRow.HasUpdateField)
			{
				return null;
			}

			var findQueryParms = GetFindQueryParms(sqlDataRow);
			if (findQueryParms == null)
			{
				keyIsNullOrEmpty = true;
				return null;
			}

			var dicParam = new Dictionary<string, object>();
			string sqlWhere = "";
			foreach (var kv in findQueryParms)
			{
				var key = kv.Key;

				if (kv.Key.StartsWith("or__12_"))
				{
					key = kv.Key.Substring("or__12_".Length);
					if (sqlWhere.Length > 0)
					{
						sqlWhere += $" OR `{key}` = @{key} ";
					}
					else
					{
						sqlWhere += $" `{key}` = @{key} ";
					}

				}
				else
				{
					if (sqlWhere.Length > 0)
					{
						sqlWhere += $" AND `{key}` = @{key} ";
					}
					else
					{
						sqlWhere += $" `{key}` = @{key} ";
					}
				}


				dicParam.Add(key, kv.Value);

			}

			// Unlike the SQL Server version, the table name is backtick-quoted here too.
			string sql = $"SELECT * FROM `{_query.MongoDBConnectionInfo.CollectionName}` WHERE ({sqlWhere})";
			if (_query.InsertAndUpdateInfo.AllowUpdateMulti)
			{
				// As above, the full result is stored on the row only when the unfiltered key
				// query returns more than one row.
				var t = MySQLHelper.GetDataTable(null, dbCollection._mysqlConnection, sql, dicParam);
				if (t.Rows.Count > 1)
				{
					sqlDataRow.MultiRowData = t;
				}
			}


			// Filters from SelectedIndex 0 to 5 use pp-prefixed parameters parsed by the mapped
			// Mongo type; entries without ExData or without a matching mapped column are skipped.
			if (_query.InsertAndUpdateInfo.PriorityColumnSelecteds != null
					&& _query.InsertAndUpdateInfo.PriorityColumnSelecteds.Count > 0)
			{
				foreach (var priorityKey in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
				{
					if ((priorityKey.SelectedIndex != 6
						&& priorityKey.SelectedIndex != 7)
						&& priorityKey.ExData != null)
					{
						var mappingColInfo = _query.MappingInfo.MappingColumnInfos.Find(x => x.SelectedFieldItemText == priorityKey.Text);

						if (mappingColInfo != null)
						{
							//等於
							if (priorityKey.SelectedIndex == 0)
							{
								sql += $" AND `{priorityKey.Text}` = @{"pp" + priorityKey.Text}";
								dicParam.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							//小於
							else if (priorityKey.SelectedIndex == 1)
							{
								sql += $" AND `{priorityKey.Text}` < @{"pp" + priorityKey.Text}";
								dicParam.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							//大於
							else if (priorityKey.SelectedIndex == 2)
							{
								sql += $" AND `{priorityKey.Text}` > @{"pp" + priorityKey.Text}";
								dicParam.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							//大於等於
							else if (priorityKey.SelectedIndex == 3)
							{
								sql += $" AND `{priorityKey.Text}` >= @{"pp" + priorityKey.Text}";
								dicParam.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							//小於等於
							else if (priorityKey.SelectedIndex == 4)
							{
								sql += $" AND `{priorityKey.Text}` <= @{"pp" + priorityKey.Text}";
								dicParam.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
							//不等於
							else if (priorityKey.SelectedIndex == 5)
							{
								sql += $" AND `{priorityKey.Text}` <> @{"pp" + priorityKey.Text}";
								dicParam.Add("pp" + priorityKey.Text, GetSQLValueByType(mappingColInfo.MongoFieldDataType, priorityKey.ExData.ToString()));
							}
						}
					}
				}

				// Ordering entries are appended after all filters.
				foreach (var priorityKey in _query.InsertAndUpdateInfo.PriorityColumnSelecteds)
				{
					if (priorityKey.SelectedIndex == 6)
					{
						sql += $" ORDER BY `{priorityKey.Text}` DESC";
					}
					else if (priorityKey.SelectedIndex == 7)
					{
						sql += $" ORDER BY `{priorityKey.Text}` ASC";
					}
				}
			}

			// The first row of the filtered, ordered result is treated as the existing row.
			var dt = MySQLHelper.GetDataTable(null, dbCollection._mysqlConnection, sql, dicParam);
			if (dt == null || dt.Rows.Count == 0)
			{
				return null;
			}
			return dt.Rows[0];
		}
		#endregion Find MySQL Data By Key

		/// <summary>
		/// Parses text into the value type matching the mapped Mongo field type; numeric, Guid and
		/// ObjectId parsing throw on malformed text, and unknown types return the raw string.
		/// </summary>
		private object GetSQLValueByType(FieldDataType fieldDataType, string objData)
		{
			switch (fieldDataType)
			{
				case FieldDataType.Boolean:
					// "1" and "0" must match exactly, while "true" and "false" are compared after
					// lower-casing and trimming, so " TRUE " gives true and anything else throws.
					if (objData == "1" || objData.ToLower().Trim() == "true")
					{
						return true;
					}
					else if (objData == "0" || objData.ToLower().Trim() == "false")
					{
						return false;
					}
					else
					{
						throw new Exception("Priority column invalid value for boolean");
					}

				case FieldDataType.String:
					return objData;

				case FieldDataType.Int32:
					{
						return int.Parse(objData);
					}
				case FieldDataType.Int64:
					{
						return long.Parse(objData);
					}

				case FieldDataType.Double:
					{
						return double.Parse(objData);
					}
				case FieldDataType.Guid:
					{
						return Guid.Parse(objData);
					}
				case FieldDataType.Decimal:
					{
						return decimal.Parse(objData);
					}
				
				// The text must match yyyy-MM-dd HH:mm:ss exactly under the invariant culture; the
				// Date case below accepts only the yyyy-MM-dd part.
				case FieldDataType.DateTime:
					{
						return DateTime.ParseExact(objData, "yyyy-MM-dd HH:mm:ss",
												 CultureInfo.InvariantCulture);
					}
				case FieldDataType.Date:
					{
						return DateTime.ParseExact(objData, "yyyy-MM-dd",
												 CultureInfo.InvariantCulture);
					}
				case FieldDataType.ObjectId:
					return ObjectId.Parse(objData);

				default:
					return objData;
			}

		}

		/// <summary>
		/// Enforces the destination's NOT NULL columns before converting: null for a NOT NULL
		/// column throws, null for any other column is returned unchanged.
		/// </summary>
		private object GetSQLDataValueRow(object value, MappingColumnInfo columnInfo, DestDataServer destDataServer)
		{
			var allowNull = !destDataServer.NotNullColumns.Contains(columnInfo.SelectedFieldItemText);
			if (value == null && !allowNull)
			{
				throw new Exception("Column " + columnInfo.SelectedFieldItemText + " required value");
			}
			else if (value == null && allowNull)
			{
				return null;
			}


			var sqlDataType = columnInfo.SQLColumnDataType;
			// Most cases convert through ToString and Parse, so a value whose text form does not
			// parse throws a FormatException.
			switch (sqlDataType)
			{
				case "Int32":
					{
						var _value = int.Parse(value.ToString());
						return allowNull ? (int?)_value : _value;
					}

				case "Int64":
					{
						var _value = long.Parse(value.ToString());
						return allowNull ? (long?)_value : _value;
					}

				case "String":
					return value.ToString();

				case "ObjectId":
					return ObjectId.Parse(value.ToString());

				case "Decimal":
					return allowNull ? (decimal?)decimal.Parse(value.ToString()) : decimal.Parse(value.ToString());
				case "Decimal128":
					return allowNull ? (decimal?)decimal.Parse(value.ToString()) : decimal.Parse(value.ToString());
				case "Double":
					return allowNull ? (double?)double.Parse(value.ToString()) : double.Parse(value.ToString());

				// The value must already be a byte array, otherwise the cast throws.
				case "Binary":
					return (Byte[])value;

				case "Boolean":
					return allowNull ? (bool?)bool.Parse(value.ToString()) : bool.Parse(value.ToString());

				// Keeps only the day part; DateTime.Parse here uses the current culture.
				case "Date":
					return DateTime.Parse(value.ToString()).Date;
				case "DateTime":
				case "Timestamp":
					return DateTime.Parse(value.ToString());

				// Object and unrecognised types pass through unchanged.
				case "Object":
					return value;

				case "Guid":

					return allowNull ? (Guid?)Guid.Parse(value.ToString()) : Guid.Parse(value.ToString());


				default:
					return value;
			}
		}

		#region Get API Body
		/// <summary>
		/// Builds a name/value map of the checked insert columns that pass IsValidInsert, and
		/// reports the first key column's name and value through the out parameters.
		/// </summary>
		private Dictionary<string, object> GetAPIBody(RowInfo row, out string keyColumn, out object keyValue)
		{
			keyColumn = "";
			keyValue = null;
			var dic = new Dictionary<string, object>();

			var keyCols = _query.InsertAndUpdateInfo.KeyColumnSelecteds;
			// Only the first configured key column becomes keyColumn; with none, keyColumn stays
			// empty and keyValue stays null.
			if (keyCols != null && keyCols.Count > 0)
			{
				keyColumn = keyCols[0].Text;
			}

			foreach (ColumnDataObj column in row.ColumnDatas)
			{
				if (column.D.IsChecked
					 && column.D.IsInsertChecked && IsValidInsert(column, row))
				{
					// A null value on an insert-not-null column throws; an empty string passes
					// here, but a key column that is null or empty is rejected just below.
					if (column.D.IsInsertNotNullChecked == true && column.MongoDataValue == null)
					{
						throw new Exception("Column " + column.D.SelectedFieldItemText + " is required");
					}

					if (column.MongoDataValue == null || column.MongoDataValue.ToString() == string.Empty)
					{
						if (keyCols != null && keyCols.Find(x => x.Text == column.D.SelectedFieldItemText) != null)
						{
							throw new Exception("Key field " + column.D.SelectedFieldItemText + " is null or empty");
						}
					}

					if (column.D.SelectedFieldItemText == keyColumn)
					{
						keyValue = column.MongoDataValue;
					}

					// Names come from SelectedFieldItemText, so two columns with the same name
					// make Add throw.
					dic.Add(column.D.SelectedFieldItemText, column.MongoDataValue);
				}
			}

			return dic;
		}
		#endregion Get API Body

		#region Get Find Query Parms
		/// <summary>
		/// Turns the row's key columns into the column/value pairs used by the Find methods; the
		/// first key is mandatory, and each later key is ANDed when its ExData parses to 0 or ORed
		/// otherwise.
		/// </summary>
		private Dictionary<string, object> GetFindQueryParms(RowInfo sqlDataRow)
		{
			// KeyColumnSelecteds is indexed directly, so at least one key column must be
			// configured.
			var keyField = _query.InsertAndUpdateInfo.KeyColumnSelecteds[0].Text;

			var field1 = sqlDataRow.GetMongoField(keyField);
			var val = field1 == null ? null : field1.MongoDataValue;
			// The first key is rejected when null, or when empty and it is the only key; that case
			// returns null when null keys are allowed on the last insert sub-query, and throws
			// otherwise.
			if (val == null || ((_query.InsertAndUpdateInfo.KeyColumnSelecteds.Count == 1) && val.ToString() == string.Empty))
			{
				if (_query.InsertAndUpdateInfo.AllowKeyValueNull && sqlDataRow.IsInsertLastSubQuery())
				{
					return null;
				}
				else
				{
					throw new Exception("Key field " + keyField + " is null or empty");
				}
			}
			

			var dic = new Dictionary<string, object>();
			// A CompareValueType above zero prefixes the key with cv__1, then 3 plus that type and
			// an underscore, so type 2 on "Code" gives "cv__15_Code".
			if (field1 != null && field1.D.CompareValueType > 0)
			{
				dic.Add("cv__1" + (3 + field1.D.CompareValueType).ToString() + "_" + keyField, val);
			}
			else
			{
				dic.Add(keyField, val);
			}

			for (int i = 1; i < _query.InsertAndUpdateInfo.KeyColumnSelecteds.Count; i++)
			{
				keyField = _query.InsertAndUpdateInfo.KeyColumnSelecteds[i].Text;

				var field2 = sqlDataRow.GetMongoField(keyField);
				var val2 = field2 == null ? null : field2.MongoDataValue;
				// ExData is parsed as an int with 0 as the fallback, so missing or non-numeric
				// ExData means an AND key.
				int orWith = SQLServer2MongoDb.Util.Util.ParseInt(_query.InsertAndUpdateInfo.KeyColumnSelecteds[i].ExData, 0);

				// A null secondary key is skipped when it is an OR key, or when null keys are
				// allowed for the last insert sub-query; otherwise it throws. Unlike the first
				// key, empty strings are accepted here.
				if (val2 == null)
				{
					if (orWith == 0 && (!_query.InsertAndUpdateInfo.AllowKeyValueNull || !sqlDataRow.IsInsertLastSubQuery()))
					{
						throw new Exception("Key field " + keyField + " is null or empty");
					}
				}
				else if (orWith == 0)
				{
					if (field2 != null && field2.D.CompareValueType > 0)
					{
						dic.Add("cv__1" + (3 + field2.D.CompareValueType).ToString() + "_" + keyField, val2);
					}
					else
					{
						dic.Add(keyField, val2);
					}
				}
				else
				{
					if (field2 != null && field2.D.CompareValueType > 0)
					{
						// The cv prefix goes in front of or__12_, e.g. "cv__14_or__12_Code" for
						// compare type 1.
						dic.Add("cv__1" + (3 + field2.D.CompareValueType).ToString() + "_" + "or__12_" + keyField, val2);
					}
					else
					{
						dic.Add("or__12_" + keyField, val2);
					}
					
				}
			}

			if (dic.Count == 0)
			{
				throw new Exception("All key fields is null or empty");
			}

			return dic;
		}
		#endregion Get Find Query Parms

		#region Insert To MySQL
		/// <summary>
		/// Inserts the row's checked insert columns with named parameters and, when an identity key
		/// column was not supplied, reads the generated id back into the row.
		/// </summary>
		private bool InsertToMySQL(RowInfo sqlDataRow, DestDataServer destDataServer)
		{
			if (sqlDataRow.HasInsertField)
			{
				string insertKeys = "";
				string insertParms = "";
				Dictionary<string, object> dicParms = new Dictionary<string, object>();

				// True only when the destination's key column is an identity column; it is cleared
				// below if that column is itself inserted, since its value is then already set.
				bool _lastInsertId = destDataServer.IdentityColumns.Count > 0 && destDataServer.IdentityColumns.Contains(destDataServer.KeyColumn);

				foreach (ColumnDataObj column in sqlDataRow.ColumnDatas)
				{
					if (column.D.IsChecked
						 && column.D.IsInsertChecked && IsValidInsert(column, sqlDataRow))
					{
						// Required values are checked twice, against the column's own
						// insert-not-null flag and then the destination's NOT NULL columns, both
						// before any SQL runs.
						if (column.D.IsInsertNotNullChecked == true & column.MongoDataValue == null)
						{
							throw new Exception("Column " + column.D.SelectedFieldItemText + " is required");
						}

						if (column.MongoDataValue == null)
						{
							if (destDataServer.NotNullColumns.Contains(column.D.SelectedFieldItemText))
							{
								throw new Exception("Column " + column.D.SelectedFieldItemText + " is required");
							}
						}

						if (destDataServer.IdentityColumns.Contains(column.D.SelectedFieldItemText) && destDataServer.KeyColumn == column.D.SelectedFieldItemText)
						{
							_lastInsertId = false;
						}

						insertKeys += $"`{column.D.SelectedFieldItemText}`,";
						insertParms += "@" + column.D.SelectedFieldItemText + ",";
						// Time-zone columns are stored in UTC: null becomes the current UTC time,
						// and any other value must be a DateTime or the cast throws.
						if (destDataServer.DateTimeZoneColumns.Contains(column.D.SelectedFieldItemText))
						{
							dicParms.Add("@" + column.D.SelectedFieldItemText,
							   column.MongoDataValue == null ? DateTime.Now.ToUniversalTime() : ((DateTime)column.MongoDataValue).ToUniversalTime());
						}
						else
						{
							dicParms.Add("@" + column.D.SelectedFieldItemText, column.MongoDataValue);
						}
						
					}
				}

				// With no column selected no statement runs, but the old values are still copied
				// below.
				if (insertKeys.Length > 0)
				{
					// Drops the trailing comma left by the loop, so "`A`,`B`," becomes "`A`,`B`".
					insertKeys = insertKeys.Substring(0, insertKeys.Length - 1);
					insertParms = insertParms.Substring(0, insertParms.Length - 1);

					string sql = $"INSERT INTO {_query.MongoDBConnectionInfo.CollectionName}({insertKeys}) VALUES({insertParms})";

					if (_lastInsertId)
					{
						// The id is read in the same command batch as the insert.
						sql += ";SELECT LAST_INSERT_ID();";
						var lastInsertId = MySQLHelper.InsertWidthIdentity(sql, destDataServer._mysqlConnection, dicParms);
						foreach (ColumnDataObj column in sqlDataRow.ColumnDatas)
						{
							if (column.D.SelectedFieldItemText == destDataServer.KeyColumn)
							{
								// The returned id is converted by the key column's mapped Mongo
								// type, e.g. 42 with an Int64 mapping becomes long 42, and is
								// copied to OldMongoDataValue as well; the loop stops at the first
								// mapped key column.
								var mappingColInfo = column.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[column.D.MappingColumnIdx];

								if (mappingColInfo != null)
								{
									column.MongoDataValue = GetSQLValueByType(mappingColInfo.MongoFieldDataType, lastInsertId.ToString());
									column.OldMongoDataValue = column.MongoDataValue;
									break;
								}
							}

						}
					}
					else
					{
						MySQLHelper.ExecuteNonQuery(sql, destDataServer._mysqlConnection, dicParms);
					}
				}
			}

			// Runs whether or not a row was inserted, recording each checked column's current
			// value as its last written value.
			foreach (ColumnDataObj column in sqlDataRow.ColumnDatas)
			{
				if (column.D.IsChecked)
				{
					column.OldMongoDataValue = column.MongoDataValue;
				}
			}

			// End update column.OldMongoDataValue
			return true;
		}
		#endregion Insert To MySQL

		#region Insert To Mongo
		/// <summary>
		/// Inserts the row's checked insert columns as one BSON document; MongoId is set to a new
		/// ObjectId first, even when no document ends up being inserted.
		/// </summary>
		private bool InsertToMongo(RowInfo sqlDataRow, MongoDbCollection dbCollection)
		{
			var id = ObjectId.GenerateNewId();
			sqlDataRow.MongoId = id.ToString();

			if (sqlDataRow.HasInsertField)
			{
				BsonDocument document = new BsonDocument();

				foreach (ColumnDataObj column in sqlDataRow.ColumnDatas)
				{
					if (column.D.IsChecked
						 && column.D.IsInsertChecked && IsValidInsert(column, sqlDataRow))
					{
						if (column.D.IsInsertNotNullChecked == true && column.MongoDataValue == null)
						{
							throw new Exception("Field " + column.D.SelectedFieldItemText + " is required");
						}

						// Values go through BsonValue.Create, which throws for a type it cannot
						// map.
						document.Add(column.D.SelectedFieldItemText, BsonValue.Create(column.MongoDataValue));
					}
				}

				if (document.ElementCount > 0)
				{
					// The generated id is used only when no mapped column supplies _id; otherwise
					// the stored _id is that column's value rather than MongoId.
					if (!document.Contains("_id"))
					{
						document.Add("_id", id);
					}

					// created_at and updated_at are added in UTC only when missing, so mapped
					// columns with those names take precedence.
					if (_query.InsertAndUpdateInfo.EnableTimestamp)
					{
						if (!document.Contains("created_at"))
						{
							document.Add("created_at", DateTime.UtcNow);
						}

						if (!document.Contains("updated_at"))
						{
							document.Add("updated_at", DateTime.UtcNow);
						}
					}

					dbCollection.InsertOne(document);
					document.Clear();
					document = null;
				}
			}

			// update Column.OldMongoDataValue
			Parallel.ForEach(sqlDataRow.ColumnDatas, column =>
			{
				// Each parallel iteration reads and writes only its own column object.
				if (column.D.IsChecked)
				{
					column.OldMongoDataValue = column.MongoDataValue;
				}
			});
			// End update column.OldMongoDataValue

			return true;
		}
		#endregion Insert To Mongo
		/// <summary>
		/// Columns without a check function are always inserted, columns with one but no mapping
		/// never are, and otherwise the configured script decides.
		/// </summary>
		private bool IsValidInsert(ColumnDataObj columnData, RowInfo sqlDataRow)
		{
			if (!columnData.D.HasCheckInsertFunc)
			{
				return true;
			}

			var mappingColInfo = columnData.D.MappingColumnIdx == -1 ? null : _query.MappingInfo.MappingColumnInfos[columnData.D.MappingColumnIdx];
			if (mappingColInfo == null)
			{
				return false;
			}

			// The script receives the row's source data, which is built on first need.
			if (sqlDataRow.SQLServerRowData == null)
			{
				sqlDataRow.InitSQLServerRowData();
			}

			// The script's Mongo connection is this service's collection if set, else the
			// destination server's source Mongo connection, else null.
			var result = CSharpScriptEngine.ExcuteInValidFun(this._mongoDbCollection != null ? this._mongoDbCollection
			: this._destDataServer != null ? this._destDataServer._srcMongoDbConnection : null, this._extParam, _query, mappingColInfo, columnData.MongoDataValue, sqlDataRow.SQLServerRowData, null, this);

			// The result is unboxed to bool, so a null or non-bool result throws.
			return (bool)result;
		}
	}  
}
