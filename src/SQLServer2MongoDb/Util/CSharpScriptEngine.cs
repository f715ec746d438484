using MongoDB.Bson;
using MongoDB.Driver;
using static ObdeNix.CrossSync.Models.TriggerModel;
using Newtonsoft.Json;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ObdeNix.CrossSync.Base;
using System.Text.RegularExpressions;
using System.Windows;
using System.Security.Cryptography;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Base;
using Microsoft.CSharp;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.ViewModels;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Base.Enum;

namespace SQLServer2MongoDb.Util
{
    /// <summary>
    /// Holds only static members, so every caller in the process shares the same compiler, the same
    /// four caches and the same lock.
    /// </summary>
    public class CSharpScriptEngine
    {
        #region Header of the query converter function

        /// <summary>
        /// Using directives placed at the top of every generated source, so snippet bodies can use
        /// these namespaces without declaring them; each namespace also needs its assembly among
        /// the references added in Initialize, or a snippet using it fails to compile.
        /// ExecuteFormatString adds one more using for regular expressions right after this block.
        /// </summary>
        private const string _converterFunctionHeader = @"
                using System;
                using System.Text;
                using System.Linq;
                using System.Threading;
                using System.Threading.Tasks;
                using MongoDB.Bson;
                using MongoDB.Driver;
                using System.Collections.Generic;
                using System.Collections.ObjectModel;
                using Newtonsoft.Json;
                using System.Xml;
                using System.Dynamic;
                using System.Drawing;
        ";
        #endregion

        #region Private Static Variables

        /// <summary>
        /// Built by Initialize and reused for every compile; it stays null until Initialize runs,
        /// so Initialize must come before the first call to any execution method.
        /// </summary>
        private static CompilerParameters _compilerParameters = null;
        /// <summary>
        /// The single CodeDom C# provider shared by all compiles, created in Initialize with the
        /// v4.0 compiler option.
        /// </summary>
        private static CSharpCodeProvider _iCodeCompiler = null;
        /// <summary>
        /// Query-side cache keyed by the generated class name. Item1 is the entry method (Convert,
        /// IsValid or HasUpdate), Item2 the compiled instance that all later calls reuse, Item3
        /// Set__Mongo__Db, Item4 Set__GQ_Vars, Item5 Get__GQ_Vars, and Item6 whether the source
        /// references the variable bridge, which decides if Item4 and Item5 are called.
        /// </summary>
        private static Dictionary<string, Tuple<MethodInfo, Object, MethodInfo, MethodInfo, MethodInfo, bool>> _queryMethodInfoDict = new Dictionary<string, Tuple<MethodInfo, object, MethodInfo, MethodInfo, MethodInfo, bool>>();
        /// <summary>
        /// Trigger handler cache keyed by the trigger's Id. Item1 is Handle, Item2 the instance,
        /// Item3 Set__GQ_Vars, Item4 Get__GQ_Vars, Item5 the variable-bridge flag; there is no
        /// Set__Mongo__Db slot because generated trigger classes declare no Mongo fields.
        /// </summary>
        private static Dictionary<Guid, Tuple<MethodInfo, Object, MethodInfo, MethodInfo, bool>> _triggerScriptMethodInfoDict = new Dictionary<Guid, Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool>>();
        /// <summary>
        /// Mail handler cache filled by ExecuteTriggerMail, keyed by the caller's name after '-',
        /// '(', ')' and spaces become underscores; the tuple layout matches the trigger cache.
        /// </summary>
        private static Dictionary<string, Tuple<MethodInfo, Object, MethodInfo, MethodInfo, bool>> _triggerMailMethodInfoDict = new Dictionary<string, Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool>>();
        /// <summary>
        /// Status handler cache filled by ExecuteMailStatus, with the same key normalization and
        /// tuple layout as the mail cache; being a separate dictionary, one name can hold both a
        /// mail handler and a status handler.
        /// </summary>
        private static Dictionary<string, Tuple<MethodInfo, Object, MethodInfo, MethodInfo, bool>> _triggerAPIMethodInfoDict = new Dictionary<string, Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool>>();

        /// <summary>
        /// Guards all four caches and also serializes compiling and running. Cached instances keep
        /// per-call state in fields (Mongo handles, connection strings, copies of the variables),
        /// so two threads running one instance at the same time would mix that state.
        /// </summary>
        private static object _lockCS = new object();

        #endregion

        /// <summary>
        /// Connection strings handed to generated converter classes through Set__Mongo__Db, where
        /// the snippet sees them as SrcConnection and DstConnection; either may be null.
        /// </summary>
        public class ExtParam
        {
            public string SrcConnection;
            public string DestConnection;
        }

        #region Public Static Functions

        /// <summary>
        /// Builds the positional argument array for the snippet's Convert method and hands it to
        /// the cached-compile path, so the Convert signature written in the converter header must
        /// list its parameters in exactly the order chosen here. Example: a non-custom column whose
        /// converter type is SubQuery, with UseMongoValue set and columnData present, yields {
        /// SQLDataValue, OldMongoDataValue, mongoData, sqlServerRowData, subQueryData }; the same
        /// column without UseMongoValue yields { SQLDataValue, sqlServerRowData, subQueryData }.
        /// </summary>
        public static object ExcuteQueryConverter(MongoDbCollection mongoDbCollection, ExtParam extParam, QueryViewModel query, MappingColumnInfo columnInfo, ColumnDataObj columnData, Dictionary<string, object> mongoData, object sqlServerRowData, object subQueryData, QueryServiceInfomation queryService)
        {
            object[] par = null;

            // A custom column has no SQL column value of its own, so it never receives
            // SQLDataValue, only the row data, optionally preceded by the previous Mongo value and
            // the Mongo document.
            if (columnInfo.IsCustomColumn)
            {
                if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                    par = new object[] { columnData.OldMongoDataValue, mongoData, sqlServerRowData };
                else
                    par = new object[] { sqlServerRowData };
            }
            else
            {
                // Non-subquery converters take the column's SQL value first and never get subquery
                // data.
                if (columnInfo.ConverterFunction.Type != ConvertFieldValueTypeEnum.SubQuery)
                {
                    if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                        par = new object[] { columnData.SQLDataValue, columnData.OldMongoDataValue, mongoData, sqlServerRowData };
                    else
                        par = new object[] { columnData.SQLDataValue, sqlServerRowData };
                }
                else
                {
                    // Subquery converters get the same leading arguments as the branch above, with
                    // subQueryData appended as the last argument.
                    if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                        par = new object[] { columnData.SQLDataValue, columnData.OldMongoDataValue, mongoData, sqlServerRowData, subQueryData };
                    else
                        par = new object[] { columnData.SQLDataValue, sqlServerRowData, subQueryData };
                }
            }

            return ExcuteQueryConverter(mongoDbCollection, extParam, query, columnInfo, queryService, par);
        }

        /// <summary>
        /// Same argument layout as the overload above for callers with no subquery data. A
        /// SubQuery-type converter on a non-custom column would expect one more argument than this
        /// overload can build, so that case throws before any compile or run.
        /// </summary>
        public static object ExcuteQueryConverter(MongoDbCollection mongoDbCollection, ExtParam extParam, QueryViewModel query, MappingColumnInfo columnInfo, ColumnDataObj columnData, Dictionary<string, object> mongoData, object sqlServerRowData, QueryServiceInfomation queryService)
        {
            object[] par = null;

            if (columnInfo.IsCustomColumn)
            {
                if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                    par = new object[] { columnData.OldMongoDataValue, mongoData, sqlServerRowData };
                else
                    par = new object[] { sqlServerRowData };
            }
            else
            {
                if (columnInfo.ConverterFunction.Type != ConvertFieldValueTypeEnum.SubQuery)
                {
                    if (columnData != null && columnInfo.ConverterFunction.UseMongoValue)
                        par = new object[] { columnData.SQLDataValue, columnData.OldMongoDataValue, mongoData, sqlServerRowData };
                    else
                        par = new object[] { columnData.SQLDataValue, sqlServerRowData };
                }
                else
                {
                    throw new Exception("ExcuteQueryConverter: not found subQueryData");
                }
            }

            return ExcuteQueryConverter(mongoDbCollection, extParam, query, columnInfo, queryService, par);
        }

        /// <summary>
        /// Runs the column's validity check. A non-null mongoData means an existing document is
        /// being updated, so the update check runs with three arguments; otherwise the insert check
        /// runs with two. Both compile a method named IsValid, and the "u" and "i" prefixes keep
        /// the two checks in separate cache entries from each other.
        /// </summary>
        public static object ExcuteInValidFun(MongoDbCollection mongoDbCollection, ExtParam extParam, QueryViewModel query, MappingColumnInfo columnInfo, object mongoFieldValue, object sqlServerRowData, Dictionary<string, object> mongoData, QueryServiceInfomation queryService)
        {
            if (mongoData != null)
            {
                var par = new object[] { sqlServerRowData, mongoFieldValue, mongoData };
                // Arguments are { row data, field value, Mongo document }; the CheckUpdateFunction
                // header must declare IsValid with parameters in this order.
                return ExcuteQueryConverter(mongoDbCollection, extParam, query, columnInfo, queryService, par, columnInfo.CheckUpdateFunction.Header, columnInfo.CheckUpdateFunction.Content, "u", "IsValid");
            }
            else
            {
                var par = new object[] { sqlServerRowData, mongoFieldValue };
                // The insert check receives only { row data, field value }, since no stored
                // document exists yet.
                return ExcuteQueryConverter(mongoDbCollection, extParam, query, columnInfo, queryService, par, columnInfo.CheckInsertFunction.Header, columnInfo.CheckInsertFunction.Content, "i", "IsValid");
            }
        }

