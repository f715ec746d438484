/*
 * Routes requests from an HttpListener to report pages, a PDF download endpoint and a cookie-based
 * login/logout flow, and turns request bodies into a name-to-value dictionary. Process is the
 * entry point: it checks /download first, then asks ReportService whether the path belongs to a
 * report, and only then falls back to prefix matches for /login, /auth and /logout. The handlers
 * read their input through GetRequestData, which merges multipart fields, JSON or form-encoded
 * POST fields and query string values, with body values winning over query values of the same
 * name. Login state lives in SessionStore under an id kept in an HttpOnly "sid" cookie: Auth
 * creates it, and logout removes it and expires the cookie. A report POST that yields a PDF is
 * saved through ReportFileHelper and answered with a JSON download link, which DownloadReportFile
 * later resolves and authenticates again.
 */
using ObdeNix.Report.Models;
using ObdeNix.Report.Services;
using Newtonsoft.Json;
using ObdeNix.Report.Helpers;
using SQLServer2MongoDb.Base;
using SQLServer2MongoDb.Settings;
using SQLServer2MongoDb.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using static SQLServer2MongoDb.WebServer.Route;

namespace SQLServer2MongoDb.WebServer
{
    public class Route
    {
        /// <summary>
        /// Carries a caller's redirect_url over to a login page URL so it survives a failed login.
        /// The separator depends on whether the URL already has a query: "/login?e=1" plus
        /// redirect_url "/r" gives "/login?e=1&amp;redirect_url=/r". The value is appended as it
        /// stands, without escaping.
        /// </summary>
        private static string AppendRedirectUrl(string url, Dictionary<string, RequestDataContent> requestData)
        {
            if (requestData.ContainsKey("redirect_url"))
            {
                // The null-conditional operator yields an empty value when the entry holds null
                // data, so the URL still ends in "redirect_url=".
                return url + (url.Contains("?") ? "&" : "?") + "redirect_url=" + requestData["redirect_url"]?.ToString();
            }
            return url;
        }

        /// <summary>
        /// Returns url only when it stays on this server; otherwise it returns fallback. Two forms
        /// pass: a path rooted at a single slash, and an absolute http or https URL whose host and
        /// port equal those of the current request.
        /// </summary>
        private static string GetLocalRedirectUrl(HttpListenerContext context, string url, string fallback)
        {
            // Null, empty, or any control character such as CR or LF sends the caller to the
            // fallback.
            if (string.IsNullOrEmpty(url) || url.Any(char.IsControl))
                return fallback;
            // "/reports/a" passes, and so does "/" alone. "//host/x" and "/\host" fail here
            // because a second slash or backslash after the first is read as the start of a host
            // name.
            if (url.StartsWith("/") && (url.Length == 1 || (url[1] != '/' && url[1] != '\\')))
                return url;
            Uri target;
            if (Uri.TryCreate(url, UriKind.Absolute, out target) &&
                (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps) &&
                string.Equals(target.Authority, context.Request.Url.Authority, StringComparison.OrdinalIgnoreCase))
                return url;
            return fallback;
        }

        /// <summary>
        /// Maps the "e" query value that Auth puts on its redirects to an HTML error line for the
        /// login form: "1" missing user, "2" missing pass, "3" no matching account. Any other
        /// value, including null, gives an empty string, so the form shows no error.
        /// </summary>
        private static string GetErrorMsgHtml(string errIdx)
        {
            if (errIdx == "1")
                return "<div class=\"error\">Username is required</div>";
            if (errIdx == "2")
                return "<div class=\"error\">Password is required</div>";
            if (errIdx == "3")
                return "<div class=\"error\">Username or password incorrect</div>";
            return string.Empty;
        }
        /// <summary>
        /// Handles the login form post. Each failure redirects back to /login with an error code
        /// and the original redirect_url. A success stores a new session and redirects to the
        /// requested local page or to "/".
        /// </summary>
        private static FQHttpResponse Auth(HttpListenerContext context)
        {
            // Only POST is accepted, matching the form's method; a GET to /auth gets 405.
            if (context.Request.HttpMethod != "POST")
                return FQHttpResponse.MethodNotAllowed();
            var requestData = GetRequestData(context);
            // A missing field gives code 1 or 2. A field that is present but blank passes this
            // check and, if no account matches, ends with code 3.
            if (!requestData.ContainsKey("user"))
                return FQHttpResponse.Redirect(AppendRedirectUrl("/login?e=1", requestData));
            if (!requestData.ContainsKey("pass"))
                return FQHttpResponse.Redirect(AppendRedirectUrl("/login?e=2", requestData));
            // Both values are trimmed, so "  bob " matches an account named "bob".
            string username = requestData["user"].ToString().Trim();
            string password = requestData["pass"].ToString().Trim();
            // Accounts are scanned in settings order, and the first one whose username and
            // password both match exactly (case-sensitive) wins.
            foreach (User userData in GeneralSetting.Instance.SettingData.Users)
            {
                if (userData.Username == username && userData.Password == password)
                {
                    // The user's Id is stored as a string; getErrorHTML later looks users up by
                    // comparing Id.ToString() with the session's UserId, so both sides must use
                    // this same conversion.
                    string sid = SessionStore.Create(userData.Id.ToString());

                    // The cookie path "/" makes the browser send sid with every path on this
                    // server. HttpOnly keeps it out of reach of page scripts.
                    Cookie cookie = new Cookie("sid", sid, "/");
                    cookie.HttpOnly = true;
                    context.Response.SetCookie(cookie);

                    if (requestData.ContainsKey("redirect_url"))
                    {
                        // The value is unescaped before the check, so the check sees the decoded
                        // form; anything pointing off this server falls back to "/".
                        return FQHttpResponse.Redirect(GetLocalRedirectUrl(context, Uri.UnescapeDataString(requestData["redirect_url"].ToString()), "/"));
                    }
                    return FQHttpResponse.Redirect("/");
                }
            }
            // Reached only when no account matched both fields.
            return FQHttpResponse.Redirect(AppendRedirectUrl("/login?e=3", requestData));
        }

