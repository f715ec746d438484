// Stand-in for the outside library FastReport, a report renderer that no package registry here
// serves: the base of the report's export formats.
using System;
using System.Collections.Generic;
using System.IO;

namespace FastReport.Export
{
    public abstract class ExportBase : IDisposable
    {
        /// <summary>
        /// Writes the prepared lines of a report to stream.
        /// </summary>
        internal abstract void Export(IList<string> lines, Stream stream);

        public void Dispose()
        {
        }
    }
}
