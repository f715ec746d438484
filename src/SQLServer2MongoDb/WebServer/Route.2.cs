/*
 * Serves a small HTTP front end over HttpListener, where Process routes each request by path to
 * report pages, a login form, a credential check, logout or a plain welcome text. Handlers read
 * their inputs through GetRequestData, which merges multipart parts, a JSON or URL-encoded POST
 * body and the query string into one dictionary of RequestDataContent values. Login state is a
 * server-side session whose id travels in an HttpOnly "sid" cookie: Auth creates it, logout
 * removes it, and Error reads it to greet the user. Failed logins return to /login with an error
 * code and the carried redirect_url, so the form can show a message and send the user back
 * afterwards. Multipart bodies are parsed by byte searches over the fully buffered request body.
 */
using ObdeNix.LicenseKey.Core;
using ObdeNix.Report.Models;
using ObdeNix.Report.Services;
using Newtonsoft.Json;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace SQLServer2MongoDb.WebServer
{

    /// <summary>
    /// Static request router and helpers. It holds no per-request state, so each handler works only
    /// from the HttpListenerContext it is given.
    /// </summary>
    public class Route
    {
        /// <summary>
        /// Wraps one request value, which the parsers below set to a string, the boolean true for a
        /// bare form key, or a byte array for a multipart part.
        /// </summary>
        public class RequestDataContent
        {
            public object Data { get; set; }

            public RequestDataContent(object data)
            {
                Data = data;
            }

            /// <summary>
            /// Turns the wrapped value back into text, so handlers can treat every source alike.
            /// </summary>
            public override string ToString()
            {
                // A null value yields null rather than an empty string, so callers that chain
                // string methods on the result must expect null.
                if (Data == null) { return null; }
                if (Data is byte[])
                {
                    // Multipart parts arrive as raw bytes and are decoded as UTF-8 here; a bare
                    // form flag prints as "True".
                    return Encoding.UTF8.GetString(Data as byte[]);
                }
                return Data.ToString();
            }
        }

        /// <summary>
        /// Carries redirect_url through a failed-login redirect so the login form can keep it. For
        /// example, "/login?e=3" with redirect_url "/r/a" becomes
        /// "/login?e=3&amp;redirect_url=/r/a", because the URL already contains "?". The value is
        /// inserted as stored.
        /// </summary>
        private static string AppendRedirectUrl(string url, Dictionary<string, RequestDataContent> requestData)
        {
            if (requestData.ContainsKey("redirect_url"))
                return $"{url}{(url.Contains("?") ? "&" : "?")}redirect_url={(requestData["redirect_url"]?.ToString())}";
            return url;
        }
        private static string LocalRedirectUrl(string url, string fallback)
        {
            if (string.IsNullOrEmpty(url) || url[0] != '/' || url.Any(char.IsControl))
                return fallback;
            // A second character of "/" or "\" marks a host-relative form such as "//host/path",
            // so it is refused even though it starts with "/".
            if (url.Length > 1 && (url[1] == '/' || url[1] == '\\'))
                return fallback;
            return url;
        }
        /// <summary>
        /// Maps the "e" codes that Auth puts in its redirects ("1" missing user, "2" missing
        /// password, "3" no match) to an error div; any other code gives an empty string and so no
        /// message.
        /// </summary>
        private static string GetErrorMsgHtml(string errIdx)
        {
            if (errIdx == "1")
                return "<div class=\"error\">Username is required</div>";
            else if(errIdx == "2")
                return "<div class=\"error\">Password is required</div>";
            else if(errIdx == "3")
                return "<div class=\"error\">Username or password incorrect</div>";
            return string.Empty;
        }
        /// <summary>
        /// Checks posted credentials against the users in the general settings and, on a match,
        /// starts a session and redirects. Every failure redirects back to /login with an error
        /// code rather than returning an error status.
        /// </summary>
        private static FQHttpResponse Auth(HttpListenerContext context)
        {
            // Only a form POST is accepted, which matches the login form's method="post".
            if (context.Request.HttpMethod != "POST")
                return FQHttpResponse.MethodNotAllowed();

            var data = GetRequestData(context);
            if (!data.ContainsKey("user"))
            {
                return FQHttpResponse.Redirect(AppendRedirectUrl("/login?e=1", data)); // user required
            }
            if (!data.ContainsKey("pass"))
            {
                return FQHttpResponse.Redirect(AppendRedirectUrl("/login?e=2", data)); // password required
            }
            // Both fields are trimmed, so a username or password with surrounding spaces compares
            // against the stored value without them.
            string username = data["user"].ToString().Trim();
            string password = data["pass"].ToString().Trim();
            // A linear scan in settings order with exact, case-sensitive comparison; the first
            // user matching both fields wins.
            foreach (User user in GeneralSetting.Instance.SettingData.Users)
            {
                if (user.Username == username && user.Password == password)
                {
                    // The session is keyed to the user's Id as text, which is how Error later
                    // finds the user again with Id.ToString().
                    string sid = SessionStore.Create(user.Id.ToString());

                    // Path "/" makes the browser send the session cookie with every request on
                    // this server, and HttpOnly hides it from page scripts.
                    Cookie cookie = new Cookie("sid", sid, "/"); 
                    cookie.HttpOnly = true;
                    context.Response.SetCookie(cookie);

                    if (data.ContainsKey("redirect_url"))
                    {
                        // The posted redirect_url is URL-unescaped before checking, so an encoded
                        // "%2Freports%2Fa" becomes "/reports/a"; a non-local target falls back to
                        // "/".
                        return FQHttpResponse.Redirect(LocalRedirectUrl(Uri.UnescapeDataString(data["redirect_url"].ToString()), "/"));
                    }
                    return FQHttpResponse.Redirect("/");
                }
            }
            // Reached only after no user matched.
            return FQHttpResponse.Redirect(AppendRedirectUrl("/login?e=3", data)); // Incorrect information
        }
        /// <summary>
        /// Renders the login page for GET requests. redirectUrl, when given by Process for a
        /// protected report path, takes precedence over any redirect_url in the request.
        /// </summary>
        private static FQHttpResponse Login(HttpListenerContext context, string redirectUrl = null)
        {
            if (context.Request.HttpMethod != "GET")
                return FQHttpResponse.MethodNotAllowed();

            var data = GetRequestData(context);
            // Emits a hidden redirect_url field only when there is a target, HTML-encoding it so
            // that quotes in the value cannot break out of the attribute.
            string redirect_url_html = ((data.ContainsKey("redirect_url") || redirectUrl != null) ? ($@"<input type=""hidden"" name=""redirect_url"" value=""{WebUtility.HtmlEncode(redirectUrl != null ? redirectUrl : data["redirect_url"].ToString())}"" />") : "");
            // Shows the message for the "e" code that Auth's redirects add; with no "e" the page
            // shows no error.
            string err_msg_html = (data.ContainsKey("e") ? GetErrorMsgHtml(data["e"].ToString()) : "");
            // Interpolated verbatim string, so CSS braces are doubled and quote marks are doubled
            // to stay literal.
            string html =
$@"<!doctype html>
<html lang=""en"">
<head>
  <meta charset=""utf-8"" />
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
  <title>Login | ObdeNix Report</title><link rel=""shortcut icon"" href=""data:image/x-icon;base64,AAABAAEAICAAAAEAIACoEAAAFgAAACgAAAAgAAAAQAAAAAEAIAAAAAAAABAAAIcdAACHHQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB6GhIAexsTBHQSCRRzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxd0EgkUehsTBHkaEgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHgZEAOAJx5zjD0005FFPNaRRTzWkUU81pFFPNaRRTzWkUU81pFFPNaRRTzWkUU81pFFPNaRRTzWkUU81pFFPNaQRDvWkEQ71pBEO9aQRDvWkEQ71ow9NNOAJx5zeRgQA38iGgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAdRMKFYs7MtHHp57/zbKp/8mrov/Jq6P/yauj/8mrov/Jq6L/yauj/8mrov/Jq6L/yauj/8mro//Jq6L/zK+m/9O7sv/TvLP/07yz/9O8s//UvbT/yKif/4w8M9F1EwsVfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgBtBAARnFlQw8+2rf+gYFf/k0lA/5hKOf+YSjn/k0pC/5JGOv+dUDv/kkY6/5NKQv+YSjn/mEo5/5RMQ/+sdWz/2ce+/93Oxf/dzsX/3c7F/97Pxv/TvbT/kEQ713QRCRh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAgCIYAPT58ADXxbyD0ruy/5tYTv+jZl7/umQt/7pkLf+iZ1//nlA6/9N+M/+eUDn/o2Zf/7pkLf+6Yyz/q3Vt/9bCuf/czcT/3c7F/9zOxf/czcT/3c7F/9K8s/+QQzvWdBEJGH4jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB/IxoAPgAABbeLgp/Ptq3/nlxT/6hvZ//EbzH/w28x/6hwaP+jVz//3oo3/6NYQP+qc23/wm0x/8JsMP+0hX3/4dXN/9bBuf/Su7L/1cC2/9zMw//dzsX/0ryz/5BDO9Z0EQkYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgB0EAcXkUU81cmrov+eXVT/qXBn/6NLJv+jSyb/r3p0/6VaQ//diTf/pltE/7F9eP/CbTH/wmwv/72Qi//s4+D/sn94/55dVf+we3P/3s7H/97Ryf/SvLL/kEM61nQRCRh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHQRCBeQRDvWyayj/6BfV//OsKr/v5SP/7+Uj//StbL/pVpD/92JNv+mW0X/sXx3/7pkLP+6Yyv/vZCL//Ls6f/gzcn/2sK+/93IxP/k1ND/5NbR/9rHwP+RRTzWcxAIGH4jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcw8GF5NIP9bVvLf/o2Nc/+bY1P/07+z/9O/s/+bY1v+kWUL/3Yo2/6ZbRP+9kYz/nFFA/5xRQP/Kp6L/7uXi/7WDfP+jY1z/pGVe/6JiW/+1hH3/4c7K/5RKQtZyDgUYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlUpD1trDv/+kZl//5dfT//Ls6f/y7On/5dfU/6FVP//TfTH/olU//+LRzv/n2tf/3cjF/+LQzP/u5uP/6t7b/+bY1f/l19P/5dfT/+nd2v/l1tL/lElB1nIOBRh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSULW4dDM/9W7tv/u5eL/8uzp//Pt6v/q3tv/pmZd/55RPf+mZlz/6d7a//Tv7P+8j4r/kERF/6RnaP+7jIj/3MfC//Lu6//y7Or/8u3q/+XX0/+USUHWcg4FGH4jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcg4EF5RJQdbl1tL/6t/c/+XX0//l19P/5dfT/+XX0//l19P/5dfV/+nd2v/x6uf/8+7r/8eim/+FOmn/i1C6/4M0Wv+PQTn/0bWu//Dp5f/y7On/5dfU/5RJQdZyDgUYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlElC1uHOyv+2hH7/o2Nc/6RlXv+kZV7/pWZf/9W7tv/z7+z/8u3q//Ls6f/z7uv/3MbA/4xDYf+KS6T/hDdd/4hFkP+PRlH/yKed/+bc1v/gz8r/k0hA1nIOBhh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSUHW5NXR/+HOyv/awb3/2sK+/9rCvv/awr7/4dDM/+XX0//l19P/5dfT/+3l4v/r4Nz/m1ZT/4AsQv+OVMH/kmP0/4tPtP+PRE//xaOZ/9S/tv+RRTzVcxAIF34jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcg4EF5RJQtbhzsr/toR+/6NjXP+kZV7/pGVe/6RlXv+jZF3/o2Rd/6NkXf+kZV7/1Lm0//Pu6//UuLP/kUhQ/4tPtP+SY/L/kmPy/4tPtf+PRVD/wp6T/7iLgp8/AAAFfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlElB1uXW0v/p3dr/5dfT/+XX0//l19P/5tjU/+bY1P/l19P/5dfT/+XX0//t5OH/8evo//Lt6v/VurT/kkpV/4tPs/+SY/L/kmPy/4tPtf+QR1H/sYBzha97cACCLSIAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSUHW5dbT//Lt6v/y7On/8+7s/+/o5v/o3Nn/6NzZ/+/o5v/z7uz/8uzp//Hr6P/x6+j/8evo//Lt6v/VurT/kkpV/4tPs/+SY/L/kmPy/4xQtf+CLjzafSAQP38hEwB8IxgAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcg4EF5RJQdbl1tP/8u3q/+/o5f/Or6z/qm1j/6NZRv+jWUb/qm1j/8+wrP/v6OT/8ezp//Hr6P/x6+j/8evo//Lt6v/VurT/kkpV/4tPs/+SY/L/kmLy/4tPtf+BLDrYfSAQP38hEwB8IxgAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlElB1uXX0//w6eb/vI+J/6RQMP/QezL/5pQ7/+aUO//NeDL/lD0o/7uLhv/v6OX/8evo//Hr6P/x6+j/8evo//Lt6v/VurT/kkpV/4tOs/+WafP/qYP1/49Utf+BLDrYfSAQP38hEwB8IxgAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSUHW59nV/8+wrf+jUC//6JY8//enQ//2pkL/9qZC/8hyMf9jP1P/Z0JY/9Gwqv/z7uv/8+3q//Pu6//z7uv/8uzp//Lt6v/VurT/kklV/5JYtP/Wxfv/wqf5/45Stf+BLDrYfSAQP38hEwB8IxgAAAAAAAAAAAB+IxoAcg4EF5RJQdbj08//q25k/9B7M//3p0P/9aVC//amQv/PejT/akJQ/xBw2f8jX7L/oWxp/+zi3//JpqH/vJCL/76Sjf/eysb/8uzp//Lt6v/VurT/kklV/5pktf/bzPz/wKX4/41Qtf+BLDrYfSAQP38hEgB8IxkAAAAAAH4jGgByDgQXlUpC1tzGw/+kW0f/5pQ7//amQv/2pkL/2YU4/4Y1KP8wVp7/Bnfq/w5v2P+DVF7/5tbR/8uppP++k47/wJWQ/+DNyf/07+z/8+7r//Tw7f/Sta7/iDhD/5tltf+7nPj/nnT0/49Utf+BLTvYfSETO34iGAB9JBkAfiMaAHIOBBeVSkLW3MbD/6RaR//mlDv/9qZC//enQ/+/aS//akNL/11TZv9aR2H/T0Np/4pOUP/m1tL/y6qk/76Ujv+/lY//vpON/72RjP+8kIv/yqei/+TU0P+SRTvwfyg25I1Rtf/Hr/n/rYr2/4pMq/+AKCuzfB4FCn4kGgB+IxoAcg4EF5RJQdbj08//q25k/9B7M//3p0P/96dD/8BqL/9QdpP/Lrfv/zim1f9XZnv/pWhh/+zi3//LqKT/vpOO/7+Uj/+/lI//v5SP/76Tjv/LqaT/4tLO/5RKQtV6Gw5WgSw71pVdtf+ZbfX/j1jQ/4EsOM18HQUSfiMaAH4jGgByDgQXlElB1ufZ1f/PsKz/pFAw/+iWPP/5qUP/wWsv/093lf8owf7/Mqzf/25XYf/Qr6r/8Ojl/8upo/++lI7/v5WP/7+Vj/+/lY//vpSO/8uqpP/i0s7/lEpC1nENBBd9IBE9gCs51IdAgP+FN1/3fiQefHoXAAF+IxoAfiMaAHIOBBeUSUHW5dfT//Dp5v+8j4n/o1Aw/9F9M/+3Xyr/VGmB/0CNtf9uVl//vI6J//Do5f/u5uP/yaah/7yQi/+9kYz/vZGM/72RjP+8kIv/yqei/+LRzv+USkLWcg4FGH4hFQB9IREofSETZn0hEk19IhULfSIVAAAAAAB+IxoAcg4EGJRJQdbm2NT/8+7r//Dp5v/PsKz/q25k/5pQQv+OUU3/o29r/9Gwq//w6eb/8u3q//Ls6f/z7uv/8+/s//Pv7P/z7+z/8+7s//Pu6//07+z/5tjU/5RKQtdyDgUYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgBzEAcVj0E50di/u//m2NT/5dfT/+fZ1v/j09D/3MbC/9zGwv/k08//59nW/+XX0//l19P/5dfT/+XX0//l19P/5dfT/+XX0//q39z/8ern/+nd2v/Xv7v/j0E50XMQBxV+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfSMaAHYXDQOBJx9zj0E505RKQtaUSkLWlEpC1pRKQtaVS0PWlUtD1pRKQtaUSkLWlEpC1pRKQtaUSkLWlEpC1pRKQtaUSkLWk0lB1611b7Xn2taGomJbw49AONSBJx9zdhcNA30jGgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAeRoQAHkbEgRzEAYUcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXawoCDScAAAFsCwIRcxAGFXobEgR5GhAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA/////8AAAP+AAAB/gAAAf4AAAH/AAAB/gAAAf4AAAH+AAAB/gAAAf4AAAH+AAAB/gAAAf4AAAH+AAAB/gAAAf4AAAP+AAAB/gAAAP4AAAB+AAAAPgAAAB4AAAAOAAAABgAAAAYAAAAGAAABDgAAAf4AAAH+AAAB/wAAA//////8="" />
  <style>
    body{{font-family:system-ui,-apple-system,Segoe UI,Roboto,Helvetica,Arial,sans-serif;margin:0;background:#f5f6f8}}
    .wrap{{min-height:100vh;display:flex;align-items:center;justify-content:center}}
    form{{background:#fff;padding:24px 20px;border-radius:12px;box-shadow:0 6px 20px rgba(0,0,0,.08);width:100%;max-width:360px;margin-top:-50px}}
    h1{{margin:0 0 16px;font-size:20px}}
    label{{display:block;font-size:14px;margin:12px 0 6px}}
    input{{width:100%;box-sizing:border-box;padding:10px 12px;border:1px solid #d6d8dc;border-radius:8px;font-size:14px}}
    button{{margin-top:16px;width:100%;padding:10px 12px;border:0;border-radius:8px;font-weight:600;font-size:15px;cursor:pointer;background:#2f6fed;color:#fff}}
    button:active{{transform:translateY(1px)}}
    .note{{margin-top:10px;color:#6b7280;font-size:12px}}.error{{ color:red; }}
  </style>
</head>
<body>
  <div class=""wrap"">
    <form action=""/auth"" method=""post"" autocomplete=""on"">
      <h1>Login</h1>

{err_msg_html}{redirect_url_html}      <label for=""user"">Username</label>
      <input id=""user"" name=""user"" type=""text"" required autofocus autocomplete=""username"" />

      <label for=""pass"">Password</label>
      <input id=""pass"" name=""pass"" type=""password"" required autocomplete=""current-password"" />

    <button type=""submit"">Login</button>
    </form>
  </div>
</body>
</html>
";
            return FQHttpResponse.Ok(html);
        }

        /// <summary>
        /// Renders a page showing errMsg, plus a greeting and logout link when the request carries
        /// a known session; it is used for authorization failures on report pages.
        /// </summary>
        private static FQHttpResponse Error(HttpListenerContext context, string errMsg)
        {
            var data = GetRequestData(context);
            // The session id is read from the "sid" value that Auth stores in the cookie.
            string sid = SessionStore.GetData(context.Request, "sid");
            Session session = SessionStore.Get(sid);
            // With a session but no user whose Id matches, the greeting below falls back to
            // "Guest".
            User user = session != null ? GeneralSetting.Instance.SettingData.Users.Find(x => x.Id.ToString() == session.UserId) : null;
            // The logout link sends the current path as redirect_url, so logging out returns to
            // this page, which then asks for login again.
            string logout = session != null ? $@"<div class=""center"" style=""margin-top: 20px"">Hello <b>{(user != null ? user.Username : "Guest")}</b> | <a href=""/logout?redirect_url={WebUtility.HtmlEncode(context.Request.Url.AbsolutePath)}"">Logout</a></div>" : "";
            // The errMsg is placed into the markup without encoding, so the text produced by
            // IsAuthen is shown as HTML.
            string html =
$@"<!doctype html>
<html lang=""en"">
<head>
  <meta charset=""utf-8"" />
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
  <title>Login | ObdeNix Report</title><link rel=""shortcut icon"" href=""data:image/x-icon;base64,AAABAAEAICAAAAEAIACoEAAAFgAAACgAAAAgAAAAQAAAAAEAIAAAAAAAABAAAIcdAACHHQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB6GhIAexsTBHQSCRRzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxd0EgkUehsTBHkaEgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHgZEAOAJx5zjD0005FFPNaRRTzWkUU81pFFPNaRRTzWkUU81pFFPNaRRTzWkUU81pFFPNaRRTzWkUU81pFFPNaQRDvWkEQ71pBEO9aQRDvWkEQ71ow9NNOAJx5zeRgQA38iGgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAdRMKFYs7MtHHp57/zbKp/8mrov/Jq6P/yauj/8mrov/Jq6L/yauj/8mrov/Jq6L/yauj/8mro//Jq6L/zK+m/9O7sv/TvLP/07yz/9O8s//UvbT/yKif/4w8M9F1EwsVfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgBtBAARnFlQw8+2rf+gYFf/k0lA/5hKOf+YSjn/k0pC/5JGOv+dUDv/kkY6/5NKQv+YSjn/mEo5/5RMQ/+sdWz/2ce+/93Oxf/dzsX/3c7F/97Pxv/TvbT/kEQ713QRCRh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAgCIYAPT58ADXxbyD0ruy/5tYTv+jZl7/umQt/7pkLf+iZ1//nlA6/9N+M/+eUDn/o2Zf/7pkLf+6Yyz/q3Vt/9bCuf/czcT/3c7F/9zOxf/czcT/3c7F/9K8s/+QQzvWdBEJGH4jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB/IxoAPgAABbeLgp/Ptq3/nlxT/6hvZ//EbzH/w28x/6hwaP+jVz//3oo3/6NYQP+qc23/wm0x/8JsMP+0hX3/4dXN/9bBuf/Su7L/1cC2/9zMw//dzsX/0ryz/5BDO9Z0EQkYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgB0EAcXkUU81cmrov+eXVT/qXBn/6NLJv+jSyb/r3p0/6VaQ//diTf/pltE/7F9eP/CbTH/wmwv/72Qi//s4+D/sn94/55dVf+we3P/3s7H/97Ryf/SvLL/kEM61nQRCRh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHQRCBeQRDvWyayj/6BfV//OsKr/v5SP/7+Uj//StbL/pVpD/92JNv+mW0X/sXx3/7pkLP+6Yyv/vZCL//Ls6f/gzcn/2sK+/93IxP/k1ND/5NbR/9rHwP+RRTzWcxAIGH4jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcw8GF5NIP9bVvLf/o2Nc/+bY1P/07+z/9O/s/+bY1v+kWUL/3Yo2/6ZbRP+9kYz/nFFA/5xRQP/Kp6L/7uXi/7WDfP+jY1z/pGVe/6JiW/+1hH3/4c7K/5RKQtZyDgUYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlUpD1trDv/+kZl//5dfT//Ls6f/y7On/5dfU/6FVP//TfTH/olU//+LRzv/n2tf/3cjF/+LQzP/u5uP/6t7b/+bY1f/l19P/5dfT/+nd2v/l1tL/lElB1nIOBRh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSULW4dDM/9W7tv/u5eL/8uzp//Pt6v/q3tv/pmZd/55RPf+mZlz/6d7a//Tv7P+8j4r/kERF/6RnaP+7jIj/3MfC//Lu6//y7Or/8u3q/+XX0/+USUHWcg4FGH4jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcg4EF5RJQdbl1tL/6t/c/+XX0//l19P/5dfT/+XX0//l19P/5dfV/+nd2v/x6uf/8+7r/8eim/+FOmn/i1C6/4M0Wv+PQTn/0bWu//Dp5f/y7On/5dfU/5RJQdZyDgUYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlElC1uHOyv+2hH7/o2Nc/6RlXv+kZV7/pWZf/9W7tv/z7+z/8u3q//Ls6f/z7uv/3MbA/4xDYf+KS6T/hDdd/4hFkP+PRlH/yKed/+bc1v/gz8r/k0hA1nIOBhh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSUHW5NXR/+HOyv/awb3/2sK+/9rCvv/awr7/4dDM/+XX0//l19P/5dfT/+3l4v/r4Nz/m1ZT/4AsQv+OVMH/kmP0/4tPtP+PRE//xaOZ/9S/tv+RRTzVcxAIF34jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcg4EF5RJQtbhzsr/toR+/6NjXP+kZV7/pGVe/6RlXv+jZF3/o2Rd/6NkXf+kZV7/1Lm0//Pu6//UuLP/kUhQ/4tPtP+SY/L/kmPy/4tPtf+PRVD/wp6T/7iLgp8/AAAFfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlElB1uXW0v/p3dr/5dfT/+XX0//l19P/5tjU/+bY1P/l19P/5dfT/+XX0//t5OH/8evo//Lt6v/VurT/kkpV/4tPs/+SY/L/kmPy/4tPtf+QR1H/sYBzha97cACCLSIAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSUHW5dbT//Lt6v/y7On/8+7s/+/o5v/o3Nn/6NzZ/+/o5v/z7uz/8uzp//Hr6P/x6+j/8evo//Lt6v/VurT/kkpV/4tPs/+SY/L/kmPy/4xQtf+CLjzafSAQP38hEwB8IxgAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcg4EF5RJQdbl1tP/8u3q/+/o5f/Or6z/qm1j/6NZRv+jWUb/qm1j/8+wrP/v6OT/8ezp//Hr6P/x6+j/8evo//Lt6v/VurT/kkpV/4tPs/+SY/L/kmLy/4tPtf+BLDrYfSAQP38hEwB8IxgAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlElB1uXX0//w6eb/vI+J/6RQMP/QezL/5pQ7/+aUO//NeDL/lD0o/7uLhv/v6OX/8evo//Hr6P/x6+j/8evo//Lt6v/VurT/kkpV/4tOs/+WafP/qYP1/49Utf+BLDrYfSAQP38hEwB8IxgAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSUHW59nV/8+wrf+jUC//6JY8//enQ//2pkL/9qZC/8hyMf9jP1P/Z0JY/9Gwqv/z7uv/8+3q//Pu6//z7uv/8uzp//Lt6v/VurT/kklV/5JYtP/Wxfv/wqf5/45Stf+BLDrYfSAQP38hEwB8IxgAAAAAAAAAAAB+IxoAcg4EF5RJQdbj08//q25k/9B7M//3p0P/9aVC//amQv/PejT/akJQ/xBw2f8jX7L/oWxp/+zi3//JpqH/vJCL/76Sjf/eysb/8uzp//Lt6v/VurT/kklV/5pktf/bzPz/wKX4/41Qtf+BLDrYfSAQP38hEgB8IxkAAAAAAH4jGgByDgQXlUpC1tzGw/+kW0f/5pQ7//amQv/2pkL/2YU4/4Y1KP8wVp7/Bnfq/w5v2P+DVF7/5tbR/8uppP++k47/wJWQ/+DNyf/07+z/8+7r//Tw7f/Sta7/iDhD/5tltf+7nPj/nnT0/49Utf+BLTvYfSETO34iGAB9JBkAfiMaAHIOBBeVSkLW3MbD/6RaR//mlDv/9qZC//enQ/+/aS//akNL/11TZv9aR2H/T0Np/4pOUP/m1tL/y6qk/76Ujv+/lY//vpON/72RjP+8kIv/yqei/+TU0P+SRTvwfyg25I1Rtf/Hr/n/rYr2/4pMq/+AKCuzfB4FCn4kGgB+IxoAcg4EF5RJQdbj08//q25k/9B7M//3p0P/96dD/8BqL/9QdpP/Lrfv/zim1f9XZnv/pWhh/+zi3//LqKT/vpOO/7+Uj/+/lI//v5SP/76Tjv/LqaT/4tLO/5RKQtV6Gw5WgSw71pVdtf+ZbfX/j1jQ/4EsOM18HQUSfiMaAH4jGgByDgQXlElB1ufZ1f/PsKz/pFAw/+iWPP/5qUP/wWsv/093lf8owf7/Mqzf/25XYf/Qr6r/8Ojl/8upo/++lI7/v5WP/7+Vj/+/lY//vpSO/8uqpP/i0s7/lEpC1nENBBd9IBE9gCs51IdAgP+FN1/3fiQefHoXAAF+IxoAfiMaAHIOBBeUSUHW5dfT//Dp5v+8j4n/o1Aw/9F9M/+3Xyr/VGmB/0CNtf9uVl//vI6J//Do5f/u5uP/yaah/7yQi/+9kYz/vZGM/72RjP+8kIv/yqei/+LRzv+USkLWcg4FGH4hFQB9IREofSETZn0hEk19IhULfSIVAAAAAAB+IxoAcg4EGJRJQdbm2NT/8+7r//Dp5v/PsKz/q25k/5pQQv+OUU3/o29r/9Gwq//w6eb/8u3q//Ls6f/z7uv/8+/s//Pv7P/z7+z/8+7s//Pu6//07+z/5tjU/5RKQtdyDgUYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgBzEAcVj0E50di/u//m2NT/5dfT/+fZ1v/j09D/3MbC/9zGwv/k08//59nW/+XX0//l19P/5dfT/+XX0//l19P/5dfT/+XX0//q39z/8ern/+nd2v/Xv7v/j0E50XMQBxV+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfSMaAHYXDQOBJx9zj0E505RKQtaUSkLWlEpC1pRKQtaVS0PWlUtD1pRKQtaUSkLWlEpC1pRKQtaUSkLWlEpC1pRKQtaUSkLWk0lB1611b7Xn2taGomJbw49AONSBJx9zdhcNA30jGgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAeRoQAHkbEgRzEAYUcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXawoCDScAAAFsCwIRcxAGFXobEgR5GhAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA/////8AAAP+AAAB/gAAAf4AAAH/AAAB/gAAAf4AAAH+AAAB/gAAAf4AAAH+AAAB/gAAAf4AAAH+AAAB/gAAAf4AAAP+AAAB/gAAAP4AAAB+AAAAPgAAAB4AAAAOAAAABgAAAAYAAAAGAAABDgAAAf4AAAH+AAAB/wAAA//////8="" />
  <style>
    body{{font-family:system-ui,-apple-system,Segoe UI,Roboto,Helvetica,Arial,sans-serif;margin:0;background:#f5f6f8}}
    .wrap{{min-height:100vh;display:flex;align-items:center;justify-content:center;flex-direction: column}}
    form{{background:#fff;padding:24px 20px;border-radius:12px;box-shadow:0 6px 20px rgba(0,0,0,.08);width:100%;max-width:360px;margin-top:-50px}}
    h1{{margin:0 0 16px;font-size:20px}}
    label{{display:block;font-size:14px;margin:12px 0 6px}}
    input{{width:100%;box-sizing:border-box;padding:10px 12px;border:1px solid #d6d8dc;border-radius:8px;font-size:14px}}
    button{{margin-top:16px;width:100%;padding:10px 12px;border:0;border-radius:8px;font-weight:600;font-size:15px;cursor:pointer;background:#2f6fed;color:#fff}}
    button:active{{transform:translateY(1px)}}
    .note{{margin-top:10px;color:#6b7280;font-size:12px}}.center{{ text-align:center; }}
  </style>
</head>
<body>
  <div class=""wrap"">
   <form><div class=""center"">{errMsg}</div></form>{logout} </div>
</body>
</html>
";
            return FQHttpResponse.Ok(html);
        }
        /// <summary>
        /// Entry point for each request. The order of checks matters: report URLs are tried first,
        /// so a report registered under a path starting with "/login" would be served as a report,
        /// and the "/" branch catches any path the earlier branches missed.
        /// </summary>
        public static FQHttpResponse Process(HttpListenerContext context)
        {
            string absolutePath = context.Request.Url.AbsolutePath;
            // ContainsUrl returns the report view model registered for this path, or null when the
            // path is not a report.
            var viewModel = ReportService.ContainsUrl(absolutePath);
            if (viewModel != null)
            {
                // The merged request data is passed both to the authorization check and to the
                // report loader.
                var data = GetRequestData(context);
                string errMsg;
                // IsAuthen decides access for this report. A false result with a message shows the
                // Error page, and a false result without one asks the user to log in.
                if (!viewModel.Query.IsAuthen(data, context, out errMsg))
                {
                    if (errMsg != null)
                    {
                        return Error(context, errMsg);
                    }
                    // Passing the current path makes the login form return here after a successful
                    // login.
                    return Login(context, absolutePath);
                }
                return ReportService.Load(absolutePath, viewModel, data);
            }
            else if (absolutePath.StartsWith("/login"))
            {
                return Login(context);
            }
            else if (absolutePath.StartsWith("/auth"))
            {
                return Auth(context);
            }
            else if (absolutePath.StartsWith("/logout")) {

                // Logout removes the server-side session first, so the old id is rejected even if
                // a client keeps sending it.
                string sid = SessionStore.GetData(context.Request, "sid");
                SessionStore.Remove(sid);
                // The cookie is replaced with an empty value dated one day in the past, which
                // tells the browser to delete it.
                Cookie cookie = new Cookie("sid", "", "/")
                {
                    Expires = DateTime.UtcNow.AddDays(-1),
                    HttpOnly = true
                };


                context.Response.SetCookie(cookie);
                var data = GetRequestData(context);
                if (data.ContainsKey("redirect_url"))
                {
                    // As in Auth, the target is unescaped and must be a local path; otherwise the
                    // user lands on "/login".
                    return FQHttpResponse.Redirect(LocalRedirectUrl(Uri.UnescapeDataString(data["redirect_url"].ToString()), "/login"));
                }
                return FQHttpResponse.Redirect("/login");
            }
            else if (absolutePath.StartsWith("/"))
            {
                // Any other path answers with a plain text welcome instead of a 404.
                return FQHttpResponse.Ok("Welcome to https://obdenix.example");
            }
            return FQHttpResponse.NotFound();
        }
        /// <summary>
        /// Builds one dictionary of request values in a fixed order of precedence: multipart parts,
        /// then the JSON or URL-encoded body, then query string keys not already present. A key in
        /// both the body and the query string keeps the body value. A key repeated within a body
        /// makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, RequestDataContent> GetRequestData(HttpListenerContext context)
        {
            Dictionary<string, RequestDataContent> queryCollection = new Dictionary<string, RequestDataContent>();
            // Multipart parsing reads the request body, which is why it runs before the POST body
            // is read below.
            var filesData = GetFilesData(context);
            foreach (var item in filesData)
            {
                queryCollection.Add(item.Key, item.Value);
            }
            filesData.Clear();
            if (context.Request.HttpMethod == "POST")
            {
                string postData;
                // The whole body is read as text in the request's declared encoding; the stream
                // can be read only once per request.
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                    postData = reader.ReadToEnd();

                if (!(string.IsNullOrWhiteSpace(postData)))
                {
                    // The content type must equal the media type exactly after lowercasing, so
                    // "application/json; charset=utf-8" matches neither branch and its body is
                    // ignored.
                    if (context.Request.ContentType.ToLower() == "application/json")
                    {
                        // JSON must be a flat object whose values all convert to strings; a nested
                        // object or array fails to deserialize.
                        var jsonData = JsonConvert.DeserializeObject<Dictionary<string, string>>(postData);
                        foreach (var item in jsonData)
                        {
                            queryCollection.Add(item.Key, new RequestDataContent(item.Value));
                        }
                    }
                    if (context.Request.ContentType.ToLower() == "application/x-www-form-urlencoded")
                    {
                        // URL-encoded bodies are split by hand, for example "user=ann&remember"
                        // gives user as "ann" and remember as true. Keys and values are trimmed,
                        // and with more than one "=" only the text between the first and second
                        // one is kept.
                        var dataArr = postData.Split('&');
                        foreach (var item in dataArr)
                        {
                            var dItem = item.Split('=');
                            if (dItem.Length == 1)
                            {
                                queryCollection.Add(dItem[0].Trim(), new RequestDataContent(true));
                            }
                            else
                            {
                                queryCollection.Add(dItem[0].Trim(), new RequestDataContent(dItem[1].Trim()));
                            }
                        }
                    }
                }
            }
            // Query string keys fill only the gaps left by the body, so a GET request gets all its
            // values here.
            foreach (var item in context.Request.QueryString.AllKeys)
            {
                if (!queryCollection.ContainsKey(item))
                {
                    queryCollection.Add(item, new RequestDataContent(context.Request.QueryString[item]));
                }
            }
            return queryCollection;
        }

        /// <summary>
        /// Returns the multipart parts of a POST as raw byte values, or an empty dictionary for any
        /// other method or content type.
        /// </summary>
        public static Dictionary<string, RequestDataContent> GetFilesData(HttpListenerContext context)
        {
            Dictionary<string, RequestDataContent> queryCollection = new Dictionary<string, RequestDataContent>();
            if (context.Request.HttpMethod == "POST" && context.Request.ContentType != null && context.Request.ContentType.StartsWith("multipart/form-data"))
            {
                ParseFiles(context, queryCollection);
            }
            return queryCollection;
        }

        /// <summary>
        /// UTF-8 bytes of the two hyphens that start a multipart delimiter line.
        /// </summary>
        private static readonly byte[] _twoHyphens = Encoding.UTF8.GetBytes("--");
        /// <summary>
        /// Splits a multipart body into named parts by searching raw bytes for the boundary. Each
        /// part's content runs from the blank line after its headers to the CRLF before the next
        /// delimiter, and is stored as bytes under the name from its Content-Disposition header.
        /// </summary>
        private static void ParseFiles(HttpListenerContext _ctx, Dictionary<string, RequestDataContent> queryParams)
        {
            string __boundary = GetBoundaryFromContentType(_ctx.Request.ContentType);
            // Without a boundary parameter nothing can be split, so no parts are added.
            if (__boundary == null)
            {
                return;
            }
            var boundaryBuffer = Encoding.UTF8.GetBytes(__boundary);
            // Delimiters after the first are preceded by CRLF, so this pattern marks where a
            // part's content ends without taking the line break into the data.
            var boundaryEndLineBuffer = Encoding.UTF8.GetBytes("\r\n--" + __boundary);
            var fieldNameEndBuffer = Encoding.UTF8.GetBytes("\r\n\r\n");
            // The request body is buffered whole into memory in 4096-byte chunks, and disposing it
            // here leaves nothing for later readers.
            using (var stream = _ctx.Request.InputStream)
            {
                byte[] buffer = new byte[4096];
                int bytesRead;

                using (var ms = new MemoryStream())
                {
                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, bytesRead);
                    }

                    // Get the byte array
                    byte[] postData = ms.ToArray();

                    // Searching for the bare boundary finds the first delimiter just after its
                    // leading "--", so offset points at the boundary text.
                    int offset = IndexOf(postData, boundaryBuffer, 0);
                    while (offset >= 0)
                    {
                        // For the closing "--B--" delimiter no later "\r\nB"-style end follows, so
                        // the loop stops there.
                        int dataEndIndex = IndexOf(postData, boundaryEndLineBuffer, offset + boundaryBuffer.Length);
                        if (dataEndIndex < 0)
                        {
                            break;
                        }
                        // The section holds everything between the end of the boundary text and
                        // the CRLF before the next delimiter: the line break, the part headers,
                        // the blank line and the content.
                        byte[] section = new byte[dataEndIndex - offset - boundaryBuffer.Length];
                        Buffer.BlockCopy(postData, offset + boundaryBuffer.Length, section, 0, section.Length);
                        // Starts at 2 to skip the CRLF after the boundary; GetFieldNameFromSection
                        // moves it past the blank line when it finds a name. A section without a
                        // name yields a null key, and Add then throws.
                        int lastIndex = 2;
                        string fieldName = GetFieldNameFromSection(section, ref lastIndex);
                        byte[] data = GetFileDataFromSection(section, lastIndex, section.Length - lastIndex);
                        queryParams.Add(fieldName, new RequestDataContent(data));
                        // The next search starts at the CRLF found above, so the bare boundary is
                        // found four bytes later. For "--B\r\n<headers>\r\n\r\nv\r\n--B--" the
                        // first section yields "v", and the closing "B--" ends the loop.
                        offset = IndexOf(postData, boundaryBuffer, dataEndIndex);
                    }
                }
            }
        }
        /// <summary>
        /// Reads the boundary parameter from a Content-Type header, returning null when the header
        /// is null or has no such parameter.
        /// </summary>
        private static string GetBoundaryFromContentType(string contentType)
        {
            if (contentType == null)
            {
                return null;
            }
            string[] split = contentType.Split(';');
            foreach (string item in split)
            {
                string trimmedItem = item.Trim();
                if (trimmedItem.StartsWith("boundary="))
                {
                    // The substring is taken from the untrimmed item, skipping one more character
                    // than the prefix. For "multipart/form-data; boundary=abc" the item is "
                    // boundary=abc" and the result is "abc".
                    return item.Substring("boundary=".Length + 1).Trim();
                }
            }
            return null;
        }


        /// <summary>
        /// Naive byte search that returns the first offset at or after startIndex where searchArray
        /// occurs, or -1. For input "ab--x", "--" gives 2. A search array longer than the input
        /// gives -1 at once.
        /// </summary>
        public static int IndexOf(byte[] inputArray, byte[] searchArray, int startIndex = 0)
        {
            // The bound stops at the last offset where the whole pattern still fits, so the inner
            // loop never reads past the array.
            for (int offset = startIndex; offset < inputArray.Length - searchArray.Length + 1; ++offset)
            {
                bool matched = true;
                for (int searchIndex = 0; searchIndex < searchArray.Length; ++searchIndex)
                {
                    if (inputArray[offset + searchIndex] != searchArray[searchIndex])
                    {
                        matched = false;
                        break;
                    }
                }
                if (matched)
                {
                    return offset;
                }
            }
            return -1;
        }

        /// <summary>
        /// Same search as IndexOf, but returns the position just after the match, so for "ab--x"
        /// and "--" it gives 4; -1 when absent.
        /// </summary>
        public static int EndIndexOf(byte[] inputArray, byte[] searchArray, int startIndex = 0)
        {
            for (int offset = startIndex; offset < inputArray.Length - searchArray.Length + 1; ++offset)
            {
                bool matched = true;
                for (int searchIndex = 0; searchIndex < searchArray.Length; ++searchIndex)
                {
                    if (inputArray[offset + searchIndex] != searchArray[searchIndex])
                    {
                        matched = false;
                        break;
                    }
                }
                if (matched)
                {
                    return offset + searchArray.Length;
                }
            }
            return -1;
        }
        /// <summary>
        /// Extracts the quoted name="..." value from a part's headers and sets lastIndex to the
        /// first byte after the blank line that ends them. It leaves lastIndex unchanged and
        /// returns null when there is no non-empty name.
        /// </summary>
        public static string GetFieldNameFromSection(byte[] section, ref int lastIndex)
        {
            string fieldName = null;
            // The whole section is decoded to search the headers, and string positions found here
            // are then used as byte offsets into the section.
            string headerText = Encoding.UTF8.GetString(section);
            // The first name=" in the text is used, which in a Content-Disposition header is the
            // part name.
            int nameStartIndex = headerText.IndexOf("name=\"");
            if (nameStartIndex >= 0)
            {
                nameStartIndex += "name=\"".Length;
                int nameEndIndex = headerText.IndexOf("\"", nameStartIndex);
                if (nameEndIndex > nameStartIndex)
                {
                    // Adding 4 skips the CRLF CRLF itself; if none follows the name, IndexOf gives
                    // -1 and lastIndex becomes 3.
                    lastIndex = headerText.IndexOf("\r\n\r\n", nameEndIndex) + 4;
                    fieldName = headerText.Substring(nameStartIndex, nameEndIndex - nameStartIndex);
                }
            }
            return fieldName;
        }
        /// <summary>
        /// Same name extraction as the overload above, without reporting where the headers end.
        /// </summary>
        public static string GetFieldNameFromSection(byte[] section)
        {
            string fieldName = null;
            string headerText = Encoding.UTF8.GetString(section);
            int nameStartIndex = headerText.IndexOf("name=\"");
            if (nameStartIndex >= 0)
            {
                nameStartIndex += "name=\"".Length;
                int nameEndIndex = headerText.IndexOf("\"", nameStartIndex);
                if (nameEndIndex > nameStartIndex)
                {
                    fieldName = headerText.Substring(nameStartIndex, nameEndIndex - nameStartIndex);
                }
            }
            return fieldName;
        }

        /// <summary>
        /// Returns the UTF-8 bytes of the boundary found by GetBoundaryFromContentType2, which
        /// throws when there is none.
        /// </summary>
        private static byte[] GetBoundaryBytes(string contentType)
        {
            string boundaryString = GetBoundaryFromContentType2(contentType);
            return Encoding.UTF8.GetBytes(boundaryString);
        }
        /// <summary>
        /// Takes the part whose trimmed text starts with "boundary=", removes that many characters
        /// from the front of the untrimmed part and trims double quotes. A null content type throws
        /// on Split.
        /// </summary>
        private static string GetBoundaryFromContentType2(string contentType)
        {
            string boundary = contentType.Split(';')
                .FirstOrDefault(part => part.Trim().StartsWith("boundary="));

            if (boundary == null)
            {
                // Unlike GetBoundaryFromContentType, a missing boundary is an error here rather
                // than a null result.
                throw new ArgumentException("The specified content type does not contain a boundary.");
            }

            return boundary.Substring("boundary=".Length).Trim('"');
        }

        /// <summary>
        /// Copies length bytes starting at start into a new array; a range past the end of section
        /// makes Buffer.BlockCopy throw.
        /// </summary>
        public static byte[] GetFileDataFromSection(byte[] section, int start, int length)
        {
            byte[] sectionData = new byte[length];
            Buffer.BlockCopy(section, start, sectionData, 0, length);
            return sectionData;
        }
    }
}