        /// <summary>
        /// Builds a standalone page that shows errMsg in a centered box. When the request carries a
        /// sid cookie with a live session, it adds a greeting and a logout link that returns the
        /// user to the current path after logout.
        /// </summary>
        private static string getErrorHTML(HttpListenerContext context, string errMsg)
        {
            var requestData = GetRequestData(context);
            // The sid value comes from SessionStore.GetData on the request; with no session found,
            // the greeting block below is left out and s stays empty.
            string sid = SessionStore.GetData(context.Request, "sid");
            var s = string.Empty;
            User u = null;
            var session = SessionStore.Get(sid);
            if (session != null)
            {
                // The user may no longer be in the settings while the session still exists; the
                // greeting then falls back to "Guest" instead of failing.
                u = GeneralSetting.Instance.SettingData.Users.Find(x => x.Id.ToString() == session.UserId);
                s = @"<div class=""center"" style=""margin-top: 20px"">Hello <b>" + (u != null ? u.Username : "Guest") + @"</b> | <a href=""/logout?redirect_url=" + context.Request.Url.AbsolutePath + @""">Logout</a></div>";
            }
            // errMsg and the greeting are inserted into the markup as they stand; the page has no
            // form fields or submit button.
            return @"<!doctype html>
<html lang=""en"">
<head>
  <meta charset=""utf-8"" />
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
  <title>Login | OBDENIX Report</title><link rel=""shortcut icon"" href=""data:image/x-icon;base64,AAABAAEAICAAAAEAIACoEAAAFgAAACgAAAAgAAAAQAAAAAEAIAAAAAAAABAAAIcdAACHHQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB6GhIAexsTBHQSCRRzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxd0EgkUehsTBHkaEgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHgZEAOAJx5zjD0005FFPNaRRTzWkUU81pFFPNaRRTzWkUU81pFFPNaRRTzWkUU81pFFPNaRRTzWkUU81pFFPNaQRDvWkEQ71pBEO9aQRDvWkEQ71ow9NNOAJx5zeRgQA38iGgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAdRMKFYs7MtHHp57/zbKp/8mrov/Jq6P/yauj/8mrov/Jq6L/yauj/8mrov/Jq6L/yauj/8mro//Jq6L/zK+m/9O7sv/TvLP/07yz/9O8s//UvbT/yKif/4w8M9F1EwsVfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgBtBAARnFlQw8+2rf+gYFf/k0lA/5hKOf+YSjn/k0pC/5JGOv+dUDv/kkY6/5NKQv+YSjn/mEo5/5RMQ/+sdWz/2ce+/93Oxf/dzsX/3c7F/97Pxv/TvbT/kEQ713QRCRh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAgCIYAPT58ADXxbyD0ruy/5tYTv+jZl7/umQt/7pkLf+iZ1//nlA6/9N+M/+eUDn/o2Zf/7pkLf+6Yyz/q3Vt/9bCuf/czcT/3c7F/9zOxf/czcT/3c7F/9K8s/+QQzvWdBEJGH4jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB/IxoAPgAABbeLgp/Ptq3/nlxT/6hvZ//EbzH/w28x/6hwaP+jVz//3oo3/6NYQP+qc23/wm0x/8JsMP+0hX3/4dXN/9bBuf/Su7L/1cC2/9zMw//dzsX/0ryz/5BDO9Z0EQkYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgB0EAcXkUU81cmrov+eXVT/qXBn/6NLJv+jSyb/r3p0/6VaQ//diTf/pltE/7F9eP/CbTH/wmwv/72Qi//s4+D/sn94/55dVf+we3P/3s7H/97Ryf/SvLL/kEM61nQRCRh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHQRCBeQRDvWyayj/6BfV//OsKr/v5SP/7+Uj//StbL/pVpD/92JNv+mW0X/sXx3/7pkLP+6Yyv/vZCL//Ls6f/gzcn/2sK+/93IxP/k1ND/5NbR/9rHwP+RRTzWcxAIGH4jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcw8GF5NIP9bVvLf/o2Nc/+bY1P/07+z/9O/s/+bY1v+kWUL/3Yo2/6ZbRP+9kYz/nFFA/5xRQP/Kp6L/7uXi/7WDfP+jY1z/pGVe/6JiW/+1hH3/4c7K/5RKQtZyDgUYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlUpD1trDv/+kZl//5dfT//Ls6f/y7On/5dfU/6FVP//TfTH/olU//+LRzv/n2tf/3cjF/+LQzP/u5uP/6t7b/+bY1f/l19P/5dfT/+nd2v/l1tL/lElB1nIOBRh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSULW4dDM/9W7tv/u5eL/8uzp//Pt6v/q3tv/pmZd/55RPf+mZlz/6d7a//Tv7P+8j4r/kERF/6RnaP+7jIj/3MfC//Lu6//y7Or/8u3q/+XX0/+USUHWcg4FGH4jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcg4EF5RJQdbl1tL/6t/c/+XX0//l19P/5dfT/+XX0//l19P/5dfV/+nd2v/x6uf/8+7r/8eim/+FOmn/i1C6/4M0Wv+PQTn/0bWu//Dp5f/y7On/5dfU/5RJQdZyDgUYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlElC1uHOyv+2hH7/o2Nc/6RlXv+kZV7/pWZf/9W7tv/z7+z/8u3q//Ls6f/z7uv/3MbA/4xDYf+KS6T/hDdd/4hFkP+PRlH/yKed/+bc1v/gz8r/k0hA1nIOBhh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSUHW5NXR/+HOyv/awb3/2sK+/9rCvv/awr7/4dDM/+XX0//l19P/5dfT/+3l4v/r4Nz/m1ZT/4AsQv+OVMH/kmP0/4tPtP+PRE//xaOZ/9S/tv+RRTzVcxAIF34jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcg4EF5RJQtbhzsr/toR+/6NjXP+kZV7/pGVe/6RlXv+jZF3/o2Rd/6NkXf+kZV7/1Lm0//Pu6//UuLP/kUhQ/4tPtP+SY/L/kmPy/4tPtf+PRVD/wp6T/7iLgp8/AAAFfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlElB1uXW0v/p3dr/5dfT/+XX0//l19P/5tjU/+bY1P/l19P/5dfT/+XX0//t5OH/8evo//Lt6v/VurT/kkpV/4tPs/+SY/L/kmPy/4tPtf+QR1H/sYBzha97cACCLSIAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSUHW5dbT//Lt6v/y7On/8+7s/+/o5v/o3Nn/6NzZ/+/o5v/z7uz/8uzp//Hr6P/x6+j/8evo//Lt6v/VurT/kkpV/4tPs/+SY/L/kmPy/4xQtf+CLjzafSAQP38hEwB8IxgAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcg4EF5RJQdbl1tP/8u3q/+/o5f/Or6z/qm1j/6NZRv+jWUb/qm1j/8+wrP/v6OT/8ezp//Hr6P/x6+j/8evo//Lt6v/VurT/kkpV/4tPs/+SY/L/kmLy/4tPtf+BLDrYfSAQP38hEwB8IxgAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlElB1uXX0//w6eb/vI+J/6RQMP/QezL/5pQ7/+aUO//NeDL/lD0o/7uLhv/v6OX/8evo//Hr6P/x6+j/8evo//Lt6v/VurT/kkpV/4tOs/+WafP/qYP1/49Utf+BLDrYfSAQP38hEwB8IxgAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSUHW59nV/8+wrf+jUC//6JY8//enQ//2pkL/9qZC/8hyMf9jP1P/Z0JY/9Gwqv/z7uv/8+3q//Pu6//z7uv/8uzp//Lt6v/VurT/kklV/5JYtP/Wxfv/wqf5/45Stf+BLDrYfSAQP38hEwB8IxgAAAAAAAAAAAB+IxoAcg4EF5RJQdbj08//q25k/9B7M//3p0P/9aVC//amQv/PejT/akJQ/xBw2f8jX7L/oWxp/+zi3//JpqH/vJCL/76Sjf/eysb/8uzp//Lt6v/VurT/kklV/5pktf/bzPz/wKX4/41Qtf+BLDrYfSAQP38hEgB8IxkAAAAAAH4jGgByDgQXlUpC1tzGw/+kW0f/5pQ7//amQv/2pkL/2YU4/4Y1KP8wVp7/Bnfq/w5v2P+DVF7/5tbR/8uppP++k47/wJWQ/+DNyf/07+z/8+7r//Tw7f/Sta7/iDhD/5tltf+7nPj/nnT0/49Utf+BLTvYfSETO34iGAB9JBkAfiMaAHIOBBeVSkLW3MbD/6RaR//mlDv/9qZC//enQ/+/aS//akNL/11TZv9aR2H/T0Np/4pOUP/m1tL/y6qk/76Ujv+/lY//vpON/72RjP+8kIv/yqei/+TU0P+SRTvwfyg25I1Rtf/Hr/n/rYr2/4pMq/+AKCuzfB4FCn4kGgB+IxoAcg4EF5RJQdbj08//q25k/9B7M//3p0P/96dD/8BqL/9QdpP/Lrfv/zim1f9XZnv/pWhh/+zi3//LqKT/vpOO/7+Uj/+/lI//v5SP/76Tjv/LqaT/4tLO/5RKQtV6Gw5WgSw71pVdtf+ZbfX/j1jQ/4EsOM18HQUSfiMaAH4jGgByDgQXlElB1ufZ1f/PsKz/pFAw/+iWPP/5qUP/wWsv/093lf8owf7/Mqzf/25XYf/Qr6r/8Ojl/8upo/++lI7/v5WP/7+Vj/+/lY//vpSO/8uqpP/i0s7/lEpC1nENBBd9IBE9gCs51IdAgP+FN1/3fiQefHoXAAF+IxoAfiMaAHIOBBeUSUHW5dfT//Dp5v+8j4n/o1Aw/9F9M/+3Xyr/VGmB/0CNtf9uVl//vI6J//Do5f/u5uP/yaah/7yQi/+9kYz/vZGM/72RjP+8kIv/yqei/+LRzv+USkLWcg4FGH4hFQB9IREofSETZn0hEk19IhULfSIVAAAAAAB+IxoAcg4EGJRJQdbm2NT/8+7r//Dp5v/PsKz/q25k/5pQQv+OUU3/o29r/9Gwq//w6eb/8u3q//Ls6f/z7uv/8+/s//Pv7P/z7+z/8+7s//Pu6//07+z/5tjU/5RKQtdyDgUYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgBzEAcVj0E50di/u//m2NT/5dfT/+fZ1v/j09D/3MbC/9zGwv/k08//59nW/+XX0//l19P/5dfT/+XX0//l19P/5dfT/+XX0//q39z/8ern/+nd2v/Xv7v/j0E50XMQBxV+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfSMaAHYXDQOBJx9zj0E505RKQtaUSkLWlEpC1pRKQtaVS0PWlUtD1pRKQtaUSkLWlEpC1pRKQtaUSkLWlEpC1pRKQtaUSkLWk0lB1611b7Xn2taGomJbw49AONSBJx9zdhcNA30jGgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAeRoQAHkbEgRzEAYUcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXawoCDScAAAFsCwIRcxAGFXobEgR5GhAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA/////8AAAP+AAAB/gAAAf4AAAH/AAAB/gAAAf4AAAH+AAAB/gAAAf4AAAH+AAAB/gAAAf4AAAH+AAAB/gAAAf4AAAP+AAAB/gAAAP4AAAB+AAAAPgAAAB4AAAAOAAAABgAAAAYAAAAGAAABDgAAAf4AAAH+AAAB/wAAA//////8="" />
  <style>
    body{font-family:system-ui,-apple-system,Segoe UI,Roboto,Helvetica,Arial,sans-serif;margin:0;background:#f5f6f8}
    .wrap{min-height:100vh;display:flex;align-items:center;justify-content:center;flex-direction: column}
    form{background:#fff;padding:24px 20px;border-radius:12px;box-shadow:0 6px 20px rgba(0,0,0,.08);width:100%;max-width:360px;margin-top:-50px}
    h1{margin:0 0 16px;font-size:20px}
    label{display:block;font-size:14px;margin:12px 0 6px}
    input{width:100%;box-sizing:border-box;padding:10px 12px;border:1px solid #d6d8dc;border-radius:8px;font-size:14px}
    button{margin-top:16px;width:100%;padding:10px 12px;border:0;border-radius:8px;font-weight:600;font-size:15px;cursor:pointer;background:#2f6fed;color:#fff}
    button:active{transform:translateY(1px)}
    .note{margin-top:10px;color:#6b7280;font-size:12px}.center{ text-align:center; }
  </style>
</head>
<body>
  <div class=""wrap"">
   <form><div class=""center"">" + errMsg + "</div></form>" + s +
  @" </div>
</body>
</html>
";
        }

        /// <summary>
        /// Wraps the error page in a 200 response, so callers see the message page with an OK
        /// status.
        /// </summary>
        private static FQHttpResponse Error(HttpListenerContext context, string errMsg)
        {
            return FQHttpResponse.Ok(getErrorHTML(context, errMsg));
        }

        /// <summary>
        /// Renders the login form for GET requests. redirectUrl, when given, wins over any
        /// redirect_url in the request. Either one is HTML-encoded into a hidden field so Auth
        /// receives it with the posted credentials.
        /// </summary>
        private static FQHttpResponse Login(HttpListenerContext context, string redirectUrl = null)
        {
            if (context.Request.HttpMethod != "GET")
                return FQHttpResponse.MethodNotAllowed();
            var requestData = GetRequestData(context);
            // Example: Process passes the report path "/sales", giving a hidden field with value
            // "/sales". With neither source present, no hidden field is written and a successful
            // login goes to "/".
            string _hidden_redirect_url = ((requestData.ContainsKey("redirect_url") || redirectUrl != null) ? "<input type=\"hidden\" name=\"redirect_url\" value=\"" + WebUtility.HtmlEncode(redirectUrl != null ? redirectUrl : requestData["redirect_url"].ToString()) + "\" />" : "");
            // The "e" value set by Auth selects one of the messages from GetErrorMsgHtml.
            string errMsgHtml = requestData.ContainsKey("e") ? GetErrorMsgHtml(requestData["e"].ToString()) : "";
            // The form posts user and pass to /auth; the error line and hidden field sit between
            // the heading and the inputs.
            return FQHttpResponse.Ok(@"<!doctype html>
<html lang=""en"">
<head>
  <meta charset=""utf-8"" />
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
  <title>Login | OBDENIX Report</title><link rel=""shortcut icon"" href=""data:image/x-icon;base64,AAABAAEAICAAAAEAIACoEAAAFgAAACgAAAAgAAAAQAAAAAEAIAAAAAAAABAAAIcdAACHHQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB6GhIAexsTBHQSCRRzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxdzEAcXcxAHF3MQBxd0EgkUehsTBHkaEgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHgZEAOAJx5zjD0005FFPNaRRTzWkUU81pFFPNaRRTzWkUU81pFFPNaRRTzWkUU81pFFPNaRRTzWkUU81pFFPNaQRDvWkEQ71pBEO9aQRDvWkEQ71ow9NNOAJx5zeRgQA38iGgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAdRMKFYs7MtHHp57/zbKp/8mrov/Jq6P/yauj/8mrov/Jq6L/yauj/8mrov/Jq6L/yauj/8mro//Jq6L/zK+m/9O7sv/TvLP/07yz/9O8s//UvbT/yKif/4w8M9F1EwsVfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgBtBAARnFlQw8+2rf+gYFf/k0lA/5hKOf+YSjn/k0pC/5JGOv+dUDv/kkY6/5NKQv+YSjn/mEo5/5RMQ/+sdWz/2ce+/93Oxf/dzsX/3c7F/97Pxv/TvbT/kEQ713QRCRh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAgCIYAPT58ADXxbyD0ruy/5tYTv+jZl7/umQt/7pkLf+iZ1//nlA6/9N+M/+eUDn/o2Zf/7pkLf+6Yyz/q3Vt/9bCuf/czcT/3c7F/9zOxf/czcT/3c7F/9K8s/+QQzvWdBEJGH4jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB/IxoAPgAABbeLgp/Ptq3/nlxT/6hvZ//EbzH/w28x/6hwaP+jVz//3oo3/6NYQP+qc23/wm0x/8JsMP+0hX3/4dXN/9bBuf/Su7L/1cC2/9zMw//dzsX/0ryz/5BDO9Z0EQkYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgB0EAcXkUU81cmrov+eXVT/qXBn/6NLJv+jSyb/r3p0/6VaQ//diTf/pltE/7F9eP/CbTH/wmwv/72Qi//s4+D/sn94/55dVf+we3P/3s7H/97Ryf/SvLL/kEM61nQRCRh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHQRCBeQRDvWyayj/6BfV//OsKr/v5SP/7+Uj//StbL/pVpD/92JNv+mW0X/sXx3/7pkLP+6Yyv/vZCL//Ls6f/gzcn/2sK+/93IxP/k1ND/5NbR/9rHwP+RRTzWcxAIGH4jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcw8GF5NIP9bVvLf/o2Nc/+bY1P/07+z/9O/s/+bY1v+kWUL/3Yo2/6ZbRP+9kYz/nFFA/5xRQP/Kp6L/7uXi/7WDfP+jY1z/pGVe/6JiW/+1hH3/4c7K/5RKQtZyDgUYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlUpD1trDv/+kZl//5dfT//Ls6f/y7On/5dfU/6FVP//TfTH/olU//+LRzv/n2tf/3cjF/+LQzP/u5uP/6t7b/+bY1f/l19P/5dfT/+nd2v/l1tL/lElB1nIOBRh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSULW4dDM/9W7tv/u5eL/8uzp//Pt6v/q3tv/pmZd/55RPf+mZlz/6d7a//Tv7P+8j4r/kERF/6RnaP+7jIj/3MfC//Lu6//y7Or/8u3q/+XX0/+USUHWcg4FGH4jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcg4EF5RJQdbl1tL/6t/c/+XX0//l19P/5dfT/+XX0//l19P/5dfV/+nd2v/x6uf/8+7r/8eim/+FOmn/i1C6/4M0Wv+PQTn/0bWu//Dp5f/y7On/5dfU/5RJQdZyDgUYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlElC1uHOyv+2hH7/o2Nc/6RlXv+kZV7/pWZf/9W7tv/z7+z/8u3q//Ls6f/z7uv/3MbA/4xDYf+KS6T/hDdd/4hFkP+PRlH/yKed/+bc1v/gz8r/k0hA1nIOBhh+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSUHW5NXR/+HOyv/awb3/2sK+/9rCvv/awr7/4dDM/+XX0//l19P/5dfT/+3l4v/r4Nz/m1ZT/4AsQv+OVMH/kmP0/4tPtP+PRE//xaOZ/9S/tv+RRTzVcxAIF34jGwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcg4EF5RJQtbhzsr/toR+/6NjXP+kZV7/pGVe/6RlXv+jZF3/o2Rd/6NkXf+kZV7/1Lm0//Pu6//UuLP/kUhQ/4tPtP+SY/L/kmPy/4tPtf+PRVD/wp6T/7iLgp8/AAAFfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlElB1uXW0v/p3dr/5dfT/+XX0//l19P/5tjU/+bY1P/l19P/5dfT/+XX0//t5OH/8evo//Lt6v/VurT/kkpV/4tPs/+SY/L/kmPy/4tPtf+QR1H/sYBzha97cACCLSIAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSUHW5dbT//Lt6v/y7On/8+7s/+/o5v/o3Nn/6NzZ/+/o5v/z7uz/8uzp//Hr6P/x6+j/8evo//Lt6v/VurT/kkpV/4tPs/+SY/L/kmPy/4xQtf+CLjzafSAQP38hEwB8IxgAAAAAAAAAAAAAAAAAAAAAAAAAAAB+IxoAcg4EF5RJQdbl1tP/8u3q/+/o5f/Or6z/qm1j/6NZRv+jWUb/qm1j/8+wrP/v6OT/8ezp//Hr6P/x6+j/8evo//Lt6v/VurT/kkpV/4tPs/+SY/L/kmLy/4tPtf+BLDrYfSAQP38hEwB8IxgAAAAAAAAAAAAAAAAAAAAAAH4jGgByDgQXlElB1uXX0//w6eb/vI+J/6RQMP/QezL/5pQ7/+aUO//NeDL/lD0o/7uLhv/v6OX/8evo//Hr6P/x6+j/8evo//Lt6v/VurT/kkpV/4tOs/+WafP/qYP1/49Utf+BLDrYfSAQP38hEwB8IxgAAAAAAAAAAAAAAAAAfiMaAHIOBBeUSUHW59nV/8+wrf+jUC//6JY8//enQ//2pkL/9qZC/8hyMf9jP1P/Z0JY/9Gwqv/z7uv/8+3q//Pu6//z7uv/8uzp//Lt6v/VurT/kklV/5JYtP/Wxfv/wqf5/45Stf+BLDrYfSAQP38hEwB8IxgAAAAAAAAAAAB+IxoAcg4EF5RJQdbj08//q25k/9B7M//3p0P/9aVC//amQv/PejT/akJQ/xBw2f8jX7L/oWxp/+zi3//JpqH/vJCL/76Sjf/eysb/8uzp//Lt6v/VurT/kklV/5pktf/bzPz/wKX4/41Qtf+BLDrYfSAQP38hEgB8IxkAAAAAAH4jGgByDgQXlUpC1tzGw/+kW0f/5pQ7//amQv/2pkL/2YU4/4Y1KP8wVp7/Bnfq/w5v2P+DVF7/5tbR/8uppP++k47/wJWQ/+DNyf/07+z/8+7r//Tw7f/Sta7/iDhD/5tltf+7nPj/nnT0/49Utf+BLTvYfSETO34iGAB9JBkAfiMaAHIOBBeVSkLW3MbD/6RaR//mlDv/9qZC//enQ/+/aS//akNL/11TZv9aR2H/T0Np/4pOUP/m1tL/y6qk/76Ujv+/lY//vpON/72RjP+8kIv/yqei/+TU0P+SRTvwfyg25I1Rtf/Hr/n/rYr2/4pMq/+AKCuzfB4FCn4kGgB+IxoAcg4EF5RJQdbj08//q25k/9B7M//3p0P/96dD/8BqL/9QdpP/Lrfv/zim1f9XZnv/pWhh/+zi3//LqKT/vpOO/7+Uj/+/lI//v5SP/76Tjv/LqaT/4tLO/5RKQtV6Gw5WgSw71pVdtf+ZbfX/j1jQ/4EsOM18HQUSfiMaAH4jGgByDgQXlElB1ufZ1f/PsKz/pFAw/+iWPP/5qUP/wWsv/093lf8owf7/Mqzf/25XYf/Qr6r/8Ojl/8upo/++lI7/v5WP/7+Vj/+/lY//vpSO/8uqpP/i0s7/lEpC1nENBBd9IBE9gCs51IdAgP+FN1/3fiQefHoXAAF+IxoAfiMaAHIOBBeUSUHW5dfT//Dp5v+8j4n/o1Aw/9F9M/+3Xyr/VGmB/0CNtf9uVl//vI6J//Do5f/u5uP/yaah/7yQi/+9kYz/vZGM/72RjP+8kIv/yqei/+LRzv+USkLWcg4FGH4hFQB9IREofSETZn0hEk19IhULfSIVAAAAAAB+IxoAcg4EGJRJQdbm2NT/8+7r//Dp5v/PsKz/q25k/5pQQv+OUU3/o29r/9Gwq//w6eb/8u3q//Ls6f/z7uv/8+/s//Pv7P/z7+z/8+7s//Pu6//07+z/5tjU/5RKQtdyDgUYfiMbAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH4jGgBzEAcVj0E50di/u//m2NT/5dfT/+fZ1v/j09D/3MbC/9zGwv/k08//59nW/+XX0//l19P/5dfT/+XX0//l19P/5dfT/+XX0//q39z/8ern/+nd2v/Xv7v/j0E50XMQBxV+IxsAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAfSMaAHYXDQOBJx9zj0E505RKQtaUSkLWlEpC1pRKQtaVS0PWlUtD1pRKQtaUSkLWlEpC1pRKQtaUSkLWlEpC1pRKQtaUSkLWk0lB1611b7Xn2taGomJbw49AONSBJx9zdhcNA30jGgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAeRoQAHkbEgRzEAYUcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXcQ0DF3ENAxdxDQMXawoCDScAAAFsCwIRcxAGFXobEgR5GhAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA/////8AAAP+AAAB/gAAAf4AAAH/AAAB/gAAAf4AAAH+AAAB/gAAAf4AAAH+AAAB/gAAAf4AAAH+AAAB/gAAAf4AAAP+AAAB/gAAAP4AAAB+AAAAPgAAAB4AAAAOAAAABgAAAAYAAAAGAAABDgAAAf4AAAH+AAAB/wAAA//////8="" />
  <style>
    body{font-family:system-ui,-apple-system,Segoe UI,Roboto,Helvetica,Arial,sans-serif;margin:0;background:#f5f6f8}
    .wrap{min-height:100vh;display:flex;align-items:center;justify-content:center}
    form{background:#fff;padding:24px 20px;border-radius:12px;box-shadow:0 6px 20px rgba(0,0,0,.08);width:100%;max-width:360px;margin-top:-50px}
    h1{margin:0 0 16px;font-size:20px}
    label{display:block;font-size:14px;margin:12px 0 6px}
    input{width:100%;box-sizing:border-box;padding:10px 12px;border:1px solid #d6d8dc;border-radius:8px;font-size:14px}
    button{margin-top:16px;width:100%;padding:10px 12px;border:0;border-radius:8px;font-weight:600;font-size:15px;cursor:pointer;background:#2f6fed;color:#fff}
    button:active{transform:translateY(1px)}
    .note{margin-top:10px;color:#6b7280;font-size:12px}.error{ color:red; }
  </style>
</head>
<body>
  <div class=""wrap"">
    <form action=""/auth"" method=""post"" autocomplete=""on"">
      <h1>Login</h1>

" +
        errMsgHtml +
        _hidden_redirect_url +
      @"      <label for=""user"">Username</label>
      <input id=""user"" name=""user"" type=""text"" required autofocus autocomplete=""username"" />

      <label for=""pass"">Password</label>
      <input id=""pass"" name=""pass"" type=""password"" required autocomplete=""current-password"" />

    <button type=""submit"">Login</button>
    </form>
  </div>
</body>
</html>
");
        }

        /// <summary>
        /// Dispatches one request and returns the response for the caller to send. The order of
        /// checks matters: /download is matched exactly before anything else, and report URLs are
        /// checked before the login prefixes, so a report registered under a path such as
        /// "/login/x" would shadow the login page.
        /// </summary>
        public static FQHttpResponse Process(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            if (path == "/download")
            {
                return DownloadReportFile(context);
            }
            // A non-null result means the path belongs to a configured report query; its Query
            // carries the authentication check and the ViewUri that tells a data POST apart from a
            // page view.
            var queryViewModel = ReportService.ContainsUrl(path);
            if (queryViewModel != null)
            {
                var requestData = GetRequestData(context);
                string redirectUrl;
                // IsAuthen may return a message or URL in redirectUrl; which of these it returns
                // is up to the query.
                if (!queryViewModel.Query.IsAuthen(requestData, context, out redirectUrl))
                {
                    // A POST to the report's ViewUri gets a 401 instead of an HTML page, with the
                    // message from IsAuthen when there is one.
                    if (context.Request.HttpMethod == "POST" && path == queryViewModel.Query.ViewUri)
                    {
                        return FQHttpResponse.Unauthorized(redirectUrl ?? "Authentication is required");
                    }
                    // A non-null redirectUrl is shown as the message text of the error page rather
                    // than followed as a link.
                    if (redirectUrl != null)
                        return Error(context, redirectUrl);
                    // With no message, the login form is shown and the current path is passed
                    // along so that a successful login returns here.
                    return Login(context, path);
                }
                // ReportService.Load builds the response from the path, the query and the merged
                // request values.
                var response = ReportService.Load(path, queryViewModel, requestData);
                // All four conditions must hold: a POST to ViewUri that succeeded with a PDF body.
                // Anything else, such as HTML or JSON output or an error status, is returned
                // unchanged.
                if (
                    context.Request.HttpMethod == "POST" &&
                    path == queryViewModel.Query.ViewUri &&
                    response.StatusCode == HttpStatusCode.OK &&
                    response.ContentType == "application/pdf"
                )
                {
                    // The PDF bytes are saved under a name tied to the query Id;
                    // DownloadReportFile later uses that Id to find the query again and repeat its
                    // authentication check.
                    var downloadFileName = ReportFileHelper.Save(queryViewModel.Query.Id, response.Data);
                    // The link is absolute, built from the request's scheme, host and port, with
                    // the file name escaped for use in a query string.
                    var redirectUrl2 = context.Request.Url.GetLeftPart(UriPartial.Authority) + "/download?file=" + Uri.EscapeDataString(downloadFileName);
                    RequestDataContent requestApiKey;
                    // For a query that requires authentication, the caller's api_key is copied
                    // into the link so the later GET to /download can pass the same IsAuthen check
                    // without a form post.
                    if (queryViewModel.Query.Authentication && requestData.TryGetValue("api_key", out requestApiKey))
                    {
                        redirectUrl2 += "&api_key=" + Uri.EscapeDataString(requestApiKey.ToString().Trim());
                    }
                    // The client receives {"url": "..."} and fetches the PDF from that link in a
                    // second request.
                    return FQHttpResponse.Json(new { url = redirectUrl2 });
                }
                else
                {
                    return response;
                }
            }


            // These are prefix matches, so "/login" and "/loginpage" both reach the login form,
            // and "/logout/x" also logs out.
            if (path.StartsWith("/login"))
                return Login(context);
            else if (path.StartsWith("/auth"))
                return Auth(context);
            else if (path.StartsWith("/logout"))
            {
                // The session id is read the same way as in getErrorHTML, and that session is
                // dropped from the store.
                string sid = SessionStore.GetData(context.Request, "sid");
                SessionStore.Remove(sid);

                // A cookie with the same name and path but an expiry one day in the past makes the
                // browser delete sid.
                Cookie cookie = new Cookie("sid", "", "/");
                cookie.Expires = DateTime.UtcNow.AddDays(-1);
                cookie.HttpOnly = true;
                context.Response.SetCookie(cookie);
                var requestData = GetRequestData(context);
                if (requestData.ContainsKey("redirect_url"))
                {
                    // The redirect goes only to a local target; anything else falls back to the
                    // login page.
                    return FQHttpResponse.Redirect(GetLocalRedirectUrl(context, Uri.UnescapeDataString(requestData["redirect_url"].ToString()), "/login"));
                }
                return FQHttpResponse.Redirect("/login");
            }
            else if (path.StartsWith("/"))
                return FQHttpResponse.Ok("Welcome to https://www.vendor.example");
            // Reached only for a path that does not start with a slash; every other unmatched path
            // takes the welcome branch above.
            return FQHttpResponse.NotFound();
        }

        /// <summary>
        /// Serves a PDF saved by Process. It resolves the "file" value to a stored file and its
        /// query, then applies that query's authentication check again before answering.
        /// </summary>
        private static FQHttpResponse DownloadReportFile(HttpListenerContext context)
        {
            // Only GET is accepted, since the link from Process is meant to be fetched directly.
            if (context.Request.HttpMethod != "GET")
                return FQHttpResponse.MethodNotAllowed();

            var requestData = GetRequestData(context);
            if (!requestData.TryGetValue("file", out var fileRequestData))
            {
                return FQHttpResponse.BadRequest("file is required");
            }
            Guid queryId;
            string outFileName;
            // TryGetFile turns the requested name into the owning query Id and the stored file
            // name; an unknown name gives 404.
            if (!ReportFileHelper.TryGetFile(fileRequestData.ToString(), out queryId, out outFileName))
            {
                return FQHttpResponse.NotFound();
            }
            // The query is looked up again so that a file whose query is no longer in the layout
            // also gives 404.
            var queryViewModel = Global.LayoutViewModel.FindQueryById(queryId);
            if (queryViewModel == null)
            {
                return FQHttpResponse.NotFound();
            }
            string redirectUrl;
            // The same request values, including any api_key that Process put on the link, go to
            // IsAuthen.
            if (!queryViewModel.Query.IsAuthen(requestData, context, out redirectUrl))
            {
                return FQHttpResponse.Unauthorized(redirectUrl ?? "Authentication is required");
            }
            // The response carries only the resolved file name and the PDF content type; no file
            // bytes are read in this method.
            var respone = new FQHttpResponse(HttpStatusCode.OK)
            {
                FileName = outFileName,
                ContentType = "application/pdf",
            };
            return respone;
        }

        /// <summary>
        /// Holds one request value as a string, a bool flag or raw multipart bytes, and gives a
        /// common string view of all three.
        /// </summary>
        public class RequestDataContent
        {
            public object Data { get; set; }

            public RequestDataContent(object data)
            {
                Data = data;
            }

            /// <summary>
            /// null stays null, bytes are decoded as UTF-8, and other values use their own
            /// ToString, so a bare form flag stored as true reads as "True".
            /// </summary>
            public override string ToString()
            {
                if (Data == null)
                    return null;
                else if (Data is byte[])
                    return System.Text.Encoding.UTF8.GetString((byte[])Data);
                return Data.ToString();
            }
        }
        /// <summary>
        /// Builds one dictionary of request values from three sources in a fixed order: multipart
        /// parts, then the POST body as JSON or form fields, then query string keys not already
        /// present. Example: POST body "user=bob" with query "?user=x&amp;e=1" yields user "bob"
        /// and e "1". A key already present when the body is parsed makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public static Dictionary<string, RequestDataContent> GetRequestData(HttpListenerContext context)
        {
            var retVal = new Dictionary<string, RequestDataContent>();
            // For multipart requests this reads the whole input stream.
            var filesData = GetFilesData(context);
            foreach (var item in filesData)
            {
                retVal.Add(item.Key, item.Value);
            }
            filesData.Clear();
            // The body is read fully as text in the request's declared encoding.
            if (context.Request.HttpMethod == "POST")
            {
                string postData;
                using (System.IO.StreamReader reader = new System.IO.StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    postData = reader.ReadToEnd();
                }
                if (!string.IsNullOrWhiteSpace(postData))
                {
                    // Only an exact content type matches, compared in lower case; a value with
                    // parameters such as "application/json; charset=utf-8" takes neither this
                    // branch nor the form branch, and its body is ignored.
                    if (context.Request.ContentType.ToLower() == "application/json")
                    {
                        // The JSON must be a flat object with string values, such as
                        // {"user":"bob"}; nested objects or arrays fail to deserialize and the
                        // exception propagates to the caller.
                        var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(postData);
                        foreach (var item in data)
                        {
                            retVal.Add(item.Key, new RequestDataContent(item.Value));
                        }
                    }
                    if (context.Request.ContentType.ToLower() == "application/x-www-form-urlencoded")
                    {
                        // Fields are split on '&' and then on the first '=' only, so "a=x=y" gives
                        // a = "x=y". Names and values are URL-decoded and then trimmed, so
                        // "q=%20a+b" gives q = "a b".
                        var datas = postData.Split('&');
                        foreach (var item in datas)
                        {
                            var itemInfo = item.Split(new[] { '=' }, 2);
                            // A field with no '=' at all, such as "remember", is stored as the
                            // flag true; "remember=" instead stores an empty string.
                            if (itemInfo.Length == 1)
                            {
                                retVal.Add(WebUtility.UrlDecode(itemInfo[0]).Trim(), new RequestDataContent(true));
                            }
                            else
                            {
                                retVal.Add(WebUtility.UrlDecode(itemInfo[0]).Trim(), new RequestDataContent(WebUtility.UrlDecode(itemInfo[1]).Trim()));
                            }
                        }
                    }
                }
            }
            // Query values fill in only keys the body did not supply, so a body value always wins
            // over a query value of the same name.
            foreach (var key in context.Request.QueryString.AllKeys)
            {
                if (!retVal.ContainsKey(key))
                {
                    retVal.Add(key, new RequestDataContent(context.Request.QueryString[key]));
                }
            }
            return retVal;
        }
        /// <summary>
        /// Returns multipart parts by field name, each holding its body bytes. Any other content
        /// type or method gives an empty dictionary without touching the stream.
        /// </summary>
        public static Dictionary<string, RequestDataContent> GetFilesData(HttpListenerContext context)
        {
            var retval = new Dictionary<string, RequestDataContent>();
            if (context.Request.HttpMethod == "POST" && context.Request.ContentType != null && context.Request.ContentType.StartsWith("multipart/form-data"))
                ParseFiles(context, retval);
            return retval;
        }

        // byte[] for "--"
        private static readonly byte[] _twoHyphens = Encoding.UTF8.GetBytes("--");

        /// <summary>
        /// Splits a multipart/form-data body into parts by searching for the boundary in the raw
        /// bytes. Each part's header block is skipped and its body bytes are stored under its form
        /// field name. The whole body is buffered in memory first, so the size of the request sets
        /// the memory used.
        /// </summary>
        private static void ParseFiles(HttpListenerContext _ctx, Dictionary<string, RequestDataContent> queryParams)
        {
            // Without a boundary parameter the body is left unread and no parts are added.
            string boundary = GetBoundaryFromContentType(_ctx.Request.ContentType);
            if (boundary == null)
            {
                return;
            }
            // boundaryBytes holds the boundary without its leading "--", so a search finds it two
            // bytes into each "--boundary" line.
            byte[] boundaryBytes = Encoding.UTF8.GetBytes(boundary);
            // A part ends at CRLF followed by "--" and the boundary; the CRLF belongs to the
            // delimiter, not to the part's data.
            byte[] endBoundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary);
            byte[] eolBytes = Encoding.UTF8.GetBytes("\r\n\r\n");

            // The using block disposes the request's input stream once it has been read.
            using (var inputStream = _ctx.Request.InputStream)
            {
                const int bufferSize = 4096;
                byte[] buffer = new byte[bufferSize];
                int bytesRead;
                using (var ms = new System.IO.MemoryStream())
                {
                    while ((bytesRead = inputStream.Read(buffer, 0, bufferSize)) > 0)
                    {
                        ms.Write(buffer, 0, bytesRead);
                    }
                    var data = ms.ToArray();
                    // tim vung bat dau boudary
                    var startBoudaryIndex = IndexOf(data, boundaryBytes);
                    // Trace with boundary "XyZ" and body "--XyZ\r\nContent-Disposition: form-data;
                    // name=\"a\"\r\n\r\nhi\r\n--XyZ--": the start is found at 2, and the end
                    // delimiter at the CRLF after "hi". The part between them starts with CRLF and
                    // the headers and ends with "hi".
                    while (startBoudaryIndex >= 0)
                    {
                        // tim vi tri ket thuc cua vung boudary
                        var endBoudaryIndex = IndexOf(data, endBoundaryBytes, startBoudaryIndex + boundaryBytes.Length);
                        // The closing "--XyZ--" has no further delimiter after it, so the search
                        // fails and the loop stops there.
                        if (endBoudaryIndex < 0)
                            break;
                        // The part starts right after the boundary text and runs up to, but not
                        // including, the CRLF of the next delimiter.
                        byte[] section = new byte[endBoudaryIndex - startBoudaryIndex - boundaryBytes.Length];
                        Buffer.BlockCopy(data, startBoudaryIndex + boundaryBytes.Length, section, 0, section.Length);
                        // Index 2 skips the CRLF that follows the boundary.
                        // GetFieldNameFromSection moves it to the first byte after the blank line
                        // that ends the headers, when a name is found.
                        var keyIndex = 2;
                        var keyName = GetFieldNameFromSection(section, ref keyIndex);
                        // Everything from the body start to the end of the part is kept as raw
                        // bytes, so file and text fields alike are stored as byte arrays; "hi" in
                        // the trace becomes two bytes.
                        byte[] fileData = GetFileDataFromSection(section, keyIndex, section.Length - keyIndex);
                        queryParams.Add(keyName, new RequestDataContent(fileData));
                        // The search restarts at the delimiter just found, whose boundary text
                        // lies four bytes further on, so the next part begins where this one
                        // ended.
                        startBoudaryIndex = IndexOf(data, boundaryBytes, endBoudaryIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the boundary parameter among the semicolon-separated parts of a Content-Type.
        /// Example: "multipart/form-data; boundary=\"abc\"" gives "abc", with surrounding quotes
        /// removed. Returns null when no part starts with "boundary=".
        /// </summary>
        private static string GetBoundaryFromContentType(string contentType)
        {
            if (contentType == null)
            {
                return null;
            }
            string[] parts = contentType.Split(';');
            foreach (string part in parts)
            {
                if (part.Trim().StartsWith("boundary="))
                {
                    return part.Trim().Substring("boundary=".Length).Trim('"');
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the first position at or after startIndex where searchArray occurs in inputArray,
        /// by comparing byte for byte at each position. Example: input {1,2,3,2,3}, search {2,3},
        /// start 2 returns 3. It returns -1 when no match exists, including when searchArray is
        /// longer than what remains.
        /// </summary>
        public static int IndexOf(byte[] inputArray, byte[] searchArray, int startIndex = 0)
        {
            // The upper bound keeps i + j inside inputArray for every j, so no comparison reads
            // past the end.
            for (int i = startIndex; i < inputArray.Length - searchArray.Length + 1; i++)
            {
                bool b = true;
                for (int j = 0; j < searchArray.Length; j++)
                {
                    if (inputArray[i + j] != searchArray[j])
                    {
                        b = false;
                        break;
                    }
                }
                if (b)
                    return i;
            }
            return -1; // Not found
        }

        /// <summary>
        /// Same search as IndexOf, but returns the position just after the match. Example: input
        /// {1,2,3,2,3}, search {2,3}, start 2 finds the match at 3 and returns 5; no match gives
        /// -1.
        /// </summary>
        public static int EndIndexOf(byte[] inputArray, byte[] searchArray, int startIndex = 0)
        {
            for (int i = startIndex; i < inputArray.Length - searchArray.Length + 1; i++)
            {
                bool b = true;
                for (int j = 0; j < searchArray.Length; j++)
                {
                    if (inputArray[i + j] != searchArray[j])
                    {
                        b = false;
                        break;
                    }
                }
                if (b)
                    return i + searchArray.Length;
            }
            return -1; // Not found
        }

        /// <summary>
        /// Reads the form field name from a part's headers and, when one is found, sets lastIndex
        /// to the first byte of the part's body. Example: headers containing name="a" followed by
        /// CRLF CRLF give "a". The field name is found in the decoded text, but the body start is
        /// found in the bytes, so it stays correct even when the headers contain multi-byte UTF-8
        /// characters.
        /// </summary>
        public static string GetFieldNameFromSection(byte[] section, ref int lastIndex)
        {
            string fieldName = null;
            string sectionString = Encoding.UTF8.GetString(section);
            // The first name=" in the text is used, which is the name parameter of
            // Content-Disposition when that header comes first.
            int nameStartIndex = sectionString.IndexOf("name=\"");
            if (nameStartIndex >= 0)
            {
                nameStartIndex += "name=\"".Length;
                int nameEndIndex = sectionString.IndexOf("\"", nameStartIndex);

                // An empty name, as in name="", fails this test; the method then returns null and
                // leaves lastIndex unchanged.
                if (nameEndIndex > nameStartIndex)
                {
                    // Adding 4 skips the CRLF CRLF itself. If that sequence is missing, IndexOf
                    // returns -1 and lastIndex becomes 3.
                    lastIndex = IndexOf(section, Encoding.UTF8.GetBytes("\r\n\r\n")) + 4;
                    fieldName = sectionString.Substring(nameStartIndex, nameEndIndex - nameStartIndex);
                }
            }
            return fieldName;
        }
        /// <summary>
        /// Same name lookup as the overload above, without working out where the body starts.
        /// </summary>
        public static string GetFieldNameFromSection(byte[] section)
        {
            string fieldName = null;
            string sectionString = Encoding.UTF8.GetString(section);
            int nameStartIndex = sectionString.IndexOf("name=\"");
            if (nameStartIndex >= 0)
            {
                nameStartIndex += "name=\"".Length;
                int nameEndIndex = sectionString.IndexOf("\"", nameStartIndex);

                if (nameEndIndex > nameStartIndex)
                {
                    fieldName = sectionString.Substring(nameStartIndex, nameEndIndex - nameStartIndex);
                }
            }
            return fieldName;
        }
        /// <summary>
        /// Gets the boundary as UTF-8 bytes using the throwing variant of the boundary lookup
        /// below.
        /// </summary>
        private static byte[] GetBoundaryBytes(string contentType)
        {
            string boundary = GetBoundaryFromContentType2(contentType);
            return Encoding.UTF8.GetBytes(boundary);
        }
        /// <summary>
        /// Unlike GetBoundaryFromContentType, this throws ArgumentException when no part of the
        /// header starts with "boundary=", and it expects contentType to be non-null.
        /// </summary>
        private static string GetBoundaryFromContentType2(string contentType)
        {
            string boundary = contentType.Split(';').FirstOrDefault(x => x.Trim().StartsWith("boundary="));

            if (boundary == null)
            {
                throw new ArgumentException("The specified content type does not contain a boundary.");
            }

            return boundary.Substring("boundary=".Length).Trim('\"');
        }
        /// <summary>
        /// Copies length bytes starting at start into a new array. Both must stay within section,
        /// or Buffer.BlockCopy throws.
        /// </summary>
        public static byte[] GetFileDataFromSection(byte[] section, int start, int length)
        {
            byte[] fileData = new byte[length];
            Buffer.BlockCopy(section, start, fileData, 0, length);
            return fileData;
        }
    }
}