        /// <summary>
        /// Query-level update check not tied to any column: passing a null columnInfo makes the
        /// class name "gu" plus the query Id, and the compiled method must be named HasUpdate.
        /// ClearQueryConverter removes these entries by the same "gu" prefix.
        /// </summary>
        public static object ExcuteInValidFun(MongoDbCollection mongoDbCollection, ExtParam extParam, QueryViewModel query, SimpleConvertInfo simpleConvert, object sqlServerRowData, Dictionary<string, object> mongoData, QueryServiceInfomation queryService)
        {
            var par = new object[] { sqlServerRowData, mongoData };
            return ExcuteQueryConverter(mongoDbCollection, extParam, query, null, queryService, par, simpleConvert.Header, simpleConvert.Content, "gu", "HasUpdate");
        }

        /// <summary>
        /// Runs a column's Convert snippet, compiling it only on the first call for its key. The
        /// key is also the generated class name, so one query Id and one field text map to one
        /// cached instance. On a hit the instance is refreshed (Mongo handles, variables) and
        /// invoked; on a miss the class is generated, compiled, instantiated, run once and then
        /// cached. Only a successful first run stores the entry.
        /// </summary>
        private static object ExcuteQueryConverter(MongoDbCollection mongoDbCollection, ExtParam extParam, QueryViewModel query, MappingColumnInfo columnInfo, QueryServiceInfomation queryService, object[] par)
        {
            #region Find methodInfo into the dictionary

            // The name has to be a valid C# identifier because it becomes the class name; the
            // leading "a" keeps it from starting with a digit, which a Guid can do. Example: field
            // text " Order Date (UTC)" trims to "Order Date (UTC)", lowers and loses spaces to
            // "orderdate(utc)", and the parentheses become underscores, giving "a" + Id with '-'
            // as '_' + "_orderdate_utc_".
            string query_method_name = "a" + query.Query.Id.ToString().Replace("-", "_") + "_" + columnInfo.SelectedFieldItemText.Trim().ToLower().Replace(" ", "").Replace("-", "_").Replace(".", "").Replace("\"", "").Replace("'", "").Replace("(", "_").Replace(")", "_");

