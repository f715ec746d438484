using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObdeNix.CrossSync.Models;
using SQLServer2MongoDb.Base.Enum;
using SQLServer2MongoDb.Models;
using SQLServer2MongoDb.Services;
using SQLServer2MongoDb.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Makes one item from one object of an API response (its fields, nested objects as
    /// dictionaries) and its 0-based position.
    /// </summary>
    public delegate T Func_ApiDictToItem<T>(Dictionary<string, object> dict, int rowIndex, ColumnDataManager columnDataManager);

    /// <summary>
    /// HTTP calls of the REST API source, destination and trigger. The int settings of a call
    /// are the list indexes of the screens: method GET, POST, PUT, DELETE; content type
    /// application/json, application/x-www-form-urlencoded, text/plain; encoding UTF-8, ASCII,
    /// Unicode. With a token address the token is fetched by posting the user name and password
    /// under their field names and sent as a Bearer token; without one a user name is sent as
    /// Basic authentication.
    /// </summary>
    public static class ApiHelper
    {
        private static readonly HttpClient _httpClient = new HttpClient();
        private static readonly string[] _methods = { "GET", "POST", "PUT", "DELETE" };
        private static readonly string[] _contentTypes = { "application/json", "application/x-www-form-urlencoded", "text/plain" };
        private static readonly Encoding[] _encodings = { new UTF8Encoding(false), Encoding.ASCII, Encoding.Unicode };

        private static string Request(string url, int method, ObservableCollection<CustomApiHeaderModel> headers, string body, int contentType, int encoding, string authorization, out bool isSuccess)
        {
            string methodName = method >= 0 && method < _methods.Length ? _methods[method] : _methods[0];
            using (var request = new HttpRequestMessage(new HttpMethod(methodName), url))
            {
                if (authorization != null)
                {
                    request.Headers.TryAddWithoutValidation("Authorization", authorization);
                }
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        if (!string.IsNullOrWhiteSpace(header.Key))
                        {
                            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }
                }
                if (body != null && methodName != "GET")
                {
                    request.Content = new StringContent(body,
                        encoding >= 0 && encoding < _encodings.Length ? _encodings[encoding] : _encodings[0],
                        contentType >= 0 && contentType < _contentTypes.Length ? _contentTypes[contentType] : _contentTypes[0]);
                }
                using (var response = _httpClient.SendAsync(request).GetAwaiter().GetResult())
                {
                    isSuccess = response.IsSuccessStatusCode;
                    string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    return isSuccess ? text : $"{(int)response.StatusCode} {response.ReasonPhrase}: {text}";
                }
            }
        }

        /// <summary>
        /// The token is the first field of the login response whose name ends with "token", or
        /// the whole response when it is not such an object.
        /// </summary>
        private static string GetToken(string tokenAddress, string userName, string password, string userNameField, string passwordField)
        {
            var login = new Dictionary<string, string>
            {
                { string.IsNullOrEmpty(userNameField) ? "username" : userNameField, userName },
                { string.IsNullOrEmpty(passwordField) ? "password" : passwordField, password }
            };
            string text = Request(tokenAddress, 1, null, JsonConvert.SerializeObject(login), 0, 0, null, out bool isSuccess);
            if (!isSuccess)
            {
                throw new Exception("Get api token fail: " + text);
            }
            try
            {
                var token = (Parse(text) as JContainer)?.Descendants().OfType<JProperty>().FirstOrDefault(x => x.Name.EndsWith("token", StringComparison.OrdinalIgnoreCase) && x.Value.Type == JTokenType.String);
                if (token != null)
                {
                    return token.Value.ToString();
                }
            }
            catch (JsonException)
            {
            }
            return text.Trim().Trim('"');
        }

        private static string GetAuthorization(string token, string userName, string password)
        {
            if (token != null)
            {
                return "Bearer " + token;
            }
            if (!string.IsNullOrEmpty(userName))
            {
                return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
            }
            return null;
        }

        private static JToken Parse(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }

        private static object ToValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var dict = new Dictionary<string, object>();
                    foreach (var property in (JObject)token)
                    {
                        dict[property.Key] = ToValue(property.Value);
                    }
                    return dict;
                case JTokenType.Array:
                    return token.Select(ToValue).ToList();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }

        /// <summary>
        /// Calls the API and returns the objects of the response, or of its part at dataField
        /// (a path such as "data.items") when given; formatFunction, when given, is a C# script that
        /// rewrites the response text first.
        /// </summary>
        private static List<Dictionary<string, object>> ReadItems(QueryServiceInfomation queryService, string url, string tokenAddress, ObservableCollection<CustomApiHeaderModel> headers, string body, string userName, string password, string userNameField, string passwordField, int method, int contentType, int encoding, string dataField, string formatFunction, ExecTriggerData triggerData)
        {
            string token = string.IsNullOrWhiteSpace(tokenAddress) ? null : GetToken(tokenAddress, userName, password, userNameField, passwordField);
            if (triggerData != null)
            {
                triggerData.Url = url;
                triggerData.Token = token;
            }
            string text = Request(url, method, headers, body, contentType, encoding, GetAuthorization(token, userName, password), out bool isSuccess);
            if (!isSuccess)
            {
                throw new Exception("Get api data fail: " + text);
            }
            if (!string.IsNullOrWhiteSpace(formatFunction))
            {
                text = FormatResponse(formatFunction, text, queryService);
            }

            var data = Parse(text);
            if (!string.IsNullOrWhiteSpace(dataField))
            {
                data = data.SelectToken(dataField);
            }
            var items = new List<Dictionary<string, object>>();
            if (data is JObject)
            {
                items.Add((Dictionary<string, object>)ToValue(data));
            }
            else if (data is JArray)
            {
                foreach (var item in data.OfType<JObject>())
                {
                    items.Add((Dictionary<string, object>)ToValue(item));
                }
            }
            return items;
        }

        private static string FormatResponse(string formatFunction, string text, QueryServiceInfomation queryService)
        {
            return CSharpScriptEngine.ExecuteFormatString(formatFunction, text, queryService)?.ToString();
        }

        /// <summary>
        /// Reads the API's objects through func. With a callback each item is handed to it and is
        /// returned too only when needReturnData is set; a stopped query ends the read. The url and
        /// token go into triggerData when one is given.
        /// </summary>
        public static List<T> GetData<T>(QueryServiceInfomation queryService, ColumnDataManager columnDataManager, MemoryOptimizationCallback callback, string url, string tokenAddress, ObservableCollection<CustomApiHeaderModel> headers, string body, string userName, string password, string userNameField, string passwordField, int method, int contentType, int encoding, string dataField, string formatFunction, Func_ApiDictToItem<T> func, Action<string, LogTypeEnum> log, bool needReturnData = true, ExecTriggerData triggerData = null)
        {
            log("Get data from api: " + url, LogTypeEnum.Info);
            var rows = ReadItems(queryService, url, tokenAddress, headers, body, userName, password, userNameField, passwordField, method, contentType, encoding, dataField, formatFunction, triggerData);
            log($"Get success {rows.Count} items from api", LogTypeEnum.Success);

            if (callback != null && !callback.beforeSync(true, rows.Count > 0))
            {
                return null;
            }
            var items = new List<T>();
            int rowIndex = 0;
            foreach (var row in rows)
            {
                if (queryService != null && !queryService.IsRunning)
                {
                    break;
                }
                T item = func(row, rowIndex, columnDataManager);
                rowIndex++;
                if (item == null)
                {
                    continue;
                }
                if (callback != null)
                {
                    callback.syncItem(item as QueryServiceInfomation.RowInfo);
                    if (!needReturnData)
                    {
                        callback.releaseItem?.Invoke(item as QueryServiceInfomation.RowInfo);
                        continue;
                    }
                }
                items.Add(item);
            }
            callback?.afterSync(rowIndex);
            return items;
        }

        /// <summary>
        /// The fields of the API's first 100 objects (nested fields as "parent.child") with the
        /// type of their first non-null value; errors are thrown only when isThrowError is set,
        /// otherwise the result is null.
        /// </summary>
        public static DataTable ReadFields(QueryServiceInfomation queryService, string url, string tokenAddress, ObservableCollection<CustomApiHeaderModel> headers, string body, string userName, string password, string userNameField, string passwordField, int method, int contentType, int encoding, string dataField, string formatFunction, bool isThrowError)
        {
            try
            {
                var table = new DataTable();
                table.Columns.Add("COLUMN_NAME", typeof(string));
                table.Columns.Add("DATA_TYPE", typeof(string));
                table.Columns.Add("IS_NULLABLE", typeof(string));
                var types = new Dictionary<string, string>();
                foreach (var item in ReadItems(queryService, url, tokenAddress, headers, body, userName, password, userNameField, passwordField, method, contentType, encoding, dataField, formatFunction, null).Take(100))
                {
                    AddFieldTypes(types, "", item);
                }
                foreach (var type in types)
                {
                    table.Rows.Add(type.Key, type.Value, "YES");
                }
                return table;
            }
            catch
            {
                if (isThrowError)
                {
                    throw;
                }
                return null;
            }
        }

        private static void AddFieldTypes(Dictionary<string, string> types, string prefix, Dictionary<string, object> item)
        {
            foreach (var field in item)
            {
                if (field.Value is Dictionary<string, object> child)
                {
                    AddFieldTypes(types, prefix + field.Key + ".", child);
                    continue;
                }
                string type = field.Value is string ? "String" : field.Value is long ? "Int64" : field.Value is double ? "Double" : field.Value is bool ? "Boolean" : field.Value == null ? null : "String";
                if (!types.ContainsKey(prefix + field.Key) || types[prefix + field.Key] == null)
                {
                    types[prefix + field.Key] = type;
                }
            }
        }

        private static bool TryGetField(Dictionary<string, object> dict, string field, out object value)
        {
            if (dict.TryGetValue(field, out value))
            {
                return true;
            }
            int idx = field.IndexOf('.');
            if (idx > 0 && dict.TryGetValue(field.Substring(0, idx), out object parent) && parent is Dictionary<string, object> child)
            {
                return TryGetField(child, field.Substring(idx + 1), out value);
            }
            return false;
        }

        /// <summary>
        /// field is a field name, or a "parent.child" path into nested objects.
        /// </summary>
        public static bool ContainsField(Dictionary<string, object> dict, string field)
        {
            return TryGetField(dict, field, out _);
        }

        /// <summary>
        /// Nested objects and lists come back as their JSON text.
        /// </summary>
        public static object GetFieldValue(Dictionary<string, object> dict, string field)
        {
            if (!TryGetField(dict, field, out object value))
            {
                return null;
            }
            return value is Dictionary<string, object> || value is List<object> ? JsonConvert.SerializeObject(value) : value;
        }

        /// <summary>
        /// Posts one row of the API destination as JSON (or as form fields for the form content
        /// type); authentication set sends the token or Basic credentials. True when the API
        /// answers with success.
        /// </summary>
        public static bool Send(string url, string tokenAddress, ObservableCollection<CustomApiHeaderModel> headers, object body, string userName, string password, string userNameField, string passwordField, bool authentication, int contentType, int encoding, Action<string, LogTypeEnum> log)
        {
            string authorization = null;
            if (authentication)
            {
                string token = string.IsNullOrWhiteSpace(tokenAddress) ? null : GetToken(tokenAddress, userName, password, userNameField, passwordField);
                authorization = GetAuthorization(token, userName, password);
            }
            string bodyText = body as string;
            if (bodyText == null && contentType == 1 && body is Dictionary<string, object> fields)
            {
                bodyText = string.Join("&", fields.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value?.ToString() ?? "")));
            }
            else if (bodyText == null)
            {
                bodyText = JsonConvert.SerializeObject(body);
            }
            string text = Request(url, 1, headers, bodyText, contentType, encoding, authorization, out bool isSuccess);
            if (!isSuccess)
            {
                log("Send to api fail: " + text, LogTypeEnum.Error);
            }
            return isSuccess;
        }

        /// <summary>
        /// The API call of a trigger. sendStatus, when given, is a script run with the trigger data,
        /// the success flag and the error text; without one a failed call throws.
        /// </summary>
        public static void Execute(Guid triggerId, QueryServiceInfomation queryService, string url, string tokenAddress, ObservableCollection<CustomApiHeaderModel> headers, string body, string userName, string password, string userNameField, string passwordField, int contentType, int encoding, int method, Action<string, LogTypeEnum> log, object[] par, string sendStatus)
        {
            log("Call api: " + url, LogTypeEnum.Info);
            bool isSuccess = false;
            string text;
            try
            {
                string token = string.IsNullOrWhiteSpace(tokenAddress) ? null : GetToken(tokenAddress, userName, password, userNameField, passwordField);
                text = Request(url, method, headers, body, contentType, encoding, GetAuthorization(token, userName, password), out isSuccess);
            }
            catch (Exception ex)
            {
                text = ex.Message;
            }
            log((isSuccess ? "Call api success: " : "Call api fail: ") + text, isSuccess ? LogTypeEnum.Success : LogTypeEnum.Error);

            if (!string.IsNullOrWhiteSpace(sendStatus) && par != null)
            {
                CSharpScriptEngine.ExecuteMailStatus(triggerId.ToString() + "_status", sendStatus, queryService, new object[] { par[0], isSuccess, isSuccess ? null : text });
            }
            else if (!isSuccess)
            {
                throw new Exception("Call api fail: " + text);
            }
        }
    }
}
