/*
 * Compiles user-supplied C# snippets at run time with the CodeDom C# provider and runs them by
 * reflection, for column converters, insert/update checks, trigger, mail and status handlers, and
 * one-off formatters and filters. Each snippet is wrapped in a generated class that carries
 * Mongo/connection fields and GlobalVars/QueryVars dictionaries. Those dictionaries are filled
 * from the host before a run and merged back afterwards when the script changed them. Compiled
 * instances are kept in four static caches, added only after a first successful run and dropped by
 * ClearQueryConverter, UpdateTrigger or ResetAll. Initialize must run first, and one static lock
 * serializes every compile, run and cache change.
 */
using Microsoft.CSharp;
using MongoDB.Driver;
using ObdeNix.CrossSync.Base;
using static ObdeNix.CrossSync.Models.TriggerModel;
using ObdeNix.Report.Services;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Database;
using SQLServer2MongoDb.Models;
using ObdeNix.Common;
using SQLServer2MongoDb.Services;

namespace SQLServer2MongoDb.Util {
    /// <summary>
    /// Holds only static members, so its caches and compiler settings are shared by every caller in
    /// the process.
    /// </summary>
    public class CSharpScriptEngine2 {
        /// <summary>
        /// Compiler options set by Initialize: referenced assemblies, library output and in-memory
        /// generation. It is null until Initialize runs, so every compile path depends on that call
        /// having happened first.
        /// </summary>
        private static System.CodeDom.Compiler.CompilerParameters _compilerParameters = null;
        /// <summary>
        /// C# provider created by Initialize and used for every CompileAssemblyFromSource call
        /// below; null before Initialize.
        /// </summary>
        private static Microsoft.CSharp.CSharpCodeProvider _iCodeCompiler = null;

        /// <summary>
        /// Cache for column converters and insert, update and has-update checks, keyed by the
        /// generated class name. Tuple items: 1 the invoked method (Convert, IsValid or HasUpdate),
        /// 2 the instance, 3 Set__Mongo__Db, 4 Set__GQ_Vars, 5 Get__GQ_Vars, 6 whether the source
        /// uses GlobalVars or QueryVars.
        /// </summary>
        private static Dictionary<string, Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>> _queryMethodInfoDict = new Dictionary<string, Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>>();
        /// <summary>
        /// Trigger handler cache keyed by trigger Id. Items: 1 Handle, 2 instance, 3 Set__GQ_Vars,
        /// 4 Get__GQ_Vars, 5 the variable-use flag. There is no Set__Mongo__Db slot because
        /// generated trigger classes do not declare one.
        /// </summary>
        private static Dictionary<Guid, Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>> _triggerScriptMethodInfoDict = new Dictionary<Guid, Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>>();
        /// <summary>
        /// Mail handler cache keyed by the sanitized key passed to ExecuteTriggerMail; same tuple
        /// layout as the trigger cache.
        /// </summary>
        private static Dictionary<string, Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>> _triggerMailMethodInfoDict = new Dictionary<string, Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>>();
        /// <summary>
        /// Cache used by ExecuteMailStatus, keyed by its sanitized key, with the same layout.
        /// UpdateTrigger clears it together with the mail cache by key prefix.
        /// </summary>
        private static Dictionary<string, Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>> _triggerAPIMethodInfoDict = new Dictionary<string, Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>>();

        /// <summary>
        /// Single lock around every cache lookup, compile, script run and variable merge. Cached
        /// instances are shared and their fields are rebound before each run, so the lock also
        /// keeps one caller's collection and variables from leaking into another caller's run.
        /// </summary>
        private static Object _lockCS = new Object();
       
        /// <summary>
        /// Using directives placed at the top of every generated source. Namespaces here must come
        /// from assemblies listed in Initialize: System.Drawing needs system.drawing.dll, and
        /// Newtonsoft.Json supplies the JsonConvert used by the trigger helper classes.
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

        /// <summary>
        /// Finds calls written as GlobalFunction.Name( with optional whitespace before the
        /// parenthesis; group 1 is the name. For "x = GlobalFunction.Round2 (v);" group 1 is
        /// "Round2". The leading \b keeps a longer identifier that ends in GlobalFunction from
        /// matching.
        /// </summary>
        private static string patternGlobalFun = @"\bGlobalFunction\.([A-Za-z_][A-Za-z0-9_]*)\s*\(";

        /// <summary>
        /// Builds the positional argument array for a column's Convert method and hands it to the
        /// private overload. Custom column with Mongo value: old Mongo value, Mongo document, SQL
        /// row; custom column otherwise: SQL row only. Other columns start with the SQL value, add
        /// old Mongo value and Mongo document before the row when the Mongo value is used, and
        /// SubQuery converters append subQueryData last. The header's Convert signature must match
        /// the chosen shape, since MethodInfo.Invoke maps arguments by position and count.
        /// </summary>
        public static object ExcuteQueryConverter(MongoDbCollection mongoDbCollection, CSharpScriptEngine.ExtParam extParam, Guid queryId, MappingColumnInfo columnInfo, ColumnDataObj columnData, Dictionary<string, object> mongoData, Object sqlServerRowData
            , object subQueryData
            , QueryVarCls queryService) {
            object[] par = null;
            // Custom columns have no source SQL value, so it is left out of every array in this
            // branch.
            if (columnInfo.IsCustomColumn) {
                // UseMongoValue only takes effect when columnData is supplied, because the old
                // Mongo value is read from it.
                if (columnData != null && columnInfo.ConverterFunction.UseMongoValue) {
                    par = new object[] { columnData.OldMongoDataValue, mongoData, sqlServerRowData };
                }
                else {
                    par = new object[] { sqlServerRowData };
                }
            }
            else {
                // For a non-SubQuery type with UseMongoValue and columnData, Convert receives four
                // arguments: SQL value, old Mongo value, Mongo document, row.
                if (columnInfo.ConverterFunction.Type != ConvertFieldValueTypeEnum.SubQuery) {
                    if (columnData != null && columnInfo.ConverterFunction.UseMongoValue) {
                        par = new object[] { columnData.SQLDataValue, columnData.OldMongoDataValue, mongoData, sqlServerRowData };
                    }
                    else {
                        par = new object[] { columnData.SQLDataValue, sqlServerRowData };
                    }
                }
                else
                {
                    // SubQuery converters get the same leading arguments plus subQueryData as the
                    // final one; without the Mongo value that is three arguments: SQL value, row,
                    // subquery data.
                    if (columnData != null && columnInfo.ConverterFunction.UseMongoValue) {
                        par = new object[] { columnData.SQLDataValue, columnData.OldMongoDataValue, mongoData, sqlServerRowData, subQueryData };
                    }
                    else {
                        par = new object[] { columnData.SQLDataValue, sqlServerRowData, subQueryData };
                    }
                }
            }

            // Delegates to the private overload, which names, compiles or reuses the class and
            // invokes Convert.
            return ExcuteQueryConverter(mongoDbCollection, extParam, queryId, columnInfo, queryService, par);
        }

        /// <summary>
        /// Same argument shaping as the overload above, for callers that have no subquery data. A
        /// SubQuery converter cannot be served here because its Convert expects subquery data as
        /// the last argument, so that case throws instead.
        /// </summary>
        public static object ExcuteQueryConverter(MongoDbCollection mongoDbCollection, CSharpScriptEngine.ExtParam extParam, Guid queryId, MappingColumnInfo columnInfo, ColumnDataObj columnData, Dictionary<string, object> mongoData, Object sqlServerRowData
            , QueryVarCls queryService) {
            object[] par = null;
            if (columnInfo.IsCustomColumn) {
                if (columnData != null && columnInfo.ConverterFunction.UseMongoValue) {
                    par = new object[] { columnData.OldMongoDataValue, mongoData, sqlServerRowData };
                }
                else {
                    par = new object[] { sqlServerRowData };
                }
            }
            else if (columnInfo.ConverterFunction.Type != ConvertFieldValueTypeEnum.SubQuery) {
                if (columnData != null && columnInfo.ConverterFunction.UseMongoValue) {
                    par = new object[] { columnData.SQLDataValue, columnData.OldMongoDataValue, mongoData, sqlServerRowData };
                }
                else {
                    par = new object[] { columnData.SQLDataValue, sqlServerRowData };
                }
            }
            else {
                // Thrown before the lock is taken, so no cache entry is read or added.
                throw new Exception("ExcuteQueryConverter: not found subQueryData");
            }

            return ExcuteQueryConverter(mongoDbCollection, extParam, queryId, columnInfo, queryService, par);
        }


        /// <summary>
        /// Runs a column's validity check, the method IsValid, chosen by whether a Mongo document
        /// is supplied. With mongoData the update check (CheckUpdateFunction) gets the SQL row, the
        /// Mongo field value and the document, and its class name carries prefix "u"; without it
        /// the insert check (CheckInsertFunction) gets the row and field value under prefix "i".
        /// The prefix is inserted into the class name after the query id.
        /// </summary>
        public static object ExcuteInValidFun(MongoDbCollection mongoDbCollection, CSharpScriptEngine.ExtParam extParam, Guid queryId, MappingColumnInfo columnInfo, object mongoFieldValue, Object sqlServerRowData
             , Dictionary<string, object> mongoData
            , QueryVarCls queryService) {
            object[] par = null;
            // A non-null Mongo document selects the update check; null selects the insert check.
            if (mongoData != null) {
                par = new object[] { sqlServerRowData, mongoFieldValue, mongoData };
                return ExcuteQueryConverter(mongoDbCollection, extParam, queryId, columnInfo, queryService, par, columnInfo.CheckUpdateFunction.Header, columnInfo.CheckUpdateFunction.Content, "u", "IsValid");
            }
            else {
                par = new object[] { sqlServerRowData, mongoFieldValue };
                return ExcuteQueryConverter(mongoDbCollection, extParam, queryId, columnInfo, queryService, par, columnInfo.CheckInsertFunction.Header, columnInfo.CheckInsertFunction.Content, "i", "IsValid");
            }
            
        }

