using System;
using System.IO;
using System.IO.Pipes;

namespace ObdeNix.Common.Helpers
{
    /// <summary>
    /// Client of a local named pipe that speaks in lines: a request line out, a reply line back.
    /// The connection is made by the first request, waiting up to the given milliseconds.
    /// </summary>
    public class NamedPipeClientHelper : IDisposable
    {
        private readonly NamedPipeClientStream _pipe;
        private readonly int _timeout;

        public NamedPipeClientHelper(string pipeName, int timeout)
        {
            _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            _timeout = timeout;
        }

        public string SendRequest(string request)
        {
            if (!_pipe.IsConnected)
            {
                _pipe.Connect(_timeout);
            }
            var writer = new StreamWriter(_pipe) { AutoFlush = true };
            writer.WriteLine(request);
            return new StreamReader(_pipe).ReadLine();
        }

        public void Dispose()
        {
            _pipe.Dispose();
        }
    }
}
