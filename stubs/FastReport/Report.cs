// Stand-in for the outside library FastReport, a report renderer that no package registry here
// serves: it does not lay out the template's bands. It reads the .frx template, takes the
// registered tables and prepares plain lines (each table's name, its columns and every row's
// values) that an export writes out.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Xml;
using FastReport.Data;
using FastReport.Export;

namespace FastReport
{
    public class Report : IDisposable
    {
        private string _fileName;
        private string _reportName;
        private List<string> _preparedLines;

        public Dictionary Dictionary { get; } = new Dictionary();

        /// <summary>
        /// Reads a .frx template: its name heads the report.
        /// </summary>
        public void Load(string fileName)
        {
            var doc = new XmlDocument();
            doc.Load(fileName);
            if (doc.DocumentElement == null || doc.DocumentElement.Name != "Report")
            {
                throw new InvalidDataException($"{fileName} is not a report template: its root element is not Report.");
            }
            _fileName = fileName;
            _reportName = doc.DocumentElement.GetAttribute("ReportInfo.Name");
            if (string.IsNullOrEmpty(_reportName))
            {
                _reportName = Path.GetFileNameWithoutExtension(fileName);
            }
            _preparedLines = null;
        }

        /// <summary>
        /// Adds every table of data as a source named by its table name.
        /// </summary>
        public void RegisterData(DataSet data, string name, bool enabled)
        {
            foreach (DataTable table in data.Tables)
            {
                Dictionary.DataSources.Add(new DataSourceBase { Name = table.TableName, Table = table, Enabled = enabled });
            }
        }

        /// <summary>
        /// Builds the report's lines from the registered, enabled tables.
        /// </summary>
        public bool Prepare()
        {
            if (_fileName == null)
            {
                throw new InvalidOperationException("No report template was loaded.");
            }
            var lines = new List<string> { _reportName, string.Empty };
            foreach (var source in Dictionary.DataSources)
            {
                if (!source.Enabled)
                {
                    continue;
                }
                var columns = new List<string>();
                foreach (DataColumn column in source.Table.Columns)
                {
                    columns.Add(column.ColumnName);
                }
                lines.Add(source.Name);
                lines.Add(string.Join(" | ", columns));
                foreach (DataRow row in source.Table.Rows)
                {
                    var values = new List<string>();
                    foreach (var value in row.ItemArray)
                    {
                        values.Add(Convert.ToString(value, CultureInfo.InvariantCulture));
                    }
                    lines.Add(string.Join(" | ", values));
                }
                lines.Add(string.Empty);
            }
            _preparedLines = lines;
            return true;
        }

        /// <summary>
        /// Writes the prepared report to stream in the export's format.
        /// </summary>
        public void Export(ExportBase export, Stream stream)
        {
            if (_preparedLines == null)
            {
                throw new InvalidOperationException("The report is not prepared.");
            }
            export.Export(_preparedLines, stream);
        }

        public void Dispose()
        {
        }
    }
}