        /// <summary>
        /// Runs a query-level HasUpdate check that is not tied to a column. With no column the
        /// private overload names the class "gu" + query id + "_", which ClearQueryConverter
        /// removes by that prefix. HasUpdate receives the SQL row and the Mongo document.
        /// </summary>
        public static object ExcuteInValidFun(MongoDbCollection mongoDbCollection, CSharpScriptEngine.ExtParam extParam, Guid queryId, SimpleConvertInfo simpleConvert, Object sqlServerRowData
             , Dictionary<string, object> mongoData
            , QueryVarCls queryService) {
            object[] par = null;
            par = new object[] { sqlServerRowData, mongoData };
            // Passing null for columnInfo selects the column-less naming and the header-based
            // compile error message.
            return ExcuteQueryConverter(mongoDbCollection, extParam, queryId, null, queryService, par, simpleConvert.Header, simpleConvert.Content, "gu", "HasUpdate");
        }

        /// <summary>
        /// Shared worker for both public converter overloads: finds or builds the generated class
        /// for the column, binds Mongo and connections, pushes variables, invokes Convert with par
        /// and merges variable changes back. The compiled class is cached only after its first run
        /// returns, so a run that throws leaves nothing cached and the next call compiles again.
        /// </summary>
        private static object ExcuteQueryConverter(MongoDbCollection mongoDbCollection, CSharpScriptEngine.ExtParam extParam, Guid queryId, MappingColumnInfo columnInfo, QueryVarCls queryService, object[] par) {
            // Class name is "a", the query id with hyphens as underscores, "_", then the field
            // text trimmed and lowercased, with spaces, dots and quotes removed and "-", "(" and
            // ")" turned into "_". For the field "Unit Price (USD)" the suffix is
            // "unitprice_usd_". Characters not listed reach the class name unchanged, so the
            // compile step reports any that are not valid in an identifier.
            string methodName = "a" + queryId.ToString().Replace("-", "_") + "_" + columnInfo.SelectedFieldItemText.Trim().ToLower().Replace(" ", "").Replace("-", "_").Replace(".", "").Replace("\"", "").Replace("'", "").Replace("(", "_").Replace(")", "_");
            // Everything below, including the script run itself, executes inside the global lock,
            // so a slow converter holds up every other script call.
            lock (_lockCS) {
                #region Build function
                // Cache hit: reuse the stored instance. Only this branch wraps errors; errors on
                // the compile path below reach the caller as they are.
                if (_queryMethodInfoDict.ContainsKey(methodName)) {
                    try {
                        Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool> o = _queryMethodInfoDict[methodName];
                        // Cached instances keep fields from their previous run, so they are
                        // rebound on each call. With a Mongo collection both Mongo and connection
                        // strings are set (connections null without extParam); with only extParam
                        // the Mongo fields are nulled; with neither, the values from the prior
                        // call stay.
                        if (mongoDbCollection != null) {
                            o.Item3.Invoke(o.Item2, new Object[] { mongoDbCollection.collection, mongoDbCollection.db.db, extParam != null ? extParam.SrcConnection : null, extParam != null ? extParam.DestConnection : null });
                        }
                        else if (extParam != null){
                            o.Item3.Invoke(o.Item2, new Object[] { null, null, extParam.SrcConnection, extParam.DestConnection });
                        }
                        // Item6 is the variable-use flag; the push and merge happen only when it
                        // is set and a query service exists. Set__GQ_Vars clears the instance
                        // dictionaries and copies in the current host values, so stale values from
                        // earlier runs do not survive.
                        if (o.Item6 && queryService != null) {
                            o.Item4.Invoke(o.Item2, new object[] { SQLServer2MongoDb.Base.Global.GlobalVars, queryService.QueryVars });
                        }
                        // par is passed positionally; a count or type mismatch with Convert's
                        // signature makes Invoke throw, which lands in the catch below.
                        Object rs = o.Item1.Invoke(o.Item2, par);
                        // Get__GQ_Vars returns null when the script set nothing, otherwise a pair
                        // holding only the dictionaries whose Set was called. Each returned
                        // dictionary is the full copy seeded before the run, so every key in it is
                        // written back. Example: host GlobalVars {a:1}, script calls
                        // GlobalVars.Set("b", 2): the first item is {a:1, b:2}, a is rewritten to
                        // 1 and b is added.
                        if (o.Item6 && queryService != null) {
                            Tuple<object, object> data = o.Item5.Invoke(o.Item2, null) as Tuple<object, object>;
                            if (data != null) {
                                Dictionary<string, object> _gvars = data.Item1 as Dictionary<string, object>;
                                if (_gvars != null) {
                                    foreach (KeyValuePair<string, object> item in _gvars) {
                                        // The merge only overwrites or adds, so a key removed from
                                        // the instance dictionary stays in the host.
                                        if (SQLServer2MongoDb.Base.Global.GlobalVars.ContainsKey(item.Key)) {
                                            SQLServer2MongoDb.Base.Global.GlobalVars[item.Key] = item.Value;
                                        }
                                        else {
                                            SQLServer2MongoDb.Base.Global.GlobalVars.Add(item.Key, item.Value);
                                        }
                                    }
                                }
                                Dictionary<string, object> _qvars = data.Item2 as Dictionary<string, object>;
                                if (_qvars != null) {
                                    foreach (KeyValuePair<string, object> item in _qvars) {
                                        if (queryService.QueryVars.ContainsKey(item.Key)) {
                                            queryService.QueryVars[item.Key] = item.Value;
                                        }
                                        else {
                                            queryService.QueryVars.Add(item.Key, item.Value);
                                        }
                                    }
                                }
                            }
                        }
                        return rs;
                    }
                    catch (Exception ex) {
                        // Messages starting with "{" and the reflection wrapper message, matched
                        // in Japanese and English since the runtime localizes it, become a
                        // DebugException carrying the inner message when there is one, so the
                        // script's own error text surfaces instead of the wrapper's.
                        if (ex.Message.StartsWith("{") || ex.Message.Contains("呼び出しのターゲットが例外をスローしま") || ex.Message.Contains("Exception has been thrown by the target of an invocation")) {
                            if (ex.InnerException != null) {
                                throw new DebugException(ex.InnerException.Message);
                            }
                            else {
                                throw new DebugException(ex.Message);
                            }
                        } else {
                            // Any other failure is rethrown with the field name, or the class name
                            // when there is no column, followed by the message and any inner
                            // message.
                            String msgErr = string.Format("ExcuteQueryConverter field {0} ERROR: ", columnInfo != null? columnInfo.SelectedFieldItemText : methodName);
                            msgErr += ex.Message + "\n";
                            if (ex.InnerException != null) {
                                msgErr += ex.InnerException.Message + "\n";
                            }
                            throw new Exception(msgErr);
                        }
                    }
                }
                #endregion Build function
                #region Build function
                // Compile path. Global functions referenced by the body are collected first; the
                // body then has the GlobalFunction. prefix stripped so those calls resolve to the
                // methods pasted into the same class.
                bool hasGlobalFun = false;
                string globalFunCode = CheckGlobalFun(columnInfo.ConverterFunction.Content, out hasGlobalFun);
                var funContent = hasGlobalFun ? RemoveGlobalFun(columnInfo.ConverterFunction.Content) : columnInfo.ConverterFunction.Content;
                // Generated source: the shared using block, namespace FunctionConverter, a public
                // class named after methodName holding the wrapper members, any global functions,
                // then the header with the body. The class is created later by its full name, so
                // the namespace and class name here must match the CreateInstance string.
                var builder = new StringBuilder(_converterFunctionHeader);

                builder.Append("namespace FunctionConverter{\n");
                builder.Append("public class " + methodName + "{\n");

                // Private fields the user code can read as Collection, MongoDb, SrcConnection and
                // DstConnection; Set__Mongo__Db fills them before each run.
                builder.Append("private IMongoCollection<BsonDocument> Collection = null;");
                builder.Append("private IMongoDatabase MongoDb = null;");
                builder.Append("private string SrcConnection = null;");
                builder.Append("private string DstConnection = null;");
                builder.Append("public void Set__Mongo__Db(IMongoCollection<BsonDocument> _collection, IMongoDatabase _db, string srcConnect, string dstConnect){");
                builder.Append("Collection = _collection;MongoDb = _db;SrcConnection=srcConnect;DstConnection=dstConnect;");
                builder.Append("}");

                // MyDict wraps a dictionary with an IsChanged flag raised by any Set call. Get<T>
                // returns default(T) for a missing key and casts otherwise, so a stored value of
                // another type throws InvalidCastException inside the script.
                builder.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                builder.Append("public void Set(string key, object val) { IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                builder.Append("public T Get<T>(string key){if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                builder.Append("}");
                builder.Append("private MyDict GlobalVars = new MyDict();");
                builder.Append("private MyDict QueryVars = new MyDict();");
                // Resets both flags and reloads both dictionaries from the host on every call, so
                // a cached instance starts each run from the host's current values.
                builder.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                builder.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                builder.Append("}");
                // Returns null when neither dictionary changed; otherwise a pair with only the
                // changed dictionaries filled and the other slot null.
                builder.Append("public Tuple<object, object> Get__GQ_Vars(){");
                builder.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                builder.Append("}");

                // Global function code is pasted as class members, ahead of the converter method.
                if (hasGlobalFun) {
                    builder.Append(globalFunCode);
                }

                // The header must declare a public method named Convert. The compile references
                // only the assemblies listed in Initialize, so host types in the header are
                // rewritten to dynamic. Only the exact spellings listed are caught:
                // "(SQLServerRowData rowData)" becomes "(dynamic rowData)", while the same type
                // with another parameter name is left as is.
                builder.Append(columnInfo.ConverterFunction.Header
                    .Replace(", SQLServerRowData rowData)", ", dynamic rowData)")
                    .Replace(", SQLServerRowData rowData,", ", dynamic rowData,")
                    .Replace("(SQLServerRowData rowData)", "(dynamic rowData)")
                    .Replace(", SubQueryData subQuery)", ", dynamic subQuery)")
                    .Replace(", DataQueryData dataQuery)", ", dynamic dataQuery)")
                    .Replace(", List<DataQueryData> dataQueries)", ", List<dynamic> dataQueries)")
                    .Replace(", List<SubQueryData> subQueries)", ", List<dynamic> subQueries)")
                    );

                builder.Append("\n{\n");
                builder.Append(funContent + "\n");
                builder.Append("}\n");

                builder.Append("}\n");
                builder.Append("}\n");
                string convertFunction = builder.ToString();

                // Every entry in Errors is appended to the message, one per line, and nothing is
                // cached when the count is above zero.
                CompilerResults results = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, convertFunction);
                if (results.Errors.Count > 0) {
                    String msgErr = string.Format("ExcuteQueryConverter field {0} ERROR: ", columnInfo.SelectedFieldItemText);
                    for (int i = 0; i < results.Errors.Count; ++i) {
                        msgErr += results.Errors[i].ErrorText + "\n";
                    }
                    throw new Exception(msgErr);
                }

                // CreateInstance uses the namespace plus class name built above; Convert,
                // Set__Mongo__Db, Set__GQ_Vars and Get__GQ_Vars are then looked up by name on the
                // new type.
                Object instance = results.CompiledAssembly.CreateInstance("FunctionConverter." + methodName);
                Type myType = instance.GetType();

                MethodInfo method2Invoke = myType.GetMethod("Convert");
                MethodInfo setMongoDbMethod = myType.GetMethod("Set__Mongo__Db");

                MethodInfo setQueryVarsMethod = myType.GetMethod("Set__GQ_Vars");
                MethodInfo getQueryVarsMethod = myType.GetMethod("Get__GQ_Vars");
                // Whether to sync variables is decided by substring search over the whole
                // generated source. The wrapper members contain none of these four strings, so
                // only the body or pasted global functions turn it on, including a mention inside
                // a comment or string literal.
                bool hasGQVar = convertFunction.Contains("GlobalVars.Set") || convertFunction.Contains("GlobalVars.Get") || convertFunction.Contains("QueryVars.Set") || convertFunction.Contains("QueryVars.Get");
                // Same binding rules as on the cache hit path.
                if (mongoDbCollection != null) {
                    setMongoDbMethod.Invoke(instance, new Object[] { mongoDbCollection.collection, mongoDbCollection.db.db, extParam != null ? extParam.SrcConnection : null, extParam != null ? extParam.DestConnection : null });
                }
                else if (extParam != null) {
                    setMongoDbMethod.Invoke(instance, new Object[] { null, null, extParam.SrcConnection, extParam.DestConnection });
                }

                if (hasGQVar && queryService != null) {
                    setQueryVarsMethod.Invoke(instance, new Object[] { SQLServer2MongoDb.Base.Global.GlobalVars, queryService.QueryVars });
                }

                // First run of the fresh instance; an exception here propagates without wrapping
                // and leaves the class uncached.
                Object newRs = method2Invoke.Invoke(instance, par);
                if (hasGQVar && queryService != null) {
                    Tuple<object, object> data = getQueryVarsMethod.Invoke(instance, null) as Tuple<object, object>;
                    if (data != null) {
                        Dictionary<string, object> _gvars = data.Item1 as Dictionary<string, object>;
                        if (_gvars != null) {
                            foreach (KeyValuePair<string, object> item in _gvars) {
                                if (SQLServer2MongoDb.Base.Global.GlobalVars.ContainsKey(item.Key)) {
                                    SQLServer2MongoDb.Base.Global.GlobalVars[item.Key] = item.Value;
                                }
                                else {
                                    SQLServer2MongoDb.Base.Global.GlobalVars.Add(item.Key, item.Value);
                                }
                            }
                        }
                        Dictionary<string, object> _qvars = data.Item2 as Dictionary<string, object>;
                        if (_qvars != null) {
                            foreach (KeyValuePair<string, object> item in _qvars) {
                                if (queryService.QueryVars.ContainsKey(item.Key)) {
                                    queryService.QueryVars[item.Key] = item.Value;
                                }
                                else {
                                    queryService.QueryVars.Add(item.Key, item.Value);
                                }
                            }
                        }
                    }
                }

                // Stored only after the first run returns; the ContainsKey check above, made under
                // the same lock, is what keeps Add from meeting an existing key.
                _queryMethodInfoDict.Add(methodName, new Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>(method2Invoke, instance, setMongoDbMethod, setQueryVarsMethod, getQueryVarsMethod, hasGQVar));

                return newRs;
                #endregion Build function
            }
        }


