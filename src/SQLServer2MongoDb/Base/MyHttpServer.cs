using SQLServer2MongoDb.WebServer;
using System.Net;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// The program's web server: a SimpleHttpServer whose requests are answered by Route.
    /// </summary>
    public class MyHttpServer : SimpleHttpServer
    {
        private static MyHttpServer _instance;

        protected override FQHttpResponse ProcessRequest(HttpListenerContext context)
        {
            return Route.Process(context);
        }

        public static MyHttpServer Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MyHttpServer();
                }

                return _instance;
            }
        }
    }
}
