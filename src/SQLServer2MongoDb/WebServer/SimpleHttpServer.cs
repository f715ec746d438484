/*
 * Runs a small HTTP server on HttpListener, with an in-memory session store that is saved to a
 * JSON file next to the executable. Start stops any running listener and then starts a new one; if
 * startup fails, a background thread retries every five seconds. Each request gets CORS headers
 * and is passed to the overridable ProcessRequest. The FQHttpResponse it returns is then written
 * out as a byte body, a byte range, a streamed file or a redirect. SessionStore is shared by all
 * server instances: ids map to a user and a sliding UTC expiry, and a timer removes expired
 * entries.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SQLServer2MongoDb.WebServer {

  /// <summary>
  /// One logged-in user's entry; ExpiresAt is always compared against DateTime.UtcNow, so it must
  /// stay in UTC.
  /// </summary>
  internal class Session {
    public string UserId { get; set; }
    public DateTime ExpiresAt { get; set; } // UTC
  }

  /// <summary>
  /// Quản lý session in-memory (thread-safe)
  /// </summary>
  internal static class SessionStore {
    /// <summary>
    /// Keyed by the random session id from Create; request threads and the cleanup timer read and
    /// write it concurrently.
    /// </summary>
    public static readonly ConcurrentDictionary<string, Session> Sessions =
       new ConcurrentDictionary<string, Session>();

    /// <summary>
    /// Applies both to new sessions and to every successful Get, which pushes expiry this far past
    /// the current time; changing it affects only expiries set after the change.
    /// </summary>
    public static TimeSpan SessionTtl = TimeSpan.FromMinutes(60);
    private static readonly string StorePath =
      Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sessions.json");
    /// <summary>
    /// Serializes file reads and writes between SaveSessions and LoadSessions; it does not guard
    /// the dictionary itself.
    /// </summary>
    private static readonly object _ioLock = new object();

    /// <summary>
    /// Rewrites the whole file on each call, and Create and Remove call it, so the cost grows with
    /// the number of live sessions; write errors are only logged to the console.
    /// </summary>
    public static void SaveSessions() {
      lock (_ioLock) {
        try {
          // Copies the concurrent dictionary into a plain one before serializing; the Session
          // objects are the same references, not copies.
          var snapshot = new Dictionary<string, Session>(Sessions);
          var json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
          File.WriteAllText(StorePath, json);
        } catch (Exception ex) {
          Console.WriteLine("SaveSessions error: " + ex.Message);
        }
      }
    }
    /// <summary>
    /// Set by StartGc; once true, LoadSessions returns at once, so the file is read only on the
    /// first StartWebServer, which calls LoadSessions before StartGc.
    /// </summary>
    static bool isInit = false;
    public static void LoadSessions() {
      lock (_ioLock) {
        // if load session duing app runing
        if (isInit) return;

        try {
          if (!File.Exists(StorePath)) return;
          var json = File.ReadAllText(StorePath);
          // A file that holds just "null" gives a null result and leaves the in-memory sessions
          // untouched.
          var snapshot = JsonConvert.DeserializeObject<Dictionary<string, Session>>(json);
          if (snapshot == null) return;

          var now = DateTime.UtcNow;
          // Clears memory only after the file is read and parsed, so a missing or unreadable file
          // keeps the current entries.
          Sessions.Clear();
          // Sessions that expired while the app was stopped are dropped, not restored.
          foreach (var kv in snapshot.Where(kv => kv.Value.ExpiresAt > now)) {
            Sessions[kv.Key] = kv.Value;
          }
        } catch (Exception ex) {
          Console.WriteLine("LoadSessions error: " + ex.Message);
        }
      }
    }

    /// <summary>
    /// Returns the new id for the caller to put in a cookie, and saves the file right away so the
    /// session survives a restart.
    /// </summary>
    public static string Create(string userId) {
      var sid = Base64Url(32);
      Sessions[sid] = new Session {
        UserId = userId,
        ExpiresAt = DateTime.UtcNow.Add(SessionTtl)
      };
      SaveSessions();
      return sid;
    }

    /// <summary>
    /// Returns null for a null id, an unknown id or an expired id; an expired entry is also
    /// removed. A live session gets a new sliding expiry, which stays in memory only until the next
    /// save.
    /// </summary>
    public static Session Get(string sid) {
      if (sid == null) return null;
      if (!Sessions.TryGetValue(sid, out var s)) return null;
      if (s.ExpiresAt <= DateTime.UtcNow) {
        Session tmp;
        Sessions.TryRemove(sid, out tmp);
        return null;
      }
      s.ExpiresAt = DateTime.UtcNow.Add(SessionTtl);
      return s;
    }

    /// <summary>
    /// The file is rewritten only when an entry was really removed, so repeated logouts with the
    /// same id write nothing.
    /// </summary>
    public static void Remove(string sid) {
      if (sid == null) return;
      Session tmp;
      if (Sessions.TryRemove(sid, out tmp)) SaveSessions();
    }

    /// <summary>
    /// Reads a cookie value by name; returns null when the request has no such cookie.
    /// </summary>
    public static string GetData(HttpListenerRequest req, string name) {
      return req.Cookies[name]?.Value;
    }

    /// <summary>
    /// Makes a URL-safe random token: 32 random bytes give 44 Base64 characters ending in one '=',
    /// so the id is 43 characters after '+' and '/' are swapped and the padding is trimmed.
    /// </summary>
    private static string Base64Url(int bytesLen) {
      var bytes = new byte[bytesLen];
      using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
      var b64 = Convert.ToBase64String(bytes);
      return b64.Replace("+", "-").Replace("/", "_").TrimEnd('=');
    }

    /// <summary>
    /// Only the first call creates a timer, because later calls see isInit already set. The timer
    /// first runs after one interval and then once per interval. It removes entries from memory
    /// only, and the file catches up on the next save.
    /// </summary>
    public static void StartGc(TimeSpan every) {
      // if run session gc during after app just init and run
      if (isInit)
        return;

      isInit = true;
      new Timer(_ => {
        var now = DateTime.UtcNow;
        // ToList takes the expired entries first so that the removals happen outside the
        // enumeration.
        foreach (var kv in Sessions.Where(kv => kv.Value.ExpiresAt <= now).ToList()) {
          Session tmp;
          Sessions.TryRemove(kv.Key, out tmp);
        }
      }, null, every, every);
    }
  }

  public class SimpleHttpServer {
    private bool isStop = true;
    /// <summary>
    /// Raised for every request with the URL's absolute path, before ProcessRequest; it is static,
    /// so handlers hear from all server instances.
    /// </summary>
    public static event EventHandler<string> NewClientRequest;
    private Thread _serverThread;
    private HttpListener _listener;
    private Thread _restartThread;
    /// <summary>
    /// Controls the Listen loop; Stop clears it so the loop ends after its current wait.
    /// </summary>
    public bool isRunning;
    private int _port;
    public readonly string LocalIPV4;
    public int Port {
      get {
        return _port;
      }
    }

    public SimpleHttpServer() {
      // GetLocalIPAddress throws if the host has no IPv4 address, so construction fails on such a
      // machine.
      LocalIPV4 = this.GetLocalIPAddress();
    }

    /// <summary>
    /// Picks the first IPv4 entry that DNS returns for this host name; IPv6 addresses are skipped.
    /// </summary>
    protected string GetLocalIPAddress() {
      var host = Dns.GetHostEntry(Dns.GetHostName());
      foreach (var ip in host.AddressList) {
        if (ip.AddressFamily == AddressFamily.InterNetwork) {
          return ip.ToString();
        }
      }
      throw new Exception("Cannot get local ip address, please connect to another network");
    }

    public string GetWebServerAddress() {
      return string.Format("http://{0}:{1}", LocalIPV4, _port);
    }

    /// <summary>
    /// The port is stored before Stop, so a retry started later by StartWebServer uses the new
    /// port.
    /// </summary>
    public void Start(int port) {
      this._port = port;
      this.Stop();
      this.StartWebServer();
    }

    /// <summary>
    /// Returns true when listening started. On failure it returns false and leaves a restart thread
    /// that waits five seconds and then calls itself again on a new thread, so retries go on until
    /// one succeeds or Stop aborts the pending one.
    /// </summary>
    private bool StartWebServer() {
      try {
        // Drops any pending retry so that a successful manual start is not followed by a second
        // start.
        if (this._restartThread != null && this._restartThread.IsAlive) {
          this._restartThread.Abort();
          this._restartThread = null;
        }
      } catch (Exception) { }

      try {
        this._listener = new HttpListener() {
          IgnoreWriteExceptions = true
        };
        // The '+' wildcard accepts any host name on this port.
        this._listener.Prefixes.Add(("http://+:" + this._port.ToString() + "/"));
        this._listener.Start();

        SessionStore.LoadSessions();
        SessionStore.StartGc(TimeSpan.FromMinutes(5));

        this.isStop = false;
        this.isRunning = true;
        // Marked as background so that the accept loop does not keep the process alive at exit.
        this._serverThread = new Thread(this.Listen) { IsBackground = true };
        this._serverThread.Start();
        return true;
      } catch (Exception) {
        this._restartThread = new Thread(delegate () {
          Thread.Sleep(5000);
          new Thread(delegate () {
            this.StartWebServer();
          }) { IsBackground = true }.Start();
        });
        this._restartThread.IsBackground = true;
        this._restartThread.Start();
      }
      return false;
    }

    /// <summary>
    /// Closes an external settings instance first, then stops in this order: the accept loop, any
    /// pending restart, and the listener. Each step swallows its own exceptions, so Stop can be
    /// called when nothing is running, as Start does.
    /// </summary>
    public void Stop() {
      ObdeNix.CrossSync.Settings.StateSetting.Instance.Close();

      this.isRunning = false;
      this.isStop = true;
      if (this._serverThread != null && this._serverThread.IsAlive) {
        try {
          this._serverThread.Abort();
        } catch (Exception) { }
      }

      if (this._restartThread != null && this._restartThread.IsAlive) {
        try {
          this._restartThread.Abort();
          this._restartThread = null;
        } catch (Exception) { }
      }

      if (this._listener != null && this._listener.IsListening) {
        try {
          this._listener.Stop();
          this._listener.Close();
          this._listener = null;
        } catch (Exception) {

        }
      }
    }

    /// <summary>
    /// Starts one asynchronous accept and waits until it completes before starting the next;
    /// ClientConnection runs as the completion callback, and errors here are ignored so the loop
    /// keeps going.
    /// </summary>
    private void Listen() {
      while (this.isRunning) {
        try {
          this._listener.BeginGetContext(this.ClientConnection, this._listener).AsyncWaitHandle.WaitOne();
        } catch (Exception) {

        }
      }
    }

    /// <summary>
    /// Any exception, including one from ProcessRequest, becomes a 500 JSON body carrying the
    /// exception message; finally sends the response whenever a context was obtained.
    /// </summary>
    private void ClientConnection(IAsyncResult res) {
      HttpListenerContext context = null;
      FQHttpResponse response = null;
      try {
        context = ((HttpListener)res.AsyncState).EndGetContext(res);

        // Preflight and POST responses list the allowed headers and methods, and the preflight
        // result may be cached for 1728000 seconds, which is 20 days.
        if (context.Request.HttpMethod == "OPTIONS" ||
            context.Request.HttpMethod == "POST") {
          context.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, X-Requested-With");
          context.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
          context.Response.AddHeader("Access-Control-Max-Age", "1728000");
        }


        // Every response, including errors, allows any origin.
        context.Response.AppendHeader("Access-Control-Allow-Origin", "*");

        if (NewClientRequest != null) {
          NewClientRequest(this, context.Request.Url.AbsolutePath);
        }

        response = this.ProcessRequest(context);

      } catch (Exception ex) {
        response = FQHttpResponse.ServerError(ex.Message);
      } finally {
        if (context != null) {
          this.Response(context, response);
        }
      }
    }

    /// <summary>
    /// Override point for routing; the base server answers every request with a 404 JSON body.
    /// </summary>
    protected virtual FQHttpResponse ProcessRequest(HttpListenerContext context) {
      return FQHttpResponse.NotFound();
    }

    /// <summary>
    /// Writes headers first, then a body from Data or from FileName, and then closes the response.
    /// A null response becomes an empty 200.
    /// </summary>
    private void Response(HttpListenerContext context, FQHttpResponse response) {
      try {
        // With no ContentType set, as with Ok(string), the reply reuses the request's
        // Content-Type, which may also be null.
        string contentType = response?.ContentType;
        if (contentType == null)
          contentType = context.Request.ContentType;
        context.Response.ContentType = contentType;

        if (response != null) {
          context.Response.StatusCode = (int)response.StatusCode;
          // Falls back to the enum name, such as "NotFound".
          context.Response.StatusDescription = response.StatusDesc == null ? response.StatusCode.ToString() : response.StatusDesc;
          context.Response.ContentEncoding = System.Text.Encoding.UTF8;
          if (response.AcceptRanges != null) {
            context.Response.AddHeader("Accept-Ranges", response.AcceptRanges);
          }
          if (response.LastModifier != null) {
            //HTTP1.0
            context.Response.AddHeader("Date", DateTime.Now.ToString("r"));
            //HTTP1.1
            context.Response.AddHeader("Last-Modified", response.LastModifier);
          }
          if (response.Data != null && response.Data.Length > 0) {
            // Without DownloadFile, the whole buffer is sent in one write and any Range header is
            // ignored.
            if (response.DownloadFile == null) {
              try {
                context.Response.ContentLength64 = response.Data.Length;
                context.Response.OutputStream.Write(response.Data, 0, response.Data.Length);
                context.Response.OutputStream.Flush();
              } catch (Exception) {
                context.Response.StatusCode = 400;
              }
            } else {
              // The RFC 5987 filename* form keeps non-ASCII names: "hồ sơ.pdf" is sent
              // percent-encoded as UTF-8.
              context.Response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(response.DownloadFile));
              long fileSize = response.Data?.Length ?? 0;
              var reqHttpMethod = context.Request.HttpMethod; // "HEAD" || "GET"
              // HEAD gets the full length and no body.
              if (reqHttpMethod == "HEAD") {
                context.Response.ContentLength64 = fileSize;
                context.Response.StatusCode = 200;
                // qua bước này
              } else {
                //when client requests a file with Content-Type: video/mp4 the browser sends the Range HTTP header , 
                //to make sure that Title playback is streaming and not downloading entirely

                long start = 0;
                long end = fileSize - 1;

                // Range: bytes=2-40
                if (context.Request.Headers["Range"] != null) {
                  var requestedRange = context.Request.Headers["Range"];
                  System.Console.WriteLine("Range request: " + requestedRange);

                  // "bytes=2-40" splits into "2" and "40". With a 100-byte file this gives 206,
                  // Content-Range "bytes 2-40/100" and 39 bytes. For "bytes=50-" the end part is
                  // empty, so end stays at 99 and 50 bytes are sent.
                  string[] ranges = requestedRange.Replace("bytes=", "").Split('-');

                  if (long.TryParse(ranges[0], out long parsedStart))
                    start = parsedStart;

                  if (ranges.Length > 1 && long.TryParse(ranges[1], out long parsedEnd))
                    end = parsedEnd;

                  // An end past the data is clamped to the last byte, so "bytes=0-999" on 100
                  // bytes sends bytes 0-99.
                  if (end >= fileSize)
                    end = fileSize - 1;

                  // respond http code 206
                  context.Response.StatusCode = 206;
                  context.Response.AddHeader("Content-Range", $"bytes {start}-{end}/{fileSize}");
                  context.Response.ContentLength64 = (end - start + 1);
                } else {
                  context.Response.StatusCode = 200;
                  context.Response.ContentLength64 = fileSize;
                }

                // The same start and count drive both the header length and the write, so they
                // always agree.
                int count = (int)(end - start + 1);
                context.Response.OutputStream.Write(response.Data, (int)start, count);
                context.Response.OutputStream.Flush();
              }
            }
          }
          // Streams the file in 16 KB chunks. FileShare.ReadWrite lets it serve a file that
          // another process is still writing.
          if (response.FileName != null) {
            try {
              using (var inputFile = new FileStream(response.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                context.Response.ContentLength64 = inputFile.Length;
                byte[] buffer = new byte[16 * 1024];
                int bytesRead;
                while ((bytesRead = inputFile.Read(buffer, 0, buffer.Length)) > 0) {
                  context.Response.OutputStream.Write(buffer, 0, bytesRead);
                }
                inputFile.Close();
                context.Response.OutputStream.Flush();
              }
            } catch (Exception) {
              context.Response.StatusCode = 400;
            }
          }

          // Applied after any body, and overrides the status set above, so Redirect's OK becomes
          // 302.
          if (response.RedirectUrl != null) {
            context.Response.StatusCode = 302;
            context.Response.RedirectLocation = response.RedirectUrl;
          }
        } else {
          context.Response.StatusCode = (int)HttpStatusCode.OK;
        }

        context.Response.OutputStream.Close();
        context.Response.Close();
      } catch {
        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
      }
    }
  }



  /// <summary>
  /// Describes one reply for Response to send. Data, FileName and RedirectUrl pick the body or
  /// action, DownloadFile switches Data to attachment and range handling, and LastModifier also
  /// adds a Date header.
  /// </summary>
  public class FQHttpResponse {
    public byte[] Data { get; set; }

    public HttpStatusCode StatusCode { get; set; }

    public string StatusDesc { get; set; }

    public string ContentType { get; set; }

    public string LastModifier { get; set; }

    public string AcceptRanges { get; set; }

    public string FileName { get; set; }

    public string DownloadFile { get; set; }

    public string RedirectUrl { get; set; }
    /// <summary>
    /// The overloads differ only in which fields they set, and two of them take the data and
    /// content-type parameters in opposite order.
    /// </summary>
    public FQHttpResponse(HttpStatusCode statusCode, string statusDesc, string contentType, byte[] data) {
      this.Data = data;
      this.StatusCode = statusCode;
      this.StatusDesc = statusDesc;
      this.ContentType = contentType;
    }

    public FQHttpResponse(HttpStatusCode statusCode, string contentType, byte[] data) {
      this.Data = data;
      this.StatusCode = statusCode;
      this.ContentType = contentType;
    }
    public FQHttpResponse(HttpStatusCode statusCode, string statusDesc) {
      this.StatusCode = statusCode;
      this.StatusDesc = statusDesc;
    }

    public FQHttpResponse(HttpStatusCode statusCode) {
      this.StatusCode = statusCode;
    }

    public FQHttpResponse(HttpStatusCode statusCode, byte[] data, string contentType) {
      this.Data = data;
      this.StatusCode = statusCode;
      this.ContentType = contentType;
    }

    public FQHttpResponse(HttpStatusCode statusCode, byte[] data) {
      this.Data = data;
      this.StatusCode = statusCode;
    }

    public FQHttpResponse() {
    }

    public static FQHttpResponse Ok() {
      return new FQHttpResponse(HttpStatusCode.OK);
    }

    /// <summary>
    /// Sets no content type, so the request's Content-Type is used.
    /// </summary>
    public static FQHttpResponse Ok(string data) {
      var byteData = Encoding.UTF8.GetBytes(data);
      return new FQHttpResponse(HttpStatusCode.OK, byteData);
    }

    /// <summary>
    /// Sends JSON text with no content type; use Json(object) to label it application/json.
    /// </summary>
    public static FQHttpResponse Ok(object objData) {
      var data = JsonConvert.SerializeObject(objData);
      var byteData = Encoding.UTF8.GetBytes(data);
      return new FQHttpResponse(HttpStatusCode.OK, byteData);
    }

    public static FQHttpResponse Json(string data) {
      var byteData = Encoding.UTF8.GetBytes(data);
      return new FQHttpResponse(HttpStatusCode.OK, byteData, "application/json");
    }

    public static FQHttpResponse Json(object objData) {
      var data = JsonConvert.SerializeObject(objData);
      var byteData = Encoding.UTF8.GetBytes(data);
      return new FQHttpResponse(HttpStatusCode.OK, byteData, "application/json");
    }

    /// <summary>
    /// Like the other error helpers, it wraps a numeric code and a message in a small JSON object,
    /// for example {"code":404,"message":"404 Page Not Found"}.
    /// </summary>
    public static FQHttpResponse NotFound() {
      var data = JsonConvert.SerializeObject(new {
        code = 404,
        message = "404 Page Not Found"
      });
      byte[] byteData = Encoding.UTF8.GetBytes(data);
      var result = new FQHttpResponse(HttpStatusCode.NotFound, byteData, "application/json");
      return result;
    }

    public static FQHttpResponse BadRequest(string message) {
      var data = JsonConvert.SerializeObject(new {
        code = 400,
        message = message
      });
      byte[] byteData = Encoding.UTF8.GetBytes(data);
      var response = new FQHttpResponse(HttpStatusCode.BadRequest, byteData, "application/json");
      return response;
    }

    public static FQHttpResponse MethodNotAllowed() {
      var data = JsonConvert.SerializeObject(new {
        code = 405,
        message = "405 Method Not Allowed"
      });

      var byteData = Encoding.UTF8.GetBytes(data);
      var response = new FQHttpResponse(HttpStatusCode.MethodNotAllowed, byteData, "application/json");
      return response;
    }

    public static FQHttpResponse Unauthorized(string message) {
      var data = JsonConvert.SerializeObject(new {
        code = 401,
        message = message
      });

      byte[] byteData = Encoding.UTF8.GetBytes(data);
      var response = new FQHttpResponse(HttpStatusCode.Unauthorized, byteData, "application/json");
      return response;
    }

    public static FQHttpResponse ServerError(string message) {
      var data = JsonConvert.SerializeObject(new {
        code = 500,
        message = message
      });

      var byteData = Encoding.UTF8.GetBytes(data);
      var response = new FQHttpResponse(HttpStatusCode.InternalServerError, byteData, "application/json");

      return response;
    }


    /// <summary>
    /// The "r" format gives an RFC 1123 date, as the Last-Modified header requires.
    /// </summary>
    public static FQHttpResponse ImageJPG(byte[] imageData, DateTime lastModifier) {
      return new FQHttpResponse(HttpStatusCode.OK, imageData, "image/jpeg") {
        LastModifier = lastModifier.ToString("r")
      };
    }

    /// <summary>
    /// Passes a file path instead of bytes, so Response streams the whole file from disk.
    /// </summary>
    public static FQHttpResponse VideoMP4(string videoFileName, DateTime lastModifier) {
      return new FQHttpResponse(HttpStatusCode.OK) {
        FileName = videoFileName,
        ContentType = "video/mp4",
        AcceptRanges = "bytes",
        LastModifier = lastModifier.ToString("r")
      };
    }

    /// <summary>
    /// Has no DownloadFile, so the PDF is sent whole, inline.
    /// </summary>
    public static FQHttpResponse ViewPDF(byte[] data, DateTime lastModifier) {
      return new FQHttpResponse(HttpStatusCode.OK) {
        Data = data,
        ContentType = "application/pdf",
        AcceptRanges = "bytes",
        LastModifier = lastModifier.ToString("r")
      };
    }

    /// <summary>
    /// Setting DownloadFile makes the browser save the file under that name and enables the Range
    /// branch.
    /// </summary>
    public static FQHttpResponse DownloadPDF(byte[] data, string downloadFile, DateTime lastModifier) {
      return new FQHttpResponse(HttpStatusCode.OK) {
        Data = data,
        ContentType = "application/pdf",
        AcceptRanges = "bytes",
        DownloadFile = downloadFile,
        LastModifier = lastModifier.ToString("r")
      };
    }

    /// <summary>
    /// Carries only the target URL; Response sends an empty body with status 302 and a Location
    /// header.
    /// </summary>
    public static FQHttpResponse Redirect(string url) {
      return new FQHttpResponse(HttpStatusCode.OK) {
        RedirectUrl = url
      };
    }
  }
}