        /// <summary>
        /// Variant for checks given as separate header and content: prefix goes into the class name
        /// and functionName names the method to invoke. It follows the same find, bind, push,
        /// invoke, merge and cache-after-success steps as the converter overload and shares its
        /// cache.
        /// </summary>
        private static object ExcuteQueryConverter(MongoDbCollection mongoDbCollection, CSharpScriptEngine.ExtParam extParam, Guid queryId, MappingColumnInfo columnInfo, QueryVarCls queryService, object[] par, string header, string content, string prefix, string functionName) {
            // With a column the name is "a" + id + "_" + prefix + sanitized field text; without
            // one it is prefix + id + "_". Example: prefix "u" and field "Qty" give "a" + id +
            // "_uqty"; prefix "gu" with no column gives "gu" + id + "_".
            string methodName = columnInfo != null ? "a" + queryId.ToString().Replace("-", "_") + "_" + prefix + columnInfo.SelectedFieldItemText.Trim().ToLower().Replace(" ", "").Replace("-", "_").Replace(".", "").Replace("\"", "").Replace("'", "").Replace("(", "_").Replace(")", "_") : prefix + queryId.ToString().Replace("-", "_") +"_";
            lock (_lockCS) {
                #region Build function
                // Cache hit path, the same as in the converter overload apart from the error text.
                if (_queryMethodInfoDict.ContainsKey(methodName)) {
                    try {
                        Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool> o = _queryMethodInfoDict[methodName];
                        if (mongoDbCollection != null) {
                            o.Item3.Invoke(o.Item2, new Object[] { mongoDbCollection.collection, mongoDbCollection.db.db, extParam != null ? extParam.SrcConnection : null, extParam != null ? extParam.DestConnection : null });
                        }
                        else if (extParam != null) {
                            o.Item3.Invoke(o.Item2, new Object[] { null, null, extParam.SrcConnection, extParam.DestConnection });
                        }
                        if (o.Item6 && queryService != null) {
                            o.Item4.Invoke(o.Item2, new object[] { SQLServer2MongoDb.Base.Global.GlobalVars, queryService.QueryVars });
                        }
                        Object rs = o.Item1.Invoke(o.Item2, par);
                        if (o.Item6 && queryService != null) {
                            Tuple<object, object> data = o.Item5.Invoke(o.Item2, null) as Tuple<object, object>;
                            if (data != null) {
                                Dictionary<string, object> _gvars = data.Item1 as Dictionary<string, object>;
                                if (_gvars != null) {
                                    foreach (KeyValuePair<string, object> item in _gvars) {
                                        if (SQLServer2MongoDb.Base.Global.GlobalVars.ContainsKey(item.Key)) {
                                            SQLServer2MongoDb.Base.Global.GlobalVars[item.Key] = item.Value;
                                        }
                                        else {
                                            SQLServer2MongoDb.Base.Global.GlobalVars.Add(item.Key, item.Value);
                                        }
                                    }
                                }
                                Dictionary<string, object> _qvars = data.Item2 as Dictionary<string, object>;
                                if (_qvars != null) {
                                    foreach (KeyValuePair<string, object> item in _qvars) {
                                        if (queryService.QueryVars.ContainsKey(item.Key)) {
                                            queryService.QueryVars[item.Key] = item.Value;
                                        }
                                        else {
                                            queryService.QueryVars.Add(item.Key, item.Value);
                                        }
                                    }
                                }
                            }
                        }

                        return rs;
                    }
                    catch (Exception ex) {
                        if (ex.Message.StartsWith("{") || ex.Message.Contains("呼び出しのターゲットが例外をスローしま") || ex.Message.Contains("Exception has been thrown by the target of an invocation")) {
                            if (ex.InnerException != null) {
                                throw new DebugException(ex.InnerException.Message);
                            }
                            else {
                                throw new DebugException(ex.Message);
                            }
                        }
                        else {
                            // Error text names the field, or the class name for column-less
                            // checks.
                            String msgErr = string.Format("ExcuteInvalidQueryConverter field {0} ERROR: ", columnInfo != null ? columnInfo.SelectedFieldItemText : methodName);
                            msgErr += ex.Message + "\n";
                            if (ex.InnerException != null) {
                                msgErr += ex.InnerException.Message + "\n";
                            }
                            throw new Exception(msgErr);
                        }
                    }
                }
                #endregion Build function
                #region Build function
                // Here content is the check body; global function calls are resolved and the
                // prefix stripped as in the converter path.
                bool hasGlobalFun = false;
                string globalFunCode = CheckGlobalFun(content, out hasGlobalFun);
                if (hasGlobalFun) {
                    content = RemoveGlobalFun(content);
                }
                var builder = new StringBuilder(_converterFunctionHeader);

                builder.Append("namespace FunctionConverter{\n");
                builder.Append("public class " + methodName + "{\n");

                builder.Append("private IMongoCollection<BsonDocument> Collection = null;");
                builder.Append("private IMongoDatabase MongoDb = null;");
                builder.Append("private string SrcConnection = null;");
                builder.Append("private string DstConnection = null;");
                builder.Append("public void Set__Mongo__Db(IMongoCollection<BsonDocument> _collection, IMongoDatabase _db, string srcConnect, string dstConnect){");
                builder.Append("Collection = _collection;MongoDb = _db;SrcConnection=srcConnect;DstConnection=dstConnect;");
                builder.Append("}");

                builder.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                builder.Append("public void Set(string key, object val) { IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                builder.Append("public T Get<T>(string key){if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                builder.Append("}");
                builder.Append("private MyDict GlobalVars = new MyDict();");
                builder.Append("private MyDict QueryVars = new MyDict();");
                builder.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                builder.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                builder.Append("}");
                builder.Append("public Tuple<object, object> Get__GQ_Vars(){");
                builder.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                builder.Append("}");

                if (hasGlobalFun) {
                    builder.Append(globalFunCode);
                }

                // The header must declare a public method named as functionName. Only
                // "(SQLServerRowData sqlData" is rewritten to dynamic, so the first parameter must
                // be spelled that way to compile without the host type.
                builder.Append(header.Replace("(SQLServerRowData sqlData", "(dynamic sqlData"));
                builder.Append("\n{\n");
                builder.Append(content + "\n");
                builder.Append("}\n");

                builder.Append("}\n");
                builder.Append("}\n");
                string calcFunction = builder.ToString();

                CompilerResults results = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, calcFunction);
                // The error message names the field when there is a column; otherwise it quotes
                // the whole header.
                if (results.Errors.Count > 0) {
                    if (columnInfo != null) {
                        String msgErr = string.Format("ExcuteInvalidQueryConverter field {0} ERROR: ", columnInfo.SelectedFieldItemText);
                        for (int i = 0; i < results.Errors.Count; ++i) {
                            msgErr += results.Errors[i].ErrorText + "\n";
                        }
                        throw new Exception(msgErr);
                    }
                    else {
                        String msgErr = string.Format("ExcuteQueryConverter {0} ERROR: ", header);
                        for (int i = 0; i < results.Errors.Count; ++i) {
                            msgErr += results.Errors[i].ErrorText + "\n";
                        }
                        throw new Exception(msgErr);
                    }
                    
                }

                Object instance = results.CompiledAssembly.CreateInstance("FunctionConverter." + methodName);
                Type myType = instance.GetType();

                // functionName picks the method; for the callers above it is IsValid or HasUpdate.
                MethodInfo method2Invoke = myType.GetMethod(functionName);
                MethodInfo setMongoDbMethod = myType.GetMethod("Set__Mongo__Db");
                MethodInfo setQueryVarsMethod = myType.GetMethod("Set__GQ_Vars");
                MethodInfo getQueryVarsMethod = myType.GetMethod("Get__GQ_Vars");

                // Same substring rule for variable sync as in the converter path.
                bool hasGQVar = calcFunction.Contains("GlobalVars.Set") || calcFunction.Contains("GlobalVars.Get") || calcFunction.Contains("QueryVars.Set") || calcFunction.Contains("QueryVars.Get");
                if (mongoDbCollection != null) {
                    setMongoDbMethod.Invoke(instance, new Object[] { mongoDbCollection.collection, mongoDbCollection.db.db, extParam != null ? extParam.SrcConnection : null, extParam != null ? extParam.DestConnection : null});
                }
                else if (extParam != null) {
                    setMongoDbMethod.Invoke(instance, new Object[] { null, null, extParam.SrcConnection, extParam.DestConnection });
                }

                if (hasGQVar && queryService != null) {
                    setQueryVarsMethod.Invoke(instance, new Object[] { SQLServer2MongoDb.Base.Global.GlobalVars, queryService.QueryVars });
                }

                Object newRs = method2Invoke.Invoke(instance, par);
                if (hasGQVar && queryService != null) {
                    Tuple<object, object> data = getQueryVarsMethod.Invoke(instance, null) as Tuple<object, object>;
                    if (data != null) {
                        Dictionary<string, object> _gvars = data.Item1 as Dictionary<string, object>;
                        if (_gvars != null) {
                            foreach (KeyValuePair<string, object> item in _gvars) {
                                if (SQLServer2MongoDb.Base.Global.GlobalVars.ContainsKey(item.Key)) {
                                    SQLServer2MongoDb.Base.Global.GlobalVars[item.Key] = item.Value;
                                }
                                else {
                                    SQLServer2MongoDb.Base.Global.GlobalVars.Add(item.Key, item.Value);
                                }
                            }
                        }
                        Dictionary<string, object> _qvars = data.Item2 as Dictionary<string, object>;
                        if (_qvars != null) {
                            foreach (KeyValuePair<string, object> item in _qvars) {
                                if (queryService.QueryVars.ContainsKey(item.Key)) {
                                    queryService.QueryVars[item.Key] = item.Value;
                                }
                                else {
                                    queryService.QueryVars.Add(item.Key, item.Value);
                                }
                            }
                        }
                    }
                }

                // Stored under the prefixed name only after the first run succeeds.
                _queryMethodInfoDict.Add(methodName, new Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>(method2Invoke, instance, setMongoDbMethod, setQueryVarsMethod, getQueryVarsMethod, hasGQVar));

                return newRs;
                #endregion Build function
            }
        }
        

