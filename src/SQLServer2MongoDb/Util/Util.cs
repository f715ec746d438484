using Newtonsoft.Json;
using SQLServer2MongoDb.Database;
using System;
using System.Linq;
using System.Net.Mail;
using System.Windows;

namespace SQLServer2MongoDb.Util
{
    /// <summary>
    /// Small helpers shared by the whole program.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// A copy through JSON, the form the settings are saved in, so [JsonIgnore] state is not
        /// copied.
        /// </summary>
        public static T DeepClone<T>(this T obj)
        {
            return obj == null ? obj : (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(obj), obj.GetType());
        }

        /// <summary>
        /// Strings and values are returned as they are, other objects are deep-cloned.
        /// </summary>
        public static object CloneObject(object obj)
        {
            return obj == null || obj is string || obj.GetType().IsValueType ? obj : DeepClone(obj);
        }

        public static void DispatcherInvoke(Action action)
        {
            Application.Current.Dispatcher.Invoke(action);
        }

        public static void DispatcherBeginInvoke(Action action)
        {
            Application.Current.Dispatcher.BeginInvoke(action);
        }

        public static string ToUnsignedLowerText(this string text)
        {
            return CSVHelper.ToUnsignedLowerText(text);
        }

        public static int ParseInt(object value, int defaultValue)
        {
            return int.TryParse(value?.ToString(), out var result) ? result : defaultValue;
        }

        public static bool IsEqualString(object a, object b)
        {
            return a?.ToString() == b?.ToString();
        }

        /// <summary>
        /// Equal values, equal byte arrays, or values of different types with the same text, such
        /// as 5 and 5L.
        /// </summary>
        public static bool IsEqualObject(object a, object b)
        {
            if (a == null || b == null)
            {
                return a == b;
            }
            if (a.Equals(b))
            {
                return true;
            }
            if (a is byte[] x && b is byte[] y)
            {
                return x.SequenceEqual(y);
            }
            return a.GetType() != b.GetType() && IsEqualString(a, b);
        }

        public static bool IsEmail(string text)
        {
            try
            {
                return new MailAddress(text).Address == text;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public static bool IsUrl(string text)
        {
            return Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