            // Compilation, the cache lookup and the run all happen under this lock, so a slow
            // snippet holds up every other script in the process until it returns.
            lock (_lockCS)
            {
                // Cache hit: the stored instance is reused as is, and the content and header
                // passed in this time are not read, so an edited snippet only takes effect after
                // ClearQueryConverter or ResetAll removes the entry.
                if (_queryMethodInfoDict.ContainsKey(query_method_name))
                {
                    try
                    {
                        var methodInfo = _queryMethodInfoDict[query_method_name];

                        // Mongo handles and connection strings are pushed into the reused instance
                        // before each run. If both mongoDbCollection and extParam are null nothing
                        // is pushed, and the snippet sees whatever an earlier call left in those
                        // fields.
                        if (mongoDbCollection != null)
                        {
                            methodInfo.Item3.Invoke(methodInfo.Item2, new object[] { mongoDbCollection.collection, mongoDbCollection.db.db, extParam != null ? extParam.SrcConnection : null, extParam != null ? extParam.DestConnection : null });
                        }
                        else if (extParam != null)
                        {
                            methodInfo.Item3.Invoke(methodInfo.Item2, new object[] { null, null, extParam.SrcConnection, extParam.DestConnection });
                        }

                        // Item6 is set only when the snippet source mentions the GlobalVars or
                        // QueryVars accessors; then the instance's private copies are reloaded
                        // from the current shared dictionaries so the snippet reads fresh values.
                        if (methodInfo.Item6 && queryService != null)
                        {
                            methodInfo.Item4.Invoke(methodInfo.Item2, new object[] { Global.GlobalVars, queryService.QueryVars });
                        }

                        // The snippet's own return value is passed through unchanged as the
                        // converted field value.
                        var outData = methodInfo.Item1.Invoke(methodInfo.Item2, par);

                        // Get__GQ_Vars returns null when the snippet called Set on neither
                        // dictionary; otherwise each tuple slot holds the instance's full copy of
                        // that dictionary, or null if that one was untouched.
                        if (methodInfo.Item6 && queryService != null)
                        {
                            var d_vars = methodInfo.Item5.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                            if (d_vars != null)
                            {
                                var dict1 = d_vars.Item1 as Dictionary<string, object>;
                                if (dict1 != null)
                                {
                                    // Every key of the returned copy is written back, overwriting
                                    // or adding. Nothing is removed from the shared dictionary,
                                    // since the generated MyDict has no way to delete a key.
                                    foreach (var item1 in dict1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(item1.Key))
                                        {
                                            Global.GlobalVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            Global.GlobalVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }

                                var dict2 = d_vars.Item2 as Dictionary<string, object>;
                                if (dict2 != null)
                                {
                                    foreach (var item1 in dict2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(item1.Key))
                                        {
                                            queryService.QueryVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            queryService.QueryVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }
                            }
                        }
                        return outData;
                    }
                    catch (Exception ex)
                    {
                        // Messages beginning with "{" or matching either of the listed
                        // reflection-wrapper texts are rethrown as DebugException carrying the
                        // innermost available message, so the snippet's own message reaches the
                        // caller without the reflection wrapper text.
                        if (ex.Message.StartsWith("{") || ex.Message.Contains("呼び出しのターゲットが例外をスローしま") || ex.Message.Contains("Exception has been thrown by the target of an invocation"))
                        {
                            if (ex.InnerException != null)
                            {
                                throw new DebugException(ex.InnerException.Message);
                            }
                            else
                            {
                                throw new DebugException(ex.Message);
                            }
                        }

                        // Other failures are rethrown as a plain Exception whose message names the
                        // field, or the class name when columnInfo is null, followed by the outer
                        // and inner messages on separate lines.
                        var err = string.Format("ExcuteQueryConverter field {0} ERROR: ", columnInfo != null ? columnInfo.SelectedFieldItemText : query_method_name);
                        err = err + ex.Message + "\n";
                        if (ex.InnerException != null)
                            err = err + ex.InnerException.Message + "\n";
                        throw new Exception(err);
                    }
                }
                else
                {
                    // Cache miss: the generated source is built from scratch. Unlike the hit path,
                    // this branch has no try, so a failure while running the new instance reaches
                    // the caller as raised by reflection, and because the Add at the end is never
                    // reached the next call compiles again.
                    bool hasGlobalFun = false;
                    // Collects the source of every global function the converter body calls,
                    // including functions those functions call in turn; it returns null when the
                    // body has no "GlobalFunction." text.
                    string global_function = CheckGlobalFun(columnInfo.ConverterFunction.Content, out hasGlobalFun);

                    // Calls written as GlobalFunction.Name( become plain Name( so they bind to the
                    // members spliced into the same generated class below.
                    string content = hasGlobalFun ? RemoveGlobalFun(columnInfo.ConverterFunction.Content) : columnInfo.ConverterFunction.Content;

                    // The StringBuilder starts with the using block, then the namespace, class,
                    // boilerplate members, global functions, the user's header and body, and three
                    // closing braces.
                    var cls = new StringBuilder(_converterFunctionHeader);

                    cls.Append("namespace FunctionConverter{\n");
                    // The class name equals the cache key, which CreateInstance uses below to find
                    // the type.
                    cls.Append("public class " + query_method_name + "{\n");

                    // These fields are visible inside the snippet as Collection, MongoDb,
                    // SrcConnection and DstConnection; they are filled through Set__Mongo__Db
                    // before each run.
                    cls.Append("private IMongoCollection<BsonDocument> Collection = null;");
                    cls.Append("private IMongoDatabase MongoDb = null;");
                    cls.Append("private string SrcConnection = null;");
                    cls.Append("private string DstConnection = null;");
                    cls.Append("public void Set__Mongo__Db(IMongoCollection<BsonDocument> _collection, IMongoDatabase _db, string srcConnect, string dstConnect){");
                    cls.Append("Collection = _collection;MongoDb = _db;SrcConnection=srcConnect;DstConnection=dstConnect;");
                    cls.Append("}");

                    // MyDict is the snippet-side view of one variable dictionary; Set marks it
                    // changed, which is the only signal Get__GQ_Vars uses to decide what to send
                    // back.
                    cls.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                    cls.Append("public void Set(string key, object val) { IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                    // Get<T> returns default(T) for a missing key and otherwise does a plain cast,
                    // so T must match the stored runtime type; a boxed int read as long throws an
                    // InvalidCastException.
                    cls.Append("public T Get<T>(string key){if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                    cls.Append("}");
                    cls.Append("private MyDict GlobalVars = new MyDict();");
                    cls.Append("private MyDict QueryVars = new MyDict();");
                    // Clears both copies, resets the changed flags and copies every entry from the
                    // shared dictionaries, so a cached instance never carries changes over from
                    // its previous run.
                    cls.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                    cls.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                    cls.Append("}");
                    cls.Append("public Tuple<object, object> Get__GQ_Vars(){");
                    // Returns null when nothing changed; otherwise a two-slot tuple with the
                    // changed dictionaries and null for the unchanged one, which the host merges
                    // back after the run.
                    cls.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                    cls.Append("}");

                    if (hasGlobalFun)
                    {
                        // Shared functions become members of the generated class, declared ahead
                        // of the user's method, so the body can call them directly.
                        cls.Append(global_function);
                    }

                    // The host types SQLServerRowData, SubQueryData and DataQueryData are not
                    // among the assemblies referenced in Initialize, so parameters declared with
                    // them are rewritten to dynamic. Only these exact spellings are matched: a
                    // header written as "(SQLServerRowData row)" is left as is and then fails to
                    // compile.
                    cls.Append(columnInfo.ConverterFunction.Header
                        .Replace(", SQLServerRowData rowData)", ", dynamic rowData)")
                        .Replace(", SQLServerRowData rowData,", ", dynamic rowData,")
                        .Replace("(SQLServerRowData rowData)", "(dynamic rowData)")
                        .Replace(", SubQueryData subQuery)", ", dynamic subQuery)")
                        .Replace(", DataQueryData dataQuery)", ", dynamic dataQuery)")
                        .Replace(", List<DataQueryData> dataQueries)", ", List<dynamic> dataQueries)")
                        .Replace(", List<SubQueryData> subQueries)", ", List<dynamic> subQueries)")
                        );

                    cls.Append("\n{\n");

                    // The stored content is the method body only; the header supplies the
                    // signature and this code supplies the surrounding braces.
                    cls.Append(content + "\n");

                    // The three braces close the method, the class and the namespace, in that
                    // order.
                    cls.Append("}\n");
                    cls.Append("}\n");
                    cls.Append("}\n");

                    string query_converter_function = cls.ToString();

                    // Compiles the generated source into an in-memory assembly using the shared
                    // parameters from Initialize.
                    CompilerResults results = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, query_converter_function);

                    // Every compiler error text is joined with newlines under the field name, and
                    // none of the source is run.
                    if (results.Errors.Count > 0)
                    {
                        var err = string.Format("ExcuteQueryConverter field {0} ERROR: ", columnInfo.SelectedFieldItemText);
                        for (int i = 0; i < results.Errors.Count; i++)
                        {
                            err = err + results.Errors[i].ErrorText + "\n";
                        }
                        throw new Exception(err);
                    }
                    else
                    {
                        // Looks the type up by its namespace-qualified name inside the newly
                        // compiled assembly and creates it with its parameterless constructor.
                        var converter = results.CompiledAssembly.CreateInstance("FunctionConverter." + query_method_name);

                        Type typ = converter.GetType();
                        // The converter header must declare a public method named Convert; if it
                        // doesn't, GetMethod returns null and the Invoke below fails.
                        MethodInfo methodInfoIsValid = typ.GetMethod("Convert");
                        MethodInfo methodSetMongodb = typ.GetMethod("Set__Mongo__Db");
                        MethodInfo methodSetGQVar = typ.GetMethod("Set__GQ_Vars");
                        MethodInfo methodGetGQVar = typ.GetMethod("Get__GQ_Vars");

                        // Plain substring search over the whole generated source, including
                        // spliced global functions and any comments in them. The boilerplate
                        // itself contains none of these four strings, so only snippet or
                        // global-function text can turn the flag on.
                        var has_vars = query_converter_function.Contains("GlobalVars.Set") || query_converter_function.Contains("GlobalVars.Get") || query_converter_function.Contains("QueryVars.Set") || query_converter_function.Contains("QueryVars.Get");

                        // Same injection as on the cache hit path, done here for the instance's
                        // first run.
                        if (mongoDbCollection != null)
                        {
                            methodSetMongodb.Invoke(converter, new object[] { mongoDbCollection.collection, mongoDbCollection.db.db, extParam != null ? extParam.SrcConnection : null, extParam != null ? extParam.DestConnection : null });
                        }
                        else if (extParam != null)
                        {
                            methodSetMongodb.Invoke(converter, new object[] { null, null, extParam.SrcConnection, extParam.DestConnection });
                        }

                        if (has_vars && queryService != null)
                        {
                            methodSetGQVar.Invoke(converter, new object[] { Global.GlobalVars, queryService.QueryVars });
                        }

                        // First run of the new instance, using the same argument array a cached
                        // run would receive.
                        var outData = methodInfoIsValid.Invoke(converter, par);

                        if (has_vars && queryService != null)
                        {
                            var d_vars = methodGetGQVar.Invoke(converter, null) as Tuple<object, object>;

                            if (d_vars != null)
                            {
                                var dict1 = d_vars.Item1 as Dictionary<string, object>;
                                if (dict1 != null)
                                {
                                    foreach (var item1 in dict1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(item1.Key))
                                        {
                                            Global.GlobalVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            Global.GlobalVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }

                                var dict2 = d_vars.Item2 as Dictionary<string, object>;
                                if (dict2 != null)
                                {
                                    foreach (var item1 in dict2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(item1.Key))
                                        {
                                            queryService.QueryVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            queryService.QueryVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }
                            }
                        }

                        // The entry is stored only after the first run and the variable merge have
                        // finished, so later calls with this key take the cached branch.
                        _queryMethodInfoDict.Add(query_method_name, new Tuple<MethodInfo, object, MethodInfo, MethodInfo, MethodInfo, bool>(methodInfoIsValid, converter, methodSetMongodb, methodSetGQVar, methodGetGQVar, has_vars));
                        return outData;
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Shared compile-and-run path for the validity checks. It follows the converter path but
        /// takes the header, body and method name from the caller and adds a prefix to the class
        /// name, so the insert check, the update check and the query-level HasUpdate each get their
        /// own cache entry.
        /// </summary>
        private static object ExcuteQueryConverter(MongoDbCollection mongoDbCollection, ExtParam extParam, QueryViewModel query, MappingColumnInfo columnInfo, QueryServiceInfomation queryService, object[] par, string header, string content, string prefix, string functionName)
        {
            #region Find methodInfo into the dictionary

            // Example: with columnInfo null and prefix "gu" the name is "gu" + Id with '-' as '_'
            // + "_"; with a column "Price" and prefix "u" it is "a" + Id + "_uprice". Both start
            // with a letter, as a class name must.
            string query_method_name = columnInfo == null ? prefix + query.Query.Id.ToString().Replace("-", "_") + "_" : "a" + query.Query.Id.ToString().Replace("-", "_") + "_" + prefix + columnInfo.SelectedFieldItemText.Trim().ToLower().Replace(" ", "").Replace("-", "_").Replace(".", "").Replace("\"", "").Replace("'", "").Replace("(", "_").Replace(")", "_");

            lock (_lockCS)
            {
                // Cache hit: the header, content and function name passed on this call are
                // ignored, and the stored instance and method are reused.
                if (_queryMethodInfoDict.ContainsKey(query_method_name))
                {
                    try
                    {
                        var methodInfo = _queryMethodInfoDict[query_method_name];

                        // Refreshes Mongo handles and connection strings on the reused instance;
                        // with both arguments null, the values from an earlier call stay in place.
                        if (mongoDbCollection != null)
                        {
                            methodInfo.Item3.Invoke(methodInfo.Item2, new object[] { mongoDbCollection.collection, mongoDbCollection.db.db, extParam != null ? extParam.SrcConnection : null, extParam != null ? extParam.DestConnection : null });
                        }
                        else if (extParam != null)
                        {
                            methodInfo.Item3.Invoke(methodInfo.Item2, new object[] { null, null, extParam.SrcConnection, extParam.DestConnection });
                        }

                        // Variables are copied in only when the snippet references them and a
                        // query service supplies the per-query dictionary.
                        if (methodInfo.Item6 && queryService != null)
                        {
                            methodInfo.Item4.Invoke(methodInfo.Item2, new object[] { Global.GlobalVars, queryService.QueryVars });
                        }

                        // The result (usually a flag from IsValid or HasUpdate) is returned as
                        // object for the caller to interpret.
                        var outData = methodInfo.Item1.Invoke(methodInfo.Item2, par);

                        // Changed variables are merged back only after the check returns, so other
                        // scripts see them only on their next run.
                        if (methodInfo.Item6 && queryService != null)
                        {
                            var d_vars = methodInfo.Item5.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                            if (d_vars != null)
                            {
                                var dict1 = d_vars.Item1 as Dictionary<string, object>;
                                if (dict1 != null)
                                {
                                    foreach (var item1 in dict1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(item1.Key))
                                        {
                                            Global.GlobalVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            Global.GlobalVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }

                                var dict2 = d_vars.Item2 as Dictionary<string, object>;
                                if (dict2 != null)
                                {
                                    foreach (var item1 in dict2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(item1.Key))
                                        {
                                            queryService.QueryVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            queryService.QueryVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }
                            }
                        }
                        return outData;
                    }
                    catch (Exception ex)
                    {
                        // Same split as in the converter path: wrapper messages and messages
                        // starting with "{" become DebugException, everything else is reported
                        // with the field or class name.
                        if (ex.Message.StartsWith("{") || ex.Message.Contains("呼び出しのターゲットが例外をスローしま") || ex.Message.Contains("Exception has been thrown by the target of an invocation"))
                        {
                            if (ex.InnerException != null)
                            {
                                throw new DebugException(ex.InnerException.Message);
                            }
                            else
                            {
                                throw new DebugException(ex.Message);
                            }
                        }
                        else
                        {
                            var err = string.Format("ExcuteInvalidQueryConverter field {0} ERROR: ", columnInfo != null ? columnInfo.SelectedFieldItemText : query_method_name);
                            err = err + ex.Message + "\n";

                            if (ex.InnerException != null)
                                err = err + ex.InnerException.Message + "\n";
                            throw new Exception(err);
                        }
                    }
                }
                else
                {
                    bool hasGlobalFun = false;
                    // Global functions are resolved against the body passed in, and the body is
                    // then rewritten so those calls bind to the spliced members.
                    string global_function = CheckGlobalFun(content, out hasGlobalFun);
                    if (hasGlobalFun)
                    {
                        content = RemoveGlobalFun(content);
                    }

                    // The generated class has the same boilerplate as the converter class; only
                    // the method header and name differ.
                    var cls = new StringBuilder(_converterFunctionHeader);

                    cls.Append("namespace FunctionConverter{\n");
                    cls.Append("public class " + query_method_name + "{\n");

                    cls.Append("private IMongoCollection<BsonDocument> Collection = null;");
                    cls.Append("private IMongoDatabase MongoDb = null;");
                    cls.Append("private string SrcConnection = null;");
                    cls.Append("private string DstConnection = null;");
                    cls.Append("public void Set__Mongo__Db(IMongoCollection<BsonDocument> _collection, IMongoDatabase _db, string srcConnect, string dstConnect){");
                    cls.Append("Collection = _collection;MongoDb = _db;SrcConnection=srcConnect;DstConnection=dstConnect;");
                    cls.Append("}");

                    cls.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                    cls.Append("public void Set(string key, object val) { IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                    cls.Append("public T Get<T>(string key){if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                    cls.Append("}");
                    cls.Append("private MyDict GlobalVars = new MyDict();");
                    cls.Append("private MyDict QueryVars = new MyDict();");
                    cls.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                    cls.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                    cls.Append("}");
                    cls.Append("public Tuple<object, object> Get__GQ_Vars(){");
                    cls.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                    cls.Append("}");

                    if (hasGlobalFun)
                    {
                        cls.Append(global_function);
                    }

                    // Only the first parameter spelled "(SQLServerRowData sqlData" is rewritten to
                    // dynamic; validity headers are expected to use that exact name, unlike
                    // converter headers, which are matched on rowData.
                    cls.Append(header.Replace("(SQLServerRowData sqlData", "(dynamic sqlData"));

                    cls.Append("\n{\n");

                    cls.Append(content + "\n");
                    cls.Append("}\n");
                    cls.Append("}\n");
                    cls.Append("}\n");

                    string query_converter_function = cls.ToString();

                    // Compiles with the same shared parameters as the converter path.
                    CompilerResults results = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, query_converter_function);

                    if (results.Errors.Count > 0)
                    {
                        // With a column the message names the field; without one (the HasUpdate
                        // case) it repeats the header text so the failing check can still be
                        // identified.
                        if (columnInfo != null)
                        {
                            var err = string.Format("ExcuteInvalidQueryConverter field {0} ERROR: ", columnInfo.SelectedFieldItemText);
                            for (int i = 0; i < results.Errors.Count; i++)
                            {
                                err = err + results.Errors[i].ErrorText + "\n";
                            }
                            throw new Exception(err);
                        }
                        else
                        {
                            var err = string.Format("ExcuteQueryConverter {0} ERROR: ", header);
                            for (int i = 0; i < results.Errors.Count; i++)
                            {
                                err = err + results.Errors[i].ErrorText + "\n";
                            }
                            throw new Exception(err);
                        }
                    }
                    else
                    {
                        var converter = results.CompiledAssembly.CreateInstance("FunctionConverter." + query_method_name);

                        Type typ = converter.GetType();
                        // The method looked up is the one named by the caller, IsValid or
                        // HasUpdate, so the header must declare a public method with that exact
                        // name.
                        MethodInfo methodInfoIsValid = typ.GetMethod(functionName);
                        MethodInfo methodSetMongodb = typ.GetMethod("Set__Mongo__Db");
                        MethodInfo methodSetGQVar = typ.GetMethod("Set__GQ_Vars");
                        MethodInfo methodGetGQVar = typ.GetMethod("Get__GQ_Vars");

                        // Same source-text check as in the converter path, deciding whether
                        // variables are copied in and out on this run and on every cached run.
                        var has_vars = query_converter_function.Contains("GlobalVars.Set") || query_converter_function.Contains("GlobalVars.Get") || query_converter_function.Contains("QueryVars.Set") || query_converter_function.Contains("QueryVars.Get");

                        if (mongoDbCollection != null)
                        {
                            methodSetMongodb.Invoke(converter, new object[] { mongoDbCollection.collection, mongoDbCollection.db.db, extParam != null ? extParam.SrcConnection : null, extParam != null ? extParam.DestConnection : null });
                        }
                        else if (extParam != null)
                        {
                            methodSetMongodb.Invoke(converter, new object[] { null, null, extParam.SrcConnection, extParam.DestConnection });
                        }

                        if (has_vars && queryService != null)
                        {
                            methodSetGQVar.Invoke(converter, new object[] { Global.GlobalVars, queryService.QueryVars });
                        }

                        // On this first run the invocation is not inside a try, so a failing check
                        // surfaces directly and is not cached.
                        var outData = methodInfoIsValid.Invoke(converter, par);

                        if (has_vars && queryService != null)
                        {
                            var d_vars = methodGetGQVar.Invoke(converter, null) as Tuple<object, object>;

                            if (d_vars != null)
                            {
                                var dict1 = d_vars.Item1 as Dictionary<string, object>;
                                if (dict1 != null)
                                {
                                    foreach (var item1 in dict1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(item1.Key))
                                        {
                                            Global.GlobalVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            Global.GlobalVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }

                                var dict2 = d_vars.Item2 as Dictionary<string, object>;
                                if (dict2 != null)
                                {
                                    foreach (var item1 in dict2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(item1.Key))
                                        {
                                            queryService.QueryVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            queryService.QueryVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }
                            }
                        }

                        // Stored only after a successful first run, in the same dictionary as the
                        // converters, which ClearQueryConverter searches by the "a" and "gu"
                        // prefixes.
                        _queryMethodInfoDict.Add(query_method_name, new Tuple<MethodInfo, object, MethodInfo, MethodInfo, MethodInfo, bool>(methodInfoIsValid, converter, methodSetMongodb, methodSetGQVar, methodGetGQVar, has_vars));
                        return outData;
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Runs a trigger snippet as the body of Handle(dynamic data), compiling it the first time
        /// a trigger Id is seen. The generated namespace also declares the helper classes
        /// ResumeQuery, RunQuery, ChangeQuery and GroupFiles, so a body can create and return them.
        /// par is passed to Handle unchanged and must therefore hold exactly one element.
        /// </summary>
        public static object ExecuteTrigger(TriggerInfoModel trigger, QueryServiceInfomation queryService, string content, object[] par)
        {
            #region Find methodInfo into the dictionary

            lock (_lockCS)
            {
                // Keyed by the trigger Id alone, so the content argument is ignored on a hit; an
                // edited trigger body only compiles again after UpdateTrigger or ResetAll removes
                // the entry.
                if (_triggerScriptMethodInfoDict.ContainsKey(trigger.Id))
                {
                    try
                    {
                        var methodInfo = _triggerScriptMethodInfoDict[trigger.Id];

                        // Trigger classes have no Mongo fields, so the only setup before a run is
                        // the variable copy.
                        if (methodInfo.Item5 && queryService != null)
                        {
                            methodInfo.Item3.Invoke(methodInfo.Item2, new object[] { Global.GlobalVars, queryService.QueryVars });
                        }

                        // The handler's return value is handed back as is.
                        var outData = methodInfo.Item1.Invoke(methodInfo.Item2, par);

                        // Shared variables are merged back after the handler returns, in the same
                        // way as for converters.
                        if (methodInfo.Item5 && queryService != null)
                        {
                            var d_vars = methodInfo.Item4.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                            if (d_vars != null)
                            {
                                var dict1 = d_vars.Item1 as Dictionary<string, object>;
                                if (dict1 != null)
                                {
                                    foreach (var item1 in dict1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(item1.Key))
                                        {
                                            Global.GlobalVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            Global.GlobalVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }

                                var dict2 = d_vars.Item2 as Dictionary<string, object>;
                                if (dict2 != null)
                                {
                                    foreach (var item1 in dict2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(item1.Key))
                                        {
                                            queryService.QueryVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            queryService.QueryVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }
                            }
                        }
                        return outData;
                    }
                    catch (Exception ex)
                    {
                        // Reflection-wrapper messages and messages starting with "{" become
                        // DebugException with the inner message; other errors are prefixed with
                        // the trigger's name.
                        if (ex.Message.StartsWith("{") || ex.Message.Contains("呼び出しのターゲットが例外をスローしま") || ex.Message.Contains("Exception has been thrown by the target of an invocation"))
                        {
                            if (ex.InnerException != null)
                            {
                                throw new DebugException(ex.InnerException.Message);
                            }
                            else
                            {
                                throw new DebugException(ex.Message);
                            }
                        }
                        else
                        {
                            var err = "Execute Trigger Error: " + trigger.Name + "\n";
                            err = err + ex.Message + "\n";

                            if (ex.InnerException != null)
                                err = err + ex.InnerException.Message + "\n";
                            throw new Exception(err);
                        }
                    }
                }
                else
                {
                    // Unlike the converter paths, the whole compile-and-first-run branch sits in a
                    // try, so compile errors and first-run exceptions are both rewrapped by the
                    // catch at the end.
                    try
                    {
                        bool hasGlobalFun = false;
                        string global_function = CheckGlobalFun(content, out hasGlobalFun);
                        if (hasGlobalFun)
                        {
                            content = RemoveGlobalFun(content);
                        }

                        // A fresh Guid without dashes names both the namespace and the class for
                        // each compile; it is used only here and in CreateInstance, never as a
                        // cache key.
                        var setting_guid = Guid.NewGuid().ToString().Replace("-", "");
                        var setting_id = "trigger_" + setting_guid.ToString();

                        var cs = new StringBuilder(_converterFunctionHeader);

                        cs.Append("namespace Trigger_" + setting_guid + "{\n");

                        // Helper types the body can build and return; each one's ToString
                        // serializes the object to JSON with Newtonsoft. In ResumeQuery and
                        // RunQuery SleepTime starts at 3000 unless the body sets it.
                        cs.Append("public class ResumeQuery{\n");
                        cs.Append("public string CustomQuery = null;\n");
                        cs.Append("public string CustomBody = null;\n");
                        cs.Append("public string ApiUrl = null;\n");
                        cs.Append("public string File = null;\n");
                        cs.Append("public int SleepTime = 3000;\n");
                        cs.Append("public byte sddfsdfdfsdfsdf = 0;\n");
                        cs.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                        cs.Append("}\n");

                        cs.Append("public class RunQuery{\n");
                        cs.Append("public string QueryName = null;\n");
                        cs.Append("public string CustomQuery = null;\n");
                        cs.Append("public string CustomBody = null;\n");
                        cs.Append("public string ApiUrl = null;\n");
                        cs.Append("public string File = null;\n");
                        cs.Append("public int SleepTime = 3000;\n");
                        cs.Append("public byte hjkdfgdetercvgd = 0;\n");
                        cs.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                        cs.Append("}\n");

                        cs.Append("public class ChangeQuery{\n");
                        cs.Append("public string CustomQuery = null;\n");
                        cs.Append("public string CustomBody = null;\n");
                        cs.Append("public string ApiUrl = null;\n");
                        cs.Append("public string File = null;\n");
                        cs.Append("public byte custsdf3bgnbg = 0;\n");
                        cs.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                        cs.Append("}\n");

                        // GroupFiles is built from a list of file names, and AddFileNameField
                        // starts false.
                        cs.Append("public class GroupFiles{\n");
                        cs.Append("public List<string> Files = null;\n");
                        cs.Append("public bool AddFileNameField = false;\n");
                        cs.Append("public byte syddfdg345g = 0;\n");
                        cs.Append("public GroupFiles(List<string> files) { Files = files; }\n");
                        cs.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                        cs.Append("}\n");

                        // The evaluator class follows the helper classes in the same namespace, so
                        // the body can name them without qualification.
                        cs.Append("public class " + setting_id + "{\n");

                        cs.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                        cs.Append("public void Set(string key, object val) { IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                        cs.Append("public T Get<T>(string key){if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                        cs.Append("}");
                        cs.Append("private MyDict GlobalVars = new MyDict();");
                        cs.Append("private MyDict QueryVars = new MyDict();");
                        cs.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                        cs.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                        cs.Append("}");
                        cs.Append("public Tuple<object, object> Get__GQ_Vars(){");
                        cs.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                        cs.Append("}");

                        if (hasGlobalFun)
                        {
                            cs.Append(global_function);
                        }

                        // The signature is fixed here: the body receives one dynamic argument
                        // named data and must return an object on every path to compile.
                        cs.Append("public object Handle(dynamic data) {\n");

                        cs.Append(content);

                        cs.Append("\n}\n");
                        cs.Append("}\n");
                        cs.Append("}\n");

                        string trigger_function = cs.ToString();

                        // Compiles with the same shared references, so trigger bodies can use the
                        // MongoDB and Newtonsoft types too.
                        CompilerResults results = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, trigger_function);

                        if (results.Errors.Count > 0)
                        {
                            var err = string.Format("Execute Trigger " + trigger.Name + " CSharpScript ERROR: ");
                            for (int i = 0; i < results.Errors.Count; i++)
                            {
                                err = err + results.Errors[i].ErrorText + "\n";
                            }
                            throw new Exception(err);
                        }
                        else
                        {
                            // The type name joins the per-compile namespace and class name built
                            // above.
                            var evaluator = results.CompiledAssembly.CreateInstance("Trigger_" + setting_guid + "." + setting_id);

                            Type typ = evaluator.GetType();
                            MethodInfo methodInfoIsValid = typ.GetMethod("Handle");
                            MethodInfo methodSetGQVar = typ.GetMethod("Set__GQ_Vars");
                            MethodInfo methodGetGQVar = typ.GetMethod("Get__GQ_Vars");

                            var has_vars = trigger_function.Contains("GlobalVars.Set") || trigger_function.Contains("GlobalVars.Get") || trigger_function.Contains("QueryVars.Set") || trigger_function.Contains("QueryVars.Get");

                            if (has_vars && queryService != null)
                            {
                                methodSetGQVar.Invoke(evaluator, new object[] { Global.GlobalVars, queryService.QueryVars });
                            }

                            // First run of the new instance with the caller's arguments.
                            var outData = methodInfoIsValid.Invoke(evaluator, par);

                            if (has_vars && queryService != null)
                            {
                                var d_vars = methodGetGQVar.Invoke(evaluator, null) as Tuple<object, object>;

                                if (d_vars != null)
                                {
                                    var dict1 = d_vars.Item1 as Dictionary<string, object>;
                                    if (dict1 != null)
                                    {
                                        foreach (var item1 in dict1)
                                        {
                                            if (Global.GlobalVars.ContainsKey(item1.Key))
                                            {
                                                Global.GlobalVars[item1.Key] = item1.Value;
                                            }
                                            else
                                            {
                                                Global.GlobalVars.Add(item1.Key, item1.Value);
                                            }
                                        }
                                    }

                                    var dict2 = d_vars.Item2 as Dictionary<string, object>;
                                    if (dict2 != null)
                                    {
                                        foreach (var item1 in dict2)
                                        {
                                            if (queryService.QueryVars.ContainsKey(item1.Key))
                                            {
                                                queryService.QueryVars[item1.Key] = item1.Value;
                                            }
                                            else
                                            {
                                                queryService.QueryVars.Add(item1.Key, item1.Value);
                                            }
                                        }
                                    }
                                }
                            }

                            // Cached under the trigger Id only after a successful first run; a
                            // failing run leaves nothing cached, so the next call compiles again.
                            _triggerScriptMethodInfoDict.Add(trigger.Id, new Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool>(methodInfoIsValid, evaluator, methodSetGQVar, methodGetGQVar, has_vars));

                            return outData;
                        }

                    }
                    catch (Exception ex)
                    {
                        // Keeps only the innermost available message. Example: a compile error
                        // thrown above has no inner exception, so its message arrives as
                        // "ExecuteTrigger: Execute Trigger <name> CSharpScript ERROR: " followed
                        // by the compiler errors.
                        throw new Exception("ExecuteTrigger: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Runs a mail snippet as Handle(dynamic data), cached under a caller-chosen name rather
        /// than an Id. The generated class matches the trigger evaluator without the helper
        /// classes.
        /// </summary>
        public static object ExecuteTriggerMail(string k, string content, QueryServiceInfomation queryService, object[] par)
        {
            // Normalizes the key. Example: "7f3a-01 (send)" becomes "7f3a_01 _send_" after the
            // dash and parentheses, then "7f3a_01__send_" once the space is replaced. Trigger Ids
            // written with dashes therefore appear with underscores, which is the form
            // UpdateTrigger matches.
            k = k.Replace("-", "_").Replace("(", "_").Replace(")", "_").Replace(" ", "_");

            #region Find methodInfo into the dictionary

            lock (_lockCS)
            {
                // On a hit the content is not read; the cached handler runs until UpdateTrigger or
                // ResetAll removes its key.
                if (_triggerMailMethodInfoDict.ContainsKey(k))
                {
                    try
                    {
                        var methodInfo = _triggerMailMethodInfoDict[k];

                        // Variables are copied in only if the handler source uses them and a query
                        // service is present.
                        if (methodInfo.Item5 && queryService != null)
                        {
                            methodInfo.Item3.Invoke(methodInfo.Item2, new object[] { Global.GlobalVars, queryService.QueryVars });
                        }

                        var outData = methodInfo.Item1.Invoke(methodInfo.Item2, par);

                        if (methodInfo.Item5 && queryService != null)
                        {
                            var d_vars = methodInfo.Item4.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                            if (d_vars != null)
                            {
                                var dict1 = d_vars.Item1 as Dictionary<string, object>;
                                if (dict1 != null)
                                {
                                    foreach (var item1 in dict1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(item1.Key))
                                        {
                                            Global.GlobalVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            Global.GlobalVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }

                                var dict2 = d_vars.Item2 as Dictionary<string, object>;
                                if (dict2 != null)
                                {
                                    foreach (var item1 in dict2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(item1.Key))
                                        {
                                            queryService.QueryVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            queryService.QueryVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }
                            }
                        }
                        return outData;
                    }
                    catch (Exception ex)
                    {
                        // Same classification as the other cached paths, with "Execute Trigger
                        // Mail:" and the normalized key in the fallback message.
                        if (ex.Message.StartsWith("{") || ex.Message.Contains("呼び出しのターゲットが例外をスローしま") || ex.Message.Contains("Exception has been thrown by the target of an invocation"))
                        {
                            if (ex.InnerException != null)
                            {
                                throw new DebugException(ex.InnerException.Message);
                            }
                            else
                            {
                                throw new DebugException(ex.Message);
                            }
                        }
                        else
                        {
                            var err = "Execute Trigger Mail: " + k + "\n";
                            err = err + ex.Message + "\n";

                            if (ex.InnerException != null)
                                err = err + ex.InnerException.Message + "\n";
                            throw new Exception(err);
                        }
                    }
                }
                else
                {
                    // The compile path is wrapped as a whole, so compile and first-run failures
                    // both leave as "ExecuteMailFormat:" messages.
                    try
                    {
                        bool hasGlobalFun = false;
                        string global_function = CheckGlobalFun(content, out hasGlobalFun);
                        if (hasGlobalFun)
                        {
                            content = RemoveGlobalFun(content);
                        }

                        // New Guid per compile for the namespace and class name; the cache key
                        // remains the normalized k.
                        var setting_guid = Guid.NewGuid().ToString().Replace("-", "");
                        var setting_id = "sendmail_" + setting_guid.ToString();

                        var cs = new StringBuilder(_converterFunctionHeader);

                        cs.Append("namespace SendMail_" + setting_guid + "{\n");

                        // The class carries only the variable bridge, any spliced global functions
                        // and Handle; there are no Mongo fields.
                        cs.Append("public class " + setting_id + "{\n");

                        cs.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                        cs.Append("public void Set(string key, object val) { IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                        cs.Append("public T Get<T>(string key){if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                        cs.Append("}");
                        cs.Append("private MyDict GlobalVars = new MyDict();");
                        cs.Append("private MyDict QueryVars = new MyDict();");
                        cs.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                        cs.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                        cs.Append("}");
                        cs.Append("public Tuple<object, object> Get__GQ_Vars(){");
                        cs.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                        cs.Append("}");

                        if (hasGlobalFun)
                        {
                            cs.Append(global_function);
                        }

                        // Same fixed signature as triggers: one dynamic data argument and an
                        // object result.
                        cs.Append("public object Handle(dynamic data) {\n");

                        cs.Append(content);

                        cs.Append("\n}\n");
                        cs.Append("}\n");
                        cs.Append("}\n");

                        string mail_function = cs.ToString();

                        // Compiled with the shared provider and parameters from Initialize.
                        CompilerResults results = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, mail_function);

                        if (results.Errors.Count > 0)
                        {
                            var err = string.Format("Execute Trigger " + k + " Send Mail CSharpScript ERROR: ");
                            for (int i = 0; i < results.Errors.Count; i++)
                            {
                                err = err + results.Errors[i].ErrorText + "\n";
                            }
                            throw new Exception(err);
                        }
                        else
                        {
                            var evaluator = results.CompiledAssembly.CreateInstance("SendMail_" + setting_guid + "." + setting_id);

                            Type typ = evaluator.GetType();
                            MethodInfo methodInfoIsValid = typ.GetMethod("Handle");
                            MethodInfo methodSetGQVar = typ.GetMethod("Set__GQ_Vars");
                            MethodInfo methodGetGQVar = typ.GetMethod("Get__GQ_Vars");

                            var has_vars = mail_function.Contains("GlobalVars.Set") || mail_function.Contains("GlobalVars.Get") || mail_function.Contains("QueryVars.Set") || mail_function.Contains("QueryVars.Get");

                            if (has_vars && queryService != null)
                            {
                                methodSetGQVar.Invoke(evaluator, new object[] { Global.GlobalVars, queryService.QueryVars });
                            }

                            // The first run uses the caller's argument array directly, so it must
                            // hold exactly one element for Handle.
                            var outData = methodInfoIsValid.Invoke(evaluator, par);

                            if (has_vars && queryService != null)
                            {
                                var d_vars = methodGetGQVar.Invoke(evaluator, null) as Tuple<object, object>;

                                if (d_vars != null)
                                {
                                    var dict1 = d_vars.Item1 as Dictionary<string, object>;
                                    if (dict1 != null)
                                    {
                                        foreach (var item1 in dict1)
                                        {
                                            if (Global.GlobalVars.ContainsKey(item1.Key))
                                            {
                                                Global.GlobalVars[item1.Key] = item1.Value;
                                            }
                                            else
                                            {
                                                Global.GlobalVars.Add(item1.Key, item1.Value);
                                            }
                                        }
                                    }

                                    var dict2 = d_vars.Item2 as Dictionary<string, object>;
                                    if (dict2 != null)
                                    {
                                        foreach (var item1 in dict2)
                                        {
                                            if (queryService.QueryVars.ContainsKey(item1.Key))
                                            {
                                                queryService.QueryVars[item1.Key] = item1.Value;
                                            }
                                            else
                                            {
                                                queryService.QueryVars.Add(item1.Key, item1.Value);
                                            }
                                        }
                                    }
                                }
                            }

                            // Stored under the normalized key after a successful first run.
                            _triggerMailMethodInfoDict.Add(k, new Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool>(methodInfoIsValid, evaluator, methodSetGQVar, methodGetGQVar, has_vars));

                            return outData;
                        }

                    }
                    catch (Exception ex)
                    {
                        // Rewraps with only the innermost available message, so a compile error
                        // surfaces as "ExecuteMailFormat: Execute Trigger <k> Send Mail
                        // CSharpScript ERROR: ..." with the compiler errors appended.
                        throw new Exception("ExecuteMailFormat: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Runs a status snippet as Handle(dynamic data, bool status, string errorMessage)
        /// returning bool, cached in the status dictionary under the normalized name. It mirrors
        /// ExecuteTriggerMail except for the signature and the way compile-path errors are
        /// rethrown.
        /// </summary>
        public static object ExecuteMailStatus(string k, string content, QueryServiceInfomation queryService, object[] par)
        {
            k = k.Replace("-", "_").Replace("(", "_").Replace(")", "_").Replace(" ", "_");

            #region Find methodInfo into the dictionary

            lock (_lockCS)
            {
                // The status dictionary is separate from the mail one, so the same normalized k
                // can hold a mail handler and a status handler at once.
                if (_triggerAPIMethodInfoDict.ContainsKey(k))
                {
                    try
                    {
                        var methodInfo = _triggerAPIMethodInfoDict[k];

                        if (methodInfo.Item5 && queryService != null)
                        {
                            methodInfo.Item3.Invoke(methodInfo.Item2, new object[] { Global.GlobalVars, queryService.QueryVars });
                        }

                        var outData = methodInfo.Item1.Invoke(methodInfo.Item2, par);

                        if (methodInfo.Item5 && queryService != null)
                        {
                            var d_vars = methodInfo.Item4.Invoke(methodInfo.Item2, null) as Tuple<object, object>;
                            if (d_vars != null)
                            {
                                var dict1 = d_vars.Item1 as Dictionary<string, object>;
                                if (dict1 != null)
                                {
                                    foreach (var item1 in dict1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(item1.Key))
                                        {
                                            Global.GlobalVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            Global.GlobalVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }

                                var dict2 = d_vars.Item2 as Dictionary<string, object>;
                                if (dict2 != null)
                                {
                                    foreach (var item1 in dict2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(item1.Key))
                                        {
                                            queryService.QueryVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            queryService.QueryVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }
                            }
                        }
                        return outData;
                    }
                    catch (Exception ex)
                    {
                        // Cached-run failures are classified the same way as elsewhere, using
                        // "Execute Trigger Status:" as the fallback prefix.
                        if (ex.Message.StartsWith("{") || ex.Message.Contains("呼び出しのターゲットが例外をスローしま") || ex.Message.Contains("Exception has been thrown by the target of an invocation"))
                        {
                            if (ex.InnerException != null)
                            {
                                throw new DebugException(ex.InnerException.Message);
                            }
                            else
                            {
                                throw new DebugException(ex.Message);
                            }
                        }
                        else
                        {
                            var err = "Execute Trigger Status: " + k + "\n";
                            err = err + ex.Message + "\n";

                            if (ex.InnerException != null)
                                err = err + ex.InnerException.Message + "\n";
                            throw new Exception(err);
                        }
                    }
                }
                else
                {
                    try
                    {
                        bool hasGlobalFun = false;
                        string global_function = CheckGlobalFun(content, out hasGlobalFun);
                        if (hasGlobalFun)
                        {
                            content = RemoveGlobalFun(content);
                        }

                        // The namespace and class reuse the SendMail_ naming of the mail path; the
                        // fresh Guid keeps each compile's names distinct.
                        var setting_guid = Guid.NewGuid().ToString().Replace("-", "");
                        var setting_id = "sendmail_" + setting_guid.ToString();

                        var cs = new StringBuilder(_converterFunctionHeader);

                        cs.Append("namespace SendMail_" + setting_guid + "{\n");

                        cs.Append("public class " + setting_id + "{\n");

                        cs.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                        cs.Append("public void Set(string key, object val) { IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                        cs.Append("public T Get<T>(string key){if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                        cs.Append("}");
                        cs.Append("private MyDict GlobalVars = new MyDict();");
                        cs.Append("private MyDict QueryVars = new MyDict();");
                        cs.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                        cs.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                        cs.Append("}");
                        cs.Append("public Tuple<object, object> Get__GQ_Vars(){");
                        cs.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                        cs.Append("}");

                        if (hasGlobalFun)
                        {
                            cs.Append(global_function);
                        }

                        // par must supply three values in this order (data, status, errorMessage),
                        // and the body must return a bool on every path.
                        cs.Append("public bool Handle(dynamic data, bool status, string errorMessage) {\n");

                        cs.Append(content);

                        cs.Append("\n}\n");
                        cs.Append("}\n");
                        cs.Append("}\n");

                        string mail_function = cs.ToString();

                        // Compiled with the same shared provider and references as the other
                        // paths.
                        CompilerResults results = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, mail_function);

                        if (results.Errors.Count > 0)
                        {
                            var err = string.Format("Execute Trigger " + k + " Status CSharpScript ERROR: ");
                            for (int i = 0; i < results.Errors.Count; i++)
                            {
                                err = err + results.Errors[i].ErrorText + "\n";
                            }
                            throw new Exception(err);
                        }
                        else
                        {
                            var evaluator = results.CompiledAssembly.CreateInstance("SendMail_" + setting_guid + "." + setting_id);

                            Type typ = evaluator.GetType();
                            MethodInfo methodInfoIsValid = typ.GetMethod("Handle");
                            MethodInfo methodSetGQVar = typ.GetMethod("Set__GQ_Vars");
                            MethodInfo methodGetGQVar = typ.GetMethod("Get__GQ_Vars");

                            var has_vars = mail_function.Contains("GlobalVars.Set") || mail_function.Contains("GlobalVars.Get") || mail_function.Contains("QueryVars.Set") || mail_function.Contains("QueryVars.Get");

                            if (has_vars && queryService != null)
                            {
                                methodSetGQVar.Invoke(evaluator, new object[] { Global.GlobalVars, queryService.QueryVars });
                            }

                            var outData = methodInfoIsValid.Invoke(evaluator, par);

                            if (has_vars && queryService != null)
                            {
                                var d_vars = methodGetGQVar.Invoke(evaluator, null) as Tuple<object, object>;

                                if (d_vars != null)
                                {
                                    var dict1 = d_vars.Item1 as Dictionary<string, object>;
                                    if (dict1 != null)
                                    {
                                        foreach (var item1 in dict1)
                                        {
                                            if (Global.GlobalVars.ContainsKey(item1.Key))
                                            {
                                                Global.GlobalVars[item1.Key] = item1.Value;
                                            }
                                            else
                                            {
                                                Global.GlobalVars.Add(item1.Key, item1.Value);
                                            }
                                        }
                                    }

                                    var dict2 = d_vars.Item2 as Dictionary<string, object>;
                                    if (dict2 != null)
                                    {
                                        foreach (var item1 in dict2)
                                        {
                                            if (queryService.QueryVars.ContainsKey(item1.Key))
                                            {
                                                queryService.QueryVars[item1.Key] = item1.Value;
                                            }
                                            else
                                            {
                                                queryService.QueryVars.Add(item1.Key, item1.Value);
                                            }
                                        }
                                    }
                                }
                            }

                            // Cached only after the first run succeeds.
                            _triggerAPIMethodInfoDict.Add(k, new Tuple<MethodInfo, object, MethodInfo, MethodInfo, bool>(methodInfoIsValid, evaluator, methodSetGQVar, methodGetGQVar, has_vars));

                            return outData;
                        }

                    }
                    catch (Exception ex)
                    {
                        // Unlike the other compile paths, the exception is not rewrapped: the
                        // inner exception, when present, is thrown itself, so callers see the
                        // snippet's own exception type instead of the reflection wrapper. Compile
                        // errors have no inner exception and are thrown as built above.
                        if (ex.InnerException != null)
                            throw ex.InnerException;
                        else
                            throw ex;
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Compiles and runs a formatting snippet as string Format(string responseData) on every
        /// call, with no caching, so each call produces and loads a new in-memory assembly. data is
        /// passed as the single argument and must be a string or null to match that parameter.
        /// </summary>
        public static object ExecuteFormatString(string content, object data, QueryServiceInfomation queryService)
        {
            // Even without a cache the lock is taken, so formatting waits for and blocks the other
            // script paths.
            lock (_lockCS)
            {
                try
                {
                    bool hasGlobalFun = false;
                    string global_function = CheckGlobalFun(content, out hasGlobalFun);
                    if (hasGlobalFun)
                    {
                        content = RemoveGlobalFun(content);
                    }

                    var setting_guid = Guid.NewGuid().ToString().Replace("-", "");
                    var setting_id = "format_string_" + setting_guid.ToString();

                    var cs = new StringBuilder(_converterFunctionHeader);

                    // Inserted after the shared using block and before the namespace, where using
                    // directives are still allowed, so format bodies can use Regex without
                    // qualification.
                    cs.Append("using System.Text.RegularExpressions;");
                    cs.Append("namespace FormatStringData_" + setting_guid + "{\n");

                    cs.Append("public class " + setting_id + "{\n");

                    cs.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                    cs.Append("public void Set(string key, object val) { IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                    cs.Append("public T Get<T>(string key){if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                    cs.Append("}");
                    cs.Append("private MyDict GlobalVars = new MyDict();");
                    cs.Append("private MyDict QueryVars = new MyDict();");
                    cs.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                    cs.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                    cs.Append("}");
                    cs.Append("public Tuple<object, object> Get__GQ_Vars(){");
                    cs.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                    cs.Append("}");

                    if (hasGlobalFun)
                    {
                        cs.Append(global_function);
                    }

                    // The body gets the raw text as responseData and must return a string on every
                    // path.
                    cs.Append("public string Format(string responseData) {\n");

                    cs.Append(content);

                    cs.Append("\n}\n");
                    cs.Append("}\n");
                    cs.Append("}\n");

                    string fomat_function = cs.ToString();

                    CompilerResults results = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, fomat_function);

                    if (results.Errors.Count > 0)
                    {
                        // The format string has no placeholder, so the extra argument is ignored
                        // and the message is the literal prefix followed by the compiler errors.
                        var err = string.Format("Execute format response data ERROR: ", "");
                        for (int i = 0; i < results.Errors.Count; i++)
                        {
                            err = err + results.Errors[i].ErrorText + "\n";
                        }
                        throw new Exception(err);
                    }
                    else
                    {
                        var evaluator = results.CompiledAssembly.CreateInstance("FormatStringData_" + setting_guid + "." + setting_id);

                        Type typ = evaluator.GetType();
                        MethodInfo methodInfoIsValid = typ.GetMethod("Format");
                        MethodInfo methodSetGQVar = typ.GetMethod("Set__GQ_Vars");
                        MethodInfo methodGetGQVar = typ.GetMethod("Get__GQ_Vars");

                        var has_vars = fomat_function.Contains("GlobalVars.Set") || fomat_function.Contains("GlobalVars.Get") || fomat_function.Contains("QueryVars.Set") || fomat_function.Contains("QueryVars.Get");

                        if (has_vars && queryService != null)
                        {
                            methodSetGQVar.Invoke(evaluator, new object[] { Global.GlobalVars, queryService.QueryVars });
                        }

                        // The single-element argument array wraps data for Format's one parameter.
                        var outData = methodInfoIsValid.Invoke(evaluator, new object[] { data });

                        if (has_vars && queryService != null)
                        {
                            var d_vars = methodGetGQVar.Invoke(evaluator, null) as Tuple<object, object>;

                            if (d_vars != null)
                            {
                                var dict1 = d_vars.Item1 as Dictionary<string, object>;
                                if (dict1 != null)
                                {
                                    foreach (var item1 in dict1)
                                    {
                                        if (Global.GlobalVars.ContainsKey(item1.Key))
                                        {
                                            Global.GlobalVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            Global.GlobalVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }

                                var dict2 = d_vars.Item2 as Dictionary<string, object>;
                                if (dict2 != null)
                                {
                                    foreach (var item1 in dict2)
                                    {
                                        if (queryService.QueryVars.ContainsKey(item1.Key))
                                        {
                                            queryService.QueryVars[item1.Key] = item1.Value;
                                        }
                                        else
                                        {
                                            queryService.QueryVars.Add(item1.Key, item1.Value);
                                        }
                                    }
                                }
                            }
                        }

                        return outData;
                    }

                }
                catch (Exception ex)
                {
                    // Both compile errors and failures in Format leave as "ExecuteFormatString:"
                    // plus the innermost available message.
                    throw new Exception("ExecuteFormatString: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                }
            }
        }

        /// <summary>
        /// Drops every cached converter and validity check of one query so they compile again on
        /// next use. Converter and column-check keys start with "a" plus the Id, and HasUpdate keys
        /// start with "gu" plus the Id, so two prefix sweeps cover all of them.
        /// </summary>
        public static void ClearQueryConverter(QueryViewModel query)
        {
            // The trailing underscore ends the prefix right after the Id with dashes as
            // underscores, so a key built for a different Guid does not match.
            string query_method_name = "a" + query.Query.Id.ToString().Replace("-", "_") + "_";
            lock (_lockCS)
            {
                var keys = new List<string>();
                // Keys are collected first and removed afterwards, because removing from a
                // Dictionary while enumerating it throws an InvalidOperationException.
                foreach (var method in _queryMethodInfoDict)
                {
                    if (method.Key.StartsWith(query_method_name))
                    {
                        keys.Add(method.Key);
                    }
                }
                foreach (var key in keys)
                {
                    _queryMethodInfoDict.Remove(key);
                }
            }

            // Second sweep for the query-level HasUpdate entry, whose key begins with "gu" instead
            // of "a".
            query_method_name = "gu" + query.Query.Id.ToString().Replace("-", "_") + "_";
            lock (_lockCS)
            {
                var keys = new List<string>();
                foreach (var method in _queryMethodInfoDict)
                {
                    if (method.Key.StartsWith(query_method_name))
                    {
                        keys.Add(method.Key);
                    }
                }
                foreach (var key in keys)
                {
                    _queryMethodInfoDict.Remove(key);
                }
            }

        }

        /// <summary>
        /// Empties all four caches, so every later call compiles its snippet again;
        /// ExecuteFormatString is not affected because it never caches.
        /// </summary>
        public static void ResetAll()
        {
            lock (_lockCS)
            {
                _queryMethodInfoDict.Clear();
                _triggerAPIMethodInfoDict.Clear();
                _triggerMailMethodInfoDict.Clear();
                _triggerScriptMethodInfoDict.Clear();
            }
        }

        /// <summary>
        /// Removes the cached handlers of one trigger so its edited scripts compile on next use.
        /// Mail and status entries are matched by prefix on the Id with dashes as underscores, so
        /// they are cleared only if the caller's key starts with that Id, as in the normalization
        /// in ExecuteTriggerMail. The script entry is matched by exact Guid.
        /// </summary>
        public static void UpdateTrigger(TriggerInfoModel trigger)
        {
            lock (_lockCS)
            {
                // Same form the mail and status keys take after their '-' to '_' normalization.
                var tId = trigger.Id.ToString().Replace("-", "_");

                var keys = new List<string>();
                foreach (var method in _triggerAPIMethodInfoDict)
                {
                    if (method.Key.StartsWith(tId))
                    {
                        keys.Add(method.Key);
                    }
                }
                foreach (var key in keys)
                {
                    _triggerAPIMethodInfoDict.Remove(key);
                }

                keys = new List<string>();
                foreach (var method in _triggerMailMethodInfoDict)
                {
                    if (method.Key.StartsWith(tId))
                    {
                        keys.Add(method.Key);
                    }
                }
                foreach (var key in keys)
                {
                    _triggerMailMethodInfoDict.Remove(key);
                }

                // The script cache is keyed by Guid equality, so at most one entry matches; the
                // collect-then-remove pattern is kept to match the other sweeps.
                var keysg = new List<Guid>();
                foreach (var method in _triggerScriptMethodInfoDict)
                {
                    if (method.Key == trigger.Id)
                    {
                        keysg.Add(method.Key);
                    }
                }
                foreach (var key in keysg)
                {
                    _triggerScriptMethodInfoDict.Remove(key);
                }
            }
        }

        /// <summary>
        /// Must run once before any execution method; it builds the shared provider and the
        /// compiler parameters every compile uses.
        /// </summary>
        public static void Initialize()
        {
            // Selects the v4.0 C# compiler for the CodeDom provider, which bounds the language
            // features snippet bodies may use.
            _iCodeCompiler = new CSharpCodeProvider(new Dictionary<string, string>() { { "CompilerVersion", "v4.0" } });
            _compilerParameters = new CompilerParameters();
            // Bare assembly names are resolved by the compiler from the framework directories;
            // Microsoft.CSharp.dll and System.Core.dll are needed for the dynamic parameters that
            // the rewritten headers use.
            _compilerParameters.ReferencedAssemblies.Add("system.dll");
            _compilerParameters.ReferencedAssemblies.Add("Microsoft.CSharp.dll");
            _compilerParameters.ReferencedAssemblies.Add("System.Core.dll");
            _compilerParameters.ReferencedAssemblies.Add("system.drawing.dll");
            _compilerParameters.ReferencedAssemblies.Add("system.linq.dll");
            _compilerParameters.ReferencedAssemblies.Add("system.threading.dll");

            // The MongoDB and Newtonsoft assemblies are taken from the application's base
            // directory, so they must sit beside the running program for any snippet to compile.
            var binDir = AppDomain.CurrentDomain.BaseDirectory;

            _compilerParameters.ReferencedAssemblies.Add(Path.Combine(binDir, "MongoDB.Bson.dll"));
            _compilerParameters.ReferencedAssemblies.Add(Path.Combine(binDir, "MongoDB.Driver.dll"));
            _compilerParameters.ReferencedAssemblies.Add(Path.Combine(binDir, "MongoDB.Driver.Core.dll"));
            _compilerParameters.ReferencedAssemblies.Add(Path.Combine(binDir, "Newtonsoft.Json.dll"));
            _compilerParameters.ReferencedAssemblies.Add("system.xml.dll");
            // Produces a class library with no entry point, since the generated source has no
            // Main.
            _compilerParameters.CompilerOptions = "/t:library";
            // Keeps the compiled assembly in memory instead of writing it to disk, which is what
            // lets results.CompiledAssembly be used directly.
            _compilerParameters.GenerateInMemory = true;
        }

        /// <summary>
        /// Gathers the source of every configured global function that a snippet calls as
        /// GlobalFunction.Name(...), including functions reached through those functions. Returns
        /// null when the text has no "GlobalFunction." at all, and an empty string when it has the
        /// marker but nothing matched; in both cases hasGlobalFun is false. Each function is
        /// included once, tracked by its Id.
        /// </summary>
        private static string CheckGlobalFun(string content, out bool hasGlobalFun)
        {
            hasGlobalFun = false;
            // A cheap substring check skips the regex and the settings scan for the common case of
            // a snippet that uses no shared functions.
            if (content.Contains("GlobalFunction."))
            {
                var newContent = "";
                List<string> idExist = new List<string>();
                // Each match captures the name between "GlobalFunction." and the opening
                // parenthesis, so "GlobalFunction.Fmt (x)" yields "Fmt".
                var matches = Regex.Matches(content, patternGlobalFun);
                foreach (Match m in matches)
                {
                    var funcName = m.Groups[1].Value;
                    // Every configured global function is checked against each captured name, so
                    // one name can pull in more than one entry if several list it.
                    foreach (var gblFun in GeneralSetting.Instance.SettingData.GlobalFunctions)
                    {
                        if (gblFun.Functions.Contains(funcName))
                        {
                            // idExist stops a function's code from being appended twice when the
                            // snippet calls it more than once or calls several names it defines;
                            // two copies would redeclare the same members and fail to compile.
                            if (!idExist.Contains(gblFun.Id))
                            {
                                idExist.Add(gblFun.Id);

                                // The same parameter type rewrites as in converter headers, so
                                // shared functions can declare the host row and query types and
                                // still compile without those assemblies.
                                newContent += gblFun.Code
                                    .Replace(", SQLServerRowData rowData)", ", dynamic rowData)")
                                    .Replace(", SQLServerRowData rowData,", ", dynamic rowData,")
                                    .Replace("(SQLServerRowData rowData)", "(dynamic rowData)")
                                    .Replace(", SubQueryData subQuery)", ", dynamic subQuery)")
                                    .Replace(", DataQueryData dataQuery)", ", dynamic dataQuery)")
                                    .Replace(", List<DataQueryData> dataQueries)", ", List<dynamic> dataQueries)")
                                    .Replace(", List<SubQueryData> subQueries)", ", List<dynamic> subQueries)")
                                    + "\n";
                            }
                        }
                    }
                }
                // True only if at least one function's code was collected; the caller uses it both
                // to append the code and to strip the "GlobalFunction." prefixes from its own
                // body.
                hasGlobalFun = newContent.Length > 0;

                // The collected code may itself call other shared functions, so it is resolved
                // further with the same idExist list. Example: a body calls GlobalFunction.Fmt(x),
                // Fmt's entry calls GlobalFunction.Pad(s), and Pad lives in a second entry; this
                // pass collects Fmt's code, the loop appends Pad's code and strips the prefix from
                // Fmt's code.
                if (hasGlobalFun && newContent.Contains("GlobalFunction."))
                {
                    return CheckGlobalFunLoop(newContent, ref idExist);
                }

                return newContent;
            }
            // Null signals to callers that no global functions are referenced; they check
            // hasGlobalFun and never append the null.
            return null;
        }

        /// <summary>
        /// One round of resolving nested calls: it scans the collected code, appends each function
        /// not yet in idExist, strips the "GlobalFunction." prefixes from the code it scanned, and
        /// repeats while the newly added code still has the marker. It ends because every round
        /// adds at least one unseen Id and the configured list is finite.
        /// </summary>
        private static string CheckGlobalFunLoop(string content, ref List<string> idExist)
        {
            if (content.Contains("GlobalFunction."))
            {
                var newContent = "";
                var matches = Regex.Matches(content, patternGlobalFun);
                foreach (Match m in matches)
                {
                    var funcName = m.Groups[1].Value;
                    foreach (var gblFun in GeneralSetting.Instance.SettingData.GlobalFunctions)
                    {
                        if (gblFun.Functions.Contains(funcName))
                        {
                            if (!idExist.Contains(gblFun.Id))
                            {
                                idExist.Add(gblFun.Id);

                                newContent += gblFun.Code
                                    .Replace(", SQLServerRowData rowData)", ", dynamic rowData)")
                                    .Replace(", SQLServerRowData rowData,", ", dynamic rowData,")
                                    .Replace("(SQLServerRowData rowData)", "(dynamic rowData)")
                                    .Replace(", SubQueryData subQuery)", ", dynamic subQuery)")
                                    .Replace(", DataQueryData dataQuery)", ", dynamic dataQuery)")
                                    .Replace(", List<DataQueryData> dataQueries)", ", List<dynamic> dataQueries)")
                                    .Replace(", List<SubQueryData> subQueries)", ", List<dynamic> subQueries)")
                                    + "\n";
                            }
                        }
                    }
                }

                // Only the newly appended code can still hold the marker, because the earlier code
                // is stripped before joining, so the next round scans just the fresh calls.
                if (newContent.Contains("GlobalFunction."))
                {
                    // Passes the shared idExist list by reference, so functions found in later
                    // rounds are deduplicated against all earlier rounds.
                    return CheckGlobalFunLoop(RemoveGlobalFun(content) + "\n" + newContent, ref idExist);
                }

                // No further nesting: returns the stripped earlier code plus the new code, which
                // has no "GlobalFunction." left to resolve.
                return RemoveGlobalFun(content) + "\n" + newContent;
            }
            // Code without the marker needs no resolving and comes back unchanged.
            return content;
        }

        /// <summary>
        /// Strips every "GlobalFunction." occurrence, including any inside string literals or
        /// comments, so calls bind to the same-named members spliced into the generated class.
        /// </summary>
        private static string RemoveGlobalFun(string content)
        {
            return content.Replace("GlobalFunction.", "");
        }

        /// <summary>
        /// Matches "GlobalFunction." followed by a C# identifier, optional whitespace and an
        /// opening parenthesis; group 1 is the identifier. References not followed by "(" are not
        /// collected, though RemoveGlobalFun still strips their prefix.
        /// </summary>
        static string patternGlobalFun = @"\bGlobalFunction\.([A-Za-z_][A-Za-z0-9_]*)\s*\(";

        #endregion
    }
}