        /// <summary>
        /// Runs a trigger's script as Handle(dynamic data), compiling it on the first call for
        /// trigger.Id. Once cached, later calls ignore content and reuse the compiled handler until
        /// UpdateTrigger or ResetAll drops it. par must hold exactly one element, the data
        /// argument. Unlike the converters, the compile path is wrapped too: any failure there
        /// becomes an exception whose message is "ExecuteTrigger: " followed by the inner message
        /// when present.
        /// </summary>
        public static object ExecuteTrigger(TriggerInfoModel trigger, QueryVarCls queryService, string content, object[] par) {
            lock (_lockCS) {
                #region Build function
                // Cache hit: there is no Mongo binding, since trigger classes only carry the
                // variable members.
                if (_triggerScriptMethodInfoDict.ContainsKey(trigger.Id)) {
                    try {
                        Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool> o = _triggerScriptMethodInfoDict[trigger.Id];
                        
                        // Item5 is the variable flag, Item3 and Item4 the push and pull methods.
                        if (o.Item5 && queryService != null) {
                            o.Item3.Invoke(o.Item2, new object[] { SQLServer2MongoDb.Base.Global.GlobalVars, queryService.QueryVars });
                        }
                        Object rs = o.Item1.Invoke(o.Item2, par);
                        if (o.Item5 && queryService != null) {
                            Tuple<object, object> data = o.Item4.Invoke(o.Item2, null) as Tuple<object, object>;
                            if (data != null) {
                                Dictionary<string, object> _gvars = data.Item1 as Dictionary<string, object>;
                                if (_gvars != null) {
                                    foreach (KeyValuePair<string, object> item in _gvars) {
                                        if (SQLServer2MongoDb.Base.Global.GlobalVars.ContainsKey(item.Key)) {
                                            SQLServer2MongoDb.Base.Global.GlobalVars[item.Key] = item.Value;
                                        }
                                        else {
                                            SQLServer2MongoDb.Base.Global.GlobalVars.Add(item.Key, item.Value);
                                        }
                                    }
                                }
                                Dictionary<string, object> _qvars = data.Item2 as Dictionary<string, object>;
                                if (_qvars != null) {
                                    foreach (KeyValuePair<string, object> item in _qvars) {
                                        if (queryService.QueryVars.ContainsKey(item.Key)) {
                                            queryService.QueryVars[item.Key] = item.Value;
                                        }
                                        else {
                                            queryService.QueryVars.Add(item.Key, item.Value);
                                        }
                                    }
                                }
                            }
                        }

                        return rs;
                    }
                    catch (Exception ex) {
                        // Same unwrapping of reflection and "{" messages into DebugException as in
                        // the converter caches.
                        if (ex.Message.StartsWith("{") || ex.Message.Contains("呼び出しのターゲットが例外をスローしま") || ex.Message.Contains("Exception has been thrown by the target of an invocation")) {
                            if (ex.InnerException != null) {
                                throw new DebugException(ex.InnerException.Message);
                            }
                            else {
                                throw new DebugException(ex.Message);
                            }
                        }
                        else {
                            String msgErr = "Execute Trigger Error: " + trigger.Name + "\n";
                            msgErr += ex.Message + "\n";
                            if (ex.InnerException != null) {
                                msgErr += ex.InnerException.Message + "\n";
                            }
                            throw new Exception(msgErr);
                        }
                    }
                }
                #endregion Build function
                #region Build function
                // Everything from compile to caching sits in one try, so compile errors and script
                // errors are both rewrapped by the catch at the end.
                try {
                    bool hasGlobalFun = false;
                    string globalFunCode = CheckGlobalFun(content, out hasGlobalFun);
                    if (hasGlobalFun) {
                        content = RemoveGlobalFun(content);
                    }
                    // A fresh Guid with hyphens removed makes the namespace and class name unique
                    // for each compile of each trigger.
                    var guid = Guid.NewGuid().ToString().Replace("-", "");
                    var classname = "trigger_" + guid.ToString();
                    var builder = new StringBuilder(_converterFunctionHeader);

                    // Helper classes the script can build and return: ResumeQuery, RunQuery,
                    // ChangeQuery and GroupFiles. Each serializes itself to JSON in ToString, and
                    // ResumeQuery and RunQuery start with SleepTime 3000.
                    builder.Append("namespace Trigger_" + guid + "{\n");
                    builder.Append("public class ResumeQuery{\n");
                    builder.Append("public string CustomQuery = null;\n");
                    builder.Append("public string CustomBody = null;\n");
                    builder.Append("public string ApiUrl = null;\n");
                    builder.Append("public string File = null;\n");
                    builder.Append("public int SleepTime = 3000;\n");
                    builder.Append("public byte sddfsdfdfsdfsdf = 0;\n");
                    builder.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                    builder.Append("}\n");
                    builder.Append("public class RunQuery{\n");
                    builder.Append("public string QueryName = null;\n");
                    builder.Append("public string CustomQuery = null;\n");
                    builder.Append("public string CustomBody = null;\n");
                    builder.Append("public string ApiUrl = null;\n");
                    builder.Append("public string File = null;\n");
                    builder.Append("public int SleepTime = 3000;\n");
                    builder.Append("public byte hjkdfgdetercvgd = 0;\n");
                    builder.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                    builder.Append("}\n");
                    builder.Append("public class ChangeQuery{\n");
                    builder.Append("public string CustomQuery = null;\n");
                    builder.Append("public string CustomBody = null;\n");
                    builder.Append("public string ApiUrl = null;\n");
                    builder.Append("public string File = null;\n");
                    builder.Append("public byte custsdf3bgnbg = 0;\n");
                    builder.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                    builder.Append("}\n");
                    builder.Append("public class GroupFiles{\n");
                    builder.Append("public List<string> Files = null;\n");
                    builder.Append("public bool AddFileNameField = false;\n");
                    builder.Append("public byte syddfdg345g = 0;\n");
                    builder.Append("public GroupFiles(List<string> files) { Files = files; }\n");
                    builder.Append("public override string ToString() { return JsonConvert.SerializeObject(this); }\n");
                    builder.Append("}\n");
                    // The handler class itself, named "trigger_" plus the Guid.
                    builder.Append("public class " + classname + "{\n");
                    builder.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                    builder.Append("public void Set(string key, object val) { IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                    builder.Append("public T Get<T>(string key){if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                    builder.Append("}");
                    builder.Append("private MyDict GlobalVars = new MyDict();");
                    builder.Append("private MyDict QueryVars = new MyDict();");
                    builder.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                    builder.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                    builder.Append("}");
                    builder.Append("public Tuple<object, object> Get__GQ_Vars(){");
                    builder.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                    builder.Append("}");

                    if (hasGlobalFun) {
                        builder.Append(globalFunCode);
                    }

                    // content becomes the body of Handle and must return a value on every path for
                    // the source to compile.
                    builder.Append("public object Handle(dynamic data) {\n");
                    builder.Append(content);
                    builder.Append("\n}\n");
                    builder.Append("}\n");
                    builder.Append("}\n");
                    string convertFunction = builder.ToString();

                    CompilerResults results = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, convertFunction);
                    if (results.Errors.Count > 0) {
                        String msgErr = string.Format("Execute Trigger " + trigger.Name + " CSharpScript ERROR: ");
                        for (int i = 0; i < results.Errors.Count; ++i) {
                            msgErr += results.Errors[i].ErrorText + "\n";
                        }
                        throw new Exception(msgErr);
                    }

                    // The full name must repeat the generated namespace and class name exactly.
                    Object instance = results.CompiledAssembly.CreateInstance("Trigger_" + guid + "." + classname);
                    Type myType = instance.GetType();

                    MethodInfo method2Invoke = myType.GetMethod("Handle");

                    MethodInfo setQueryVarsMethod = myType.GetMethod("Set__GQ_Vars");
                    MethodInfo getQueryVarsMethod = myType.GetMethod("Get__GQ_Vars");
                    // Same substring rule decides variable sync.
                    bool hasGQVar = convertFunction.Contains("GlobalVars.Set") || convertFunction.Contains("GlobalVars.Get") || convertFunction.Contains("QueryVars.Set") || convertFunction.Contains("QueryVars.Get");

                    if (hasGQVar && queryService != null) {
                        setQueryVarsMethod.Invoke(instance, new object[] { SQLServer2MongoDb.Base.Global.GlobalVars, queryService.QueryVars });
                    }

                    // par is used as Handle's argument list, so it must hold exactly one element.
                    Object rs = method2Invoke.Invoke(instance, par);
                    if (hasGQVar && queryService != null) {
                        Tuple<object, object> data = getQueryVarsMethod.Invoke(instance, null) as Tuple<object, object>;
                        if (data != null) {
                            Dictionary<string, object> _gvars = data.Item1 as Dictionary<string, object>;
                            if (_gvars != null) {
                                foreach (KeyValuePair<string, object> item in _gvars) {
                                    if (SQLServer2MongoDb.Base.Global.GlobalVars.ContainsKey(item.Key)) {
                                        SQLServer2MongoDb.Base.Global.GlobalVars[item.Key] = item.Value;
                                    }
                                    else {
                                        SQLServer2MongoDb.Base.Global.GlobalVars.Add(item.Key, item.Value);
                                    }
                                }
                            }
                            Dictionary<string, object> _qvars = data.Item2 as Dictionary<string, object>;
                            if (_qvars != null) {
                                foreach (KeyValuePair<string, object> item in _qvars) {
                                    if (queryService.QueryVars.ContainsKey(item.Key)) {
                                        queryService.QueryVars[item.Key] = item.Value;
                                    }
                                    else {
                                        queryService.QueryVars.Add(item.Key, item.Value);
                                    }
                                }
                            }
                        }
                    }

                    // Cached by trigger Id only after the first run returns.
                    _triggerScriptMethodInfoDict.Add(trigger.Id, new Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>(method2Invoke, instance, setQueryVarsMethod, getQueryVarsMethod, hasGQVar));

                    return rs;
                }
                catch (Exception ex) {
                    throw new Exception("ExecuteTrigger: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                }
                #endregion Build function
            }
        }

        /// <summary>
        /// Runs a mail script as Handle(dynamic data) returning object, cached by the sanitized key
        /// k. As in ExecuteTrigger, content is used only while k is not cached, par must hold one
        /// element, and failures on the compile path come back as "ExecuteMailFormat: " plus the
        /// inner or outer message.
        /// </summary>
        public static object ExecuteTriggerMail(string k, string content, QueryVarCls queryService, object[] par) {
            // Sanitizes k before lookup and caching: "-", "(", ")" and spaces become "_", so "a-b
            // (c)" becomes "a_b__c_". UpdateTrigger matches on this sanitized form.
            k = k.Replace("-", "_").Replace("(", "_").Replace(")", "_").Replace(" ", "_");
            lock (_lockCS) {
                #region Build function
                // Cache hit with the same variable push, run and merge steps as for triggers.
                if (_triggerMailMethodInfoDict.ContainsKey(k)) {
                    try {
                        Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool> o = _triggerMailMethodInfoDict[k];

                        if (o.Item5 && queryService != null) {
                            o.Item3.Invoke(o.Item2, new object[] { SQLServer2MongoDb.Base.Global.GlobalVars, queryService.QueryVars });
                        }
                        Object rs = o.Item1.Invoke(o.Item2, par);
                        if (o.Item5 && queryService != null) {
                            Tuple<object, object> data = o.Item4.Invoke(o.Item2, null) as Tuple<object, object>;
                            if (data != null) {
                                Dictionary<string, object> _gvars = data.Item1 as Dictionary<string, object>;
                                if (_gvars != null) {
                                    foreach (KeyValuePair<string, object> item in _gvars) {
                                        if (SQLServer2MongoDb.Base.Global.GlobalVars.ContainsKey(item.Key)) {
                                            SQLServer2MongoDb.Base.Global.GlobalVars[item.Key] = item.Value;
                                        }
                                        else {
                                            SQLServer2MongoDb.Base.Global.GlobalVars.Add(item.Key, item.Value);
                                        }
                                    }
                                }
                                Dictionary<string, object> _qvars = data.Item2 as Dictionary<string, object>;
                                if (_qvars != null) {
                                    foreach (KeyValuePair<string, object> item in _qvars) {
                                        if (queryService.QueryVars.ContainsKey(item.Key)) {
                                            queryService.QueryVars[item.Key] = item.Value;
                                        }
                                        else {
                                            queryService.QueryVars.Add(item.Key, item.Value);
                                        }
                                    }
                                }
                            }
                        }

                        return rs;
                    }
                    catch (Exception ex) {
                        if (ex.Message.StartsWith("{") || ex.Message.Contains("呼び出しのターゲットが例外をスローしま") || ex.Message.Contains("Exception has been thrown by the target of an invocation")) {
                            if (ex.InnerException != null) {
                                throw new DebugException(ex.InnerException.Message);
                            }
                            else {
                                throw new DebugException(ex.Message);
                            }
                        }
                        else {
                            String msgErr = "Execute Trigger Mail: " + k + "\n";
                            msgErr += ex.Message + "\n";
                            if (ex.InnerException != null) {
                                msgErr += ex.InnerException.Message + "\n";
                            }
                            throw new Exception(msgErr);
                        }
                    }
                }
                #endregion Build function
                #region Build function
                // Compile path wrapped in one try, as in ExecuteTrigger.
                try {
                    bool hasGlobalFun = false;
                    string globalFunCode = CheckGlobalFun(content, out hasGlobalFun);
                    if (hasGlobalFun) {
                        content = RemoveGlobalFun(content);
                    }
                    var guid = Guid.NewGuid().ToString().Replace("-", "");
                    var classname = "sendmail_" + guid.ToString();
                    var builder = new StringBuilder(_converterFunctionHeader);


                    // Namespace and class carry a fresh Guid; no helper classes are generated
                    // here, only the variable members and Handle.
                    builder.Append("namespace SendMail_" + guid + "{\n");
                    builder.Append("public class " + classname + "{\n");

                    builder.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                    builder.Append("public void Set(string key, object val) { IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                    builder.Append("public T Get<T>(string key){if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                    builder.Append("}");
                    builder.Append("private MyDict GlobalVars = new MyDict();");
                    builder.Append("private MyDict QueryVars = new MyDict();");
                    builder.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                    builder.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                    builder.Append("}");
                    builder.Append("public Tuple<object, object> Get__GQ_Vars(){");
                    builder.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                    builder.Append("}");
                    
                    if (hasGlobalFun) {
                        builder.Append(globalFunCode);
                    }

                    builder.Append("public object Handle(dynamic data) {\n");
                    builder.Append(content);
                    builder.Append("\n}\n");
                    builder.Append("}\n");
                    builder.Append("}\n");
                    string convertFunction = builder.ToString();

                    CompilerResults results = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, convertFunction);
                    if (results.Errors.Count > 0) {
                        String msgErr = string.Format("Execute Trigger " + k + " Send Mail CSharpScript ERROR: ");
                        for (int i = 0; i < results.Errors.Count; ++i) {
                            msgErr += results.Errors[i].ErrorText + "\n";
                        }
                        throw new Exception(msgErr);
                    }

                    Object instance = results.CompiledAssembly.CreateInstance("SendMail_" + guid + "." + classname);
                    Type myType = instance.GetType();

                    MethodInfo method2Invoke = myType.GetMethod("Handle");

                    MethodInfo setQueryVarsMethod = myType.GetMethod("Set__GQ_Vars");
                    MethodInfo getQueryVarsMethod = myType.GetMethod("Get__GQ_Vars");
                    bool hasGQVar = convertFunction.Contains("GlobalVars.Set") || convertFunction.Contains("GlobalVars.Get") || convertFunction.Contains("QueryVars.Set") || convertFunction.Contains("QueryVars.Get");

                    if (hasGQVar && queryService != null) {
                        setQueryVarsMethod.Invoke(instance, new object[] { SQLServer2MongoDb.Base.Global.GlobalVars, queryService.QueryVars });
                    }

                    // par must match Handle's single parameter.
                    Object rs = method2Invoke.Invoke(instance, par);

                    if (hasGQVar && queryService != null) {
                        Tuple<object, object> data = getQueryVarsMethod.Invoke(instance, null) as Tuple<object, object>;
                        if (data != null) {
                            Dictionary<string, object> _gvars = data.Item1 as Dictionary<string, object>;
                            if (_gvars != null) {
                                foreach (KeyValuePair<string, object> item in _gvars) {
                                    if (SQLServer2MongoDb.Base.Global.GlobalVars.ContainsKey(item.Key)) {
                                        SQLServer2MongoDb.Base.Global.GlobalVars[item.Key] = item.Value;
                                    }
                                    else {
                                        SQLServer2MongoDb.Base.Global.GlobalVars.Add(item.Key, item.Value);
                                    }
                                }
                            }
                            Dictionary<string, object> _qvars = data.Item2 as Dictionary<string, object>;
                            if (_qvars != null) {
                                foreach (KeyValuePair<string, object> item in _qvars) {
                                    if (queryService.QueryVars.ContainsKey(item.Key)) {
                                        queryService.QueryVars[item.Key] = item.Value;
                                    }
                                    else {
                                        queryService.QueryVars.Add(item.Key, item.Value);
                                    }
                                }
                            }
                        }
                    }

                    // Cached under the sanitized key only after the first run succeeds.
                    _triggerMailMethodInfoDict.Add(k, new Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>(method2Invoke, instance, setQueryVarsMethod, getQueryVarsMethod, hasGQVar));

                    return rs;
                }
                catch (Exception ex) {
                    throw new Exception("ExecuteMailFormat: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                }
                #endregion Build function
            }
        }

        /// <summary>
        /// Runs a status script as bool Handle(dynamic data, bool status, string errorMessage), so
        /// par must hold three elements in that order. It is cached by sanitized k, with content
        /// used only on the first compile. On the compile path the exception's inner exception,
        /// which is the script's own exception when Invoke wrapped it, is rethrown, otherwise the
        /// exception itself.
        /// </summary>
        public static object ExecuteMailStatus(string k, string content, QueryVarCls queryService, object[] par) {
            k = k.Replace("-", "_").Replace("(", "_").Replace(")", "_").Replace(" ", "_");
            lock (_lockCS) {
                #region Build function
                // Cache hit with the same steps and error unwrapping as the mail cache.
                if (_triggerAPIMethodInfoDict.ContainsKey(k)) {
                    try {
                        Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool> o = _triggerAPIMethodInfoDict[k];

                        if (o.Item5 && queryService != null) {
                            o.Item3.Invoke(o.Item2, new object[] { SQLServer2MongoDb.Base.Global.GlobalVars, queryService.QueryVars });
                        }
                        Object rs = o.Item1.Invoke(o.Item2, par);
                        if (o.Item5 && queryService != null) {
                            Tuple<object, object> data = o.Item4.Invoke(o.Item2, null) as Tuple<object, object>;
                            if (data != null) {
                                Dictionary<string, object> _gvars = data.Item1 as Dictionary<string, object>;
                                if (_gvars != null) {
                                    foreach (KeyValuePair<string, object> item in _gvars) {
                                        if (SQLServer2MongoDb.Base.Global.GlobalVars.ContainsKey(item.Key)) {
                                            SQLServer2MongoDb.Base.Global.GlobalVars[item.Key] = item.Value;
                                        }
                                        else {
                                            SQLServer2MongoDb.Base.Global.GlobalVars.Add(item.Key, item.Value);
                                        }
                                    }
                                }
                                Dictionary<string, object> _qvars = data.Item2 as Dictionary<string, object>;
                                if (_qvars != null) {
                                    foreach (KeyValuePair<string, object> item in _qvars) {
                                        if (queryService.QueryVars.ContainsKey(item.Key)) {
                                            queryService.QueryVars[item.Key] = item.Value;
                                        }
                                        else {
                                            queryService.QueryVars.Add(item.Key, item.Value);
                                        }
                                    }
                                }
                            }
                        }

                        return rs;
                    }
                    catch (Exception ex) {
                        if (ex.Message.StartsWith("{") || ex.Message.Contains("呼び出しのターゲットが例外をスローしま") || ex.Message.Contains("Exception has been thrown by the target of an invocation")) {
                            if (ex.InnerException != null) {
                                throw new DebugException(ex.InnerException.Message);
                            }
                            else {
                                throw new DebugException(ex.Message);
                            }
                        }
                        else {
                            String msgErr = "Execute Trigger Status: " + k + "\n";
                            msgErr += ex.Message + "\n";
                            if (ex.InnerException != null) {
                                msgErr += ex.InnerException.Message + "\n";
                            }
                            throw new Exception(msgErr);
                        }
                    }
                }
                #endregion Build function
                #region Build function
                try {
                    bool hasGlobalFun = false;
                    string globalFunCode = CheckGlobalFun(content, out hasGlobalFun);
                    if (hasGlobalFun) {
                        content = RemoveGlobalFun(content);
                    }
                    var guid = Guid.NewGuid().ToString().Replace("-", "");
                    var classname = "sendmail_" + guid.ToString();
                    var builder = new StringBuilder(_converterFunctionHeader);


                    builder.Append("namespace SendMail_" + guid + "{\n");
                    builder.Append("public class " + classname + "{\n");

                    builder.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                    builder.Append("public void Set(string key, object val) { IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                    builder.Append("public T Get<T>(string key){if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                    builder.Append("}");
                    builder.Append("private MyDict GlobalVars = new MyDict();");
                    builder.Append("private MyDict QueryVars = new MyDict();");
                    builder.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                    builder.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                    builder.Append("}");
                    builder.Append("public Tuple<object, object> Get__GQ_Vars(){");
                    builder.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                    builder.Append("}");

                    if (hasGlobalFun) {
                        builder.Append(globalFunCode);
                    }

                    // The body must return a bool on every path; the caller receives it boxed as
                    // object.
                    builder.Append("public bool Handle(dynamic data, bool status, string errorMessage) {\n");
                    builder.Append(content);
                    builder.Append("\n}\n");
                    builder.Append("}\n");
                    builder.Append("}\n");
                    string convertFunction = builder.ToString();

                    CompilerResults results = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, convertFunction);
                    if (results.Errors.Count > 0) {
                        String msgErr = string.Format("Execute Trigger " + k + " Status CSharpScript ERROR: ");
                        for (int i = 0; i < results.Errors.Count; ++i) {
                            msgErr += results.Errors[i].ErrorText + "\n";
                        }
                        throw new Exception(msgErr);
                    }

                    Object instance = results.CompiledAssembly.CreateInstance("SendMail_" + guid + "." + classname);
                    Type myType = instance.GetType();

                    MethodInfo method2Invoke = myType.GetMethod("Handle");

                    MethodInfo setQueryVarsMethod = myType.GetMethod("Set__GQ_Vars");
                    MethodInfo getQueryVarsMethod = myType.GetMethod("Get__GQ_Vars");
                    bool hasGQVar = convertFunction.Contains("GlobalVars.Set") || convertFunction.Contains("GlobalVars.Get") || convertFunction.Contains("QueryVars.Set") || convertFunction.Contains("QueryVars.Get");

                    if (hasGQVar && queryService != null) {
                        setQueryVarsMethod.Invoke(instance, new object[] { SQLServer2MongoDb.Base.Global.GlobalVars, queryService.QueryVars });
                    }

                    // Three arguments in order: data, status, errorMessage.
                    Object rs = method2Invoke.Invoke(instance, par);

                    if (hasGQVar && queryService != null) {
                        Tuple<object, object> data = getQueryVarsMethod.Invoke(instance, null) as Tuple<object, object>;
                        if (data != null) {
                            Dictionary<string, object> _gvars = data.Item1 as Dictionary<string, object>;
                            if (_gvars != null) {
                                foreach (KeyValuePair<string, object> item in _gvars) {
                                    if (SQLServer2MongoDb.Base.Global.GlobalVars.ContainsKey(item.Key)) {
                                        SQLServer2MongoDb.Base.Global.GlobalVars[item.Key] = item.Value;
                                    }
                                    else {
                                        SQLServer2MongoDb.Base.Global.GlobalVars.Add(item.Key, item.Value);
                                    }
                                }
                            }
                            Dictionary<string, object> _qvars = data.Item2 as Dictionary<string, object>;
                            if (_qvars != null) {
                                foreach (KeyValuePair<string, object> item in _qvars) {
                                    if (queryService.QueryVars.ContainsKey(item.Key)) {
                                        queryService.QueryVars[item.Key] = item.Value;
                                    }
                                    else {
                                        queryService.QueryVars.Add(item.Key, item.Value);
                                    }
                                }
                            }
                        }
                    }

                    // Stored under the sanitized key in the cache that UpdateTrigger clears by
                    // prefix.
                    _triggerAPIMethodInfoDict.Add(k, new Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>(method2Invoke, instance, setQueryVarsMethod, getQueryVarsMethod, hasGQVar));

                    return rs;
                }
                catch (Exception ex) {
                    if (ex.InnerException != null) {
                        throw ex.InnerException;
                    }
                    else {
                        throw ex;
                    }
                }
                #endregion Build function
            }
        }

        /// <summary>
        /// Compiles and runs content as string Format(string responseData) on every call, with no
        /// caching, so each call produces and loads a new in-memory assembly. data is passed as the
        /// single argument and must be a string or null to match the parameter. Compile and run
        /// failures come back as "ExecuteFormatString: " plus the inner or outer message.
        /// </summary>
        public static object ExecuteFormatString(string content, object data, QueryVarCls queryService) {
            lock (_lockCS) {
                #region Build function
                try {
                    bool hasGlobalFun = false;
                    string globalFunCode = CheckGlobalFun(content, out hasGlobalFun);
                    if (hasGlobalFun) {
                        content = RemoveGlobalFun(content);
                    }
                    // A new Guid per call gives a fresh namespace and class name each time.
                    var guid = Guid.NewGuid().ToString().Replace("-", "");
                    var classname = "format_string_" + guid.ToString();
                    var builder = new StringBuilder(_converterFunctionHeader);

                    // Added after the shared using block and before the namespace, which makes
                    // Regex available to the body.
                    builder.Append("using System.Text.RegularExpressions;");
                    builder.Append("namespace FormatStringData_" + guid + "{\n");
                    builder.Append("public class " + classname + "{\n");

                    builder.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                    builder.Append("public void Set(string key, object val) { IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                    builder.Append("public T Get<T>(string key){if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                    builder.Append("}");
                    builder.Append("private MyDict GlobalVars = new MyDict();");
                    builder.Append("private MyDict QueryVars = new MyDict();");
                    builder.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                    builder.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                    builder.Append("}");
                    builder.Append("public Tuple<object, object> Get__GQ_Vars(){");
                    builder.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                    builder.Append("}");
                    
                    if (hasGlobalFun) {
                        builder.Append(globalFunCode);
                    }

                    // content becomes the body of Format and must return a string.
                    builder.Append("public string Format(string responseData) {\n");
                    builder.Append(content);
                    builder.Append("\n}\n");
                    builder.Append("}\n");
                    builder.Append("}\n");
                    string convertFunction = builder.ToString();

                    CompilerResults results = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, convertFunction);
                    if (results.Errors.Count > 0) {
                        String msgErr = string.Format("Execute format response data ERROR: ");
                        for (int i = 0; i < results.Errors.Count; ++i) {
                            msgErr += results.Errors[i].ErrorText + "\n";
                        }
                        throw new Exception(msgErr);
                    }

                    Object instance = results.CompiledAssembly.CreateInstance("FormatStringData_" + guid + "." + classname);
                    Type myType = instance.GetType();

                    MethodInfo method2Invoke = myType.GetMethod("Format");

                    MethodInfo setQueryVarsMethod = myType.GetMethod("Set__GQ_Vars");
                    MethodInfo getQueryVarsMethod = myType.GetMethod("Get__GQ_Vars");
                    bool hasGQVar = convertFunction.Contains("GlobalVars.Set") || convertFunction.Contains("GlobalVars.Get") || convertFunction.Contains("QueryVars.Set") || convertFunction.Contains("QueryVars.Get");

                    if (hasGQVar && queryService != null) {
                        setQueryVarsMethod.Invoke(instance, new object[] { SQLServer2MongoDb.Base.Global.GlobalVars, queryService.QueryVars });
                    }

                    // data is wrapped as the only argument.
                    Object rs = method2Invoke.Invoke(instance, new object[] { data });

                    if (hasGQVar && queryService != null) {
                        Tuple<object, object> d = getQueryVarsMethod.Invoke(instance, null) as Tuple<object, object>;
                        if (d != null) {
                            Dictionary<string, object> _gvars = d.Item1 as Dictionary<string, object>;
                            if (_gvars != null) {
                                foreach (KeyValuePair<string, object> item in _gvars) {
                                    if (SQLServer2MongoDb.Base.Global.GlobalVars.ContainsKey(item.Key)) {
                                        SQLServer2MongoDb.Base.Global.GlobalVars[item.Key] = item.Value;
                                    }
                                    else {
                                        SQLServer2MongoDb.Base.Global.GlobalVars.Add(item.Key, item.Value);
                                    }
                                }
                            }
                            Dictionary<string, object> _qvars = d.Item2 as Dictionary<string, object>;
                            if (_qvars != null) {
                                foreach (KeyValuePair<string, object> item in _qvars) {
                                    if (queryService.QueryVars.ContainsKey(item.Key)) {
                                        queryService.QueryVars[item.Key] = item.Value;
                                    }
                                    else {
                                        queryService.QueryVars.Add(item.Key, item.Value);
                                    }
                                }
                            }
                        }
                    }

                    // The result is the string returned by Format, typed as object.
                    return rs;
                }
                catch (Exception ex) {
                    throw new Exception("ExecuteFormatString: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                }
                #endregion Build function
            }
        }

        /// <summary>
        /// Same as ExecuteFormatString, but the method is string Format(Dictionary&lt;string,
        /// string&gt; data), so data must be that dictionary type or null. It is also compiled anew
        /// on each call and never cached; failures carry the "ExecuteCustomFilter: " prefix.
        /// </summary>
        public static object ExecuteCustomFilter(string content, object data, QueryVarCls queryService) {
            lock (_lockCS) {
                #region Build function
                try {
                    bool hasGlobalFun = false;
                    string globalFunCode = CheckGlobalFun(content, out hasGlobalFun);
                    if (hasGlobalFun) {
                        content = RemoveGlobalFun(content);
                    }
                    var guid = Guid.NewGuid().ToString().Replace("-", "");
                    // Reuses the format_string_ and FormatStringData_ names; the Guid keeps each
                    // compile distinct.
                    var classname = "format_string_" + guid.ToString();
                    var builder = new StringBuilder(_converterFunctionHeader);

                    builder.Append("using System.Text.RegularExpressions;");
                    builder.Append("namespace FormatStringData_" + guid + "{\n");
                    builder.Append("public class " + classname + "{\n");

                    builder.Append("private class MyDict { public Dictionary<string, object> Dict = new Dictionary<string, object>(); public bool IsChanged = false;");
                    builder.Append("public void Set(string key, object val) { IsChanged = true; if(Dict.ContainsKey(key)) { Dict[key] = val; } else { Dict.Add(key, val); } }");
                    builder.Append("public T Get<T>(string key){if (Dict.ContainsKey(key)){return (T)Dict[key];}return default(T);}");
                    builder.Append("}");
                    builder.Append("private MyDict GlobalVars = new MyDict();");
                    builder.Append("private MyDict QueryVars = new MyDict();");
                    builder.Append("public void Set__GQ_Vars(Dictionary<string, object> gvar, Dictionary<string, object> qvar){");
                    builder.Append("GlobalVars.IsChanged = false; QueryVars.IsChanged = false; GlobalVars.Dict.Clear(); QueryVars.Dict.Clear(); foreach(var item in gvar) { GlobalVars.Dict.Add(item.Key, item.Value); }foreach(var item in qvar) { QueryVars.Dict.Add(item.Key, item.Value); }");
                    builder.Append("}");
                    builder.Append("public Tuple<object, object> Get__GQ_Vars(){");
                    builder.Append("return GlobalVars.IsChanged || QueryVars.IsChanged ? new Tuple<object, object>(GlobalVars.IsChanged ? GlobalVars.Dict : null, QueryVars.IsChanged ? QueryVars.Dict : null) : null;");
                    builder.Append("}");

                    if (hasGlobalFun) {
                        builder.Append(globalFunCode);
                    }

                    builder.Append("public string Format(Dictionary<string, string> data) {\n");
                    builder.Append(content);
                    builder.Append("\n}\n");
                    builder.Append("}\n");
                    builder.Append("}\n");
                    string convertFunction = builder.ToString();

                    CompilerResults results = _iCodeCompiler.CompileAssemblyFromSource(_compilerParameters, convertFunction);
                    if (results.Errors.Count > 0) {
                        String msgErr = string.Format("Execute custom filter ERROR: ");
                        for (int i = 0; i < results.Errors.Count; ++i) {
                            msgErr += results.Errors[i].ErrorText + "\n";
                        }
                        throw new Exception(msgErr);
                    }

                    Object instance = results.CompiledAssembly.CreateInstance("FormatStringData_" + guid + "." + classname);
                    Type myType = instance.GetType();

                    MethodInfo method2Invoke = myType.GetMethod("Format");

                    MethodInfo setQueryVarsMethod = myType.GetMethod("Set__GQ_Vars");
                    MethodInfo getQueryVarsMethod = myType.GetMethod("Get__GQ_Vars");
                    bool hasGQVar = convertFunction.Contains("GlobalVars.Set") || convertFunction.Contains("GlobalVars.Get") || convertFunction.Contains("QueryVars.Set") || convertFunction.Contains("QueryVars.Get");

                    if (hasGQVar && queryService != null) {
                        setQueryVarsMethod.Invoke(instance, new object[] { SQLServer2MongoDb.Base.Global.GlobalVars, queryService.QueryVars });
                    }

                    // data is wrapped as the only argument.
                    Object rs = method2Invoke.Invoke(instance, new object[] { data });

                    if (hasGQVar && queryService != null) {
                        Tuple<object, object> d = getQueryVarsMethod.Invoke(instance, null) as Tuple<object, object>;
                        if (d != null) {
                            Dictionary<string, object> _gvars = d.Item1 as Dictionary<string, object>;
                            if (_gvars != null) {
                                foreach (KeyValuePair<string, object> item in _gvars) {
                                    if (SQLServer2MongoDb.Base.Global.GlobalVars.ContainsKey(item.Key)) {
                                        SQLServer2MongoDb.Base.Global.GlobalVars[item.Key] = item.Value;
                                    }
                                    else {
                                        SQLServer2MongoDb.Base.Global.GlobalVars.Add(item.Key, item.Value);
                                    }
                                }
                            }
                            Dictionary<string, object> _qvars = d.Item2 as Dictionary<string, object>;
                            if (_qvars != null) {
                                foreach (KeyValuePair<string, object> item in _qvars) {
                                    if (queryService.QueryVars.ContainsKey(item.Key)) {
                                        queryService.QueryVars[item.Key] = item.Value;
                                    }
                                    else {
                                        queryService.QueryVars.Add(item.Key, item.Value);
                                    }
                                }
                            }
                        }
                    }

                    return rs;
                }
                catch (Exception ex) {
                    throw new Exception("ExecuteCustomFilter: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                }
                #endregion Build function
            }
        }

        /// <summary>
        /// Removes every cached converter and check class for a query, so the next call recompiles
        /// from the current mapping. The prefix "a" + id + "_" covers Convert classes and the "u"
        /// and "i" checks of every column; the second prefix, "gu" + id + "_", covers the
        /// column-less HasUpdate class. Trigger caches are not touched.
        /// </summary>
        public static void ClearQueryConverter(Guid queryId) {
            string methodName = "a" + queryId.ToString().Replace("-", "_") + "_";
            lock (_lockCS) {
                // Keys are gathered first and removed afterwards, since changing a Dictionary
                // while enumerating it makes the enumerator throw.
                List<string> keysRemove = new List<string>();
                foreach (KeyValuePair<string, Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>> item in _queryMethodInfoDict) {
                    if (item.Key.StartsWith(methodName)) {
                        keysRemove.Add(item.Key);
                    }
                }

                foreach (string itemRemove in keysRemove) {
                    _queryMethodInfoDict.Remove(itemRemove);
                }
            }

            // The lock is taken again for the second prefix, so another caller may run between the
            // two passes.
            methodName = "gu" + queryId.ToString().Replace("-", "_") + "_";
            lock (_lockCS) {
                List<string> keysRemove = new List<string>();
                foreach (KeyValuePair<string, Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>> item in _queryMethodInfoDict) {
                    if (item.Key.StartsWith(methodName)) {
                        keysRemove.Add(item.Key);
                    }
                }

                foreach (string itemRemove in keysRemove) {
                    _queryMethodInfoDict.Remove(itemRemove);
                }
            }
        }

        /// <summary>
        /// Empties all four caches, so each script is compiled again on its next call.
        /// </summary>
        public static void ResetAll() {
            lock (_lockCS) {
                _queryMethodInfoDict.Clear();
                _triggerAPIMethodInfoDict.Clear();
                _triggerMailMethodInfoDict.Clear();
                _triggerScriptMethodInfoDict.Clear();
            }
        }

        /// <summary>
        /// Drops cached handlers for one trigger so the next call compiles its current script.
        /// </summary>
        public static void UpdateTrigger(TriggerInfoModel trigger) {
            lock (_lockCS) {
                // Mail and status keys have "-" turned into "_" by their methods, so the Id is
                // converted the same way and matched as a key prefix; any key starting with this
                // text is removed.
                String triggerId = trigger.Id.ToString().Replace("-", "_");
                List<string> keysRemove = new List<string>();
                foreach (KeyValuePair<string, Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>> item in _triggerAPIMethodInfoDict) {
                    if (item.Key.StartsWith(triggerId)) {
                        keysRemove.Add(item.Key);
                    }
                }

                foreach (string itemRemove in keysRemove) {
                    _triggerAPIMethodInfoDict.Remove(itemRemove);
                }

                keysRemove = new List<string>();
                foreach (KeyValuePair<string, Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>> item in _triggerMailMethodInfoDict) {
                    if (item.Key.StartsWith(triggerId)) {
                        keysRemove.Add(item.Key);
                    }
                }

                foreach (string itemRemove in keysRemove) {
                    _triggerMailMethodInfoDict.Remove(itemRemove);
                }

                // The trigger cache is keyed by Guid, so only the exact Id is removed.
                List<Guid> kRemove = new List<Guid>();
                foreach (KeyValuePair<Guid, Tuple<System.Reflection.MethodInfo, object, System.Reflection.MethodInfo, System.Reflection.MethodInfo, bool>> item in _triggerScriptMethodInfoDict) {
                    if (item.Key == trigger.Id) {
                        kRemove.Add(item.Key);
                    }
                }

                foreach (Guid itemRemove in kRemove) {
                    _triggerScriptMethodInfoDict.Remove(itemRemove);
                }
            }
        }

        /// <summary>
        /// Must run before any compile: it creates the C# provider targeting compiler v4.0 and the
        /// shared parameters. Calling it again replaces both objects, while already cached classes
        /// stay usable.
        /// </summary>
        public static void Initialize() {
            _iCodeCompiler = new Microsoft.CSharp.CSharpCodeProvider(new Dictionary<String, String> {
                { "CompilerVersion", "v4.0" }
            });
            _compilerParameters = new System.CodeDom.Compiler.CompilerParameters();
            // Framework assemblies are given by file name for the compiler to resolve; the MongoDB
            // and Newtonsoft.Json ones are taken from the application base directory, so those
            // files must sit there.
            _compilerParameters.ReferencedAssemblies.Add("system.dll");
            _compilerParameters.ReferencedAssemblies.Add("Microsoft.CSharp.dll");
            _compilerParameters.ReferencedAssemblies.Add("System.Core.dll");
            _compilerParameters.ReferencedAssemblies.Add("system.drawing.dll");
            _compilerParameters.ReferencedAssemblies.Add("system.linq.dll");
            _compilerParameters.ReferencedAssemblies.Add("system.threading.dll");
            _compilerParameters.ReferencedAssemblies.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MongoDB.Bson.dll"));
            _compilerParameters.ReferencedAssemblies.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MongoDB.Driver.dll"));
            _compilerParameters.ReferencedAssemblies.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MongoDB.Driver.Core.dll"));
            _compilerParameters.ReferencedAssemblies.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Newtonsoft.Json.dll"));
            _compilerParameters.ReferencedAssemblies.Add("system.xml.dll");
            // "/t:library" with GenerateInMemory produces a library loaded straight into the
            // process and reached through CompiledAssembly.
            _compilerParameters.CompilerOptions = "/t:library";
            _compilerParameters.GenerateInMemory = true;
        }
       
        /// <summary>
        /// Collects the source of every global function called through GlobalFunction.Name(...) in
        /// content. hasGlobalFun is true only when some code was collected; when content has no
        /// "GlobalFunction." the result is null, which callers ignore because the flag is false.
        /// Host type parameters are rewritten to dynamic as in the converter header.
        /// </summary>
        private static string CheckGlobalFun(string content, out bool hasGlobalFun) {
            hasGlobalFun = false;
            // Plain substring test before running the regex.
            if (content.Contains("GlobalFunction.")) {
                string globalFunCode = "";
                List<string> idExist = new List<string>();
                // Example: "return GlobalFunction.Tax(a) + GlobalFunction.Tax(b);" gives two
                // matches named Tax; the first appends the code of the setting whose Functions
                // contains Tax and records its Id, and the second is skipped because that Id is
                // already in idExist.
                foreach (Match item in Regex.Matches(content, patternGlobalFun)) {
                    string gfName = item.Groups[1].Value;
                    foreach (GlobalFunctionModel globalFun in SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.GlobalFunctions) {
                        // A settings entry is found through its Functions and included once per
                        // compile, tracked by Id, even when several of its functions are called.
                        if (globalFun.Functions.Contains(gfName) && !idExist.Contains(globalFun.Id)) {
                            idExist.Add(globalFun.Id);
                            globalFunCode += globalFun.Code.Replace(", SQLServerRowData rowData)", ", dynamic rowData)")
                                .Replace(", SQLServerRowData rowData,", ", dynamic rowData,")
                                .Replace("(SQLServerRowData rowData)", "(dynamic rowData)")
                                .Replace(", SubQueryData subQuery)", ", dynamic subQuery)")
                                .Replace(", DataQueryData dataQuery)", ", dynamic dataQuery)")
                                .Replace(", List<DataQueryData> dataQueries)", ", List<dynamic> dataQueries)")
                                .Replace(", List<SubQueryData> subQueries)", ", List<dynamic> subQueries)") + "\n";
                        }
                    }
                }

                // Empty collected code, as when no setting lists the called name, leaves
                // hasGlobalFun false; callers then keep the body unchanged, prefix included.
                hasGlobalFun = globalFunCode.Length > 0;
                // Pasted functions may call other global functions, so their code is scanned
                // again; the shared idExist stops any function being added twice.
                if (hasGlobalFun && globalFunCode.Contains("GlobalFunction.")) {
                    return  CheckGlobalFunLoop(globalFunCode, ref idExist);
                }
                return globalFunCode;
            }
            return null;
        }

        /// <summary>
        /// Expands nested global function calls. content is the code collected so far, and
        /// functions it references that are not in idExist are appended. It returns the code with
        /// the GlobalFunction. prefix stripped plus the new code, recursing while the new code
        /// still has the prefix. Each recursion needs at least one Id newly added to idExist, and
        /// the settings list is finite, so it ends.
        /// </summary>
        private static string CheckGlobalFunLoop(string content, ref List<string> idExist) {
            if (content.Contains("GlobalFunction.")) {
                string globalFunCode = "";
                foreach (Match item in Regex.Matches(content, patternGlobalFun)) {
                    string gfName = item.Groups[1].Value;
                    foreach (GlobalFunctionModel globalFun in SQLServer2MongoDb.Settings.GeneralSetting.Instance.SettingData.GlobalFunctions) {
                        if (globalFun.Functions.Contains(gfName) && !idExist.Contains(globalFun.Id)) {
                            idExist.Add(globalFun.Id);
                            globalFunCode += globalFun.Code.Replace(", SQLServerRowData rowData)", ", dynamic rowData)")
                                .Replace(", SQLServerRowData rowData,", ", dynamic rowData,")
                                .Replace("(SQLServerRowData rowData)", "(dynamic rowData)")
                                .Replace(", SubQueryData subQuery)", ", dynamic subQuery)")
                                .Replace(", DataQueryData dataQuery)", ", dynamic dataQuery)")
                                .Replace(", List<DataQueryData> dataQueries)", ", List<dynamic> dataQueries)")
                                .Replace(", List<SubQueryData> subQueries)", ", List<dynamic> subQueries)") + "\n";
                        }
                    }
                }

                // Recurses on the already stripped code plus the new functions, so only the new
                // functions' calls are still prefixed.
                if (globalFunCode.Contains("GlobalFunction.")) {
                    return CheckGlobalFunLoop(RemoveGlobalFun(content) + "\n" + globalFunCode, ref idExist);
                }
                // No further nesting: strip the prefix from the accumulated code and append the
                // new functions, which contain no prefix.
                return RemoveGlobalFun(content) + "\n" + globalFunCode;
            }
            return content;
        }
        
        /// <summary>
        /// Drops every "GlobalFunction." occurrence, so "GlobalFunction.Tax(x)" becomes "Tax(x)", a
        /// call to a method pasted into the same generated class. Occurrences inside string
        /// literals or comments are stripped as well.
        /// </summary>
        private static string RemoveGlobalFun(string content) {
            return content.Replace("GlobalFunction.", "");
        }
    }

}
