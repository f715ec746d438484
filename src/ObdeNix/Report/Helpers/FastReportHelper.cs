using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using FastReport.Export.PdfSimple;

namespace ObdeNix.Report.Helpers
{
    public static class FastReportHelper
    {
        /// <summary>
        /// Connection element names that are rewritten to CsvDataConnection before the template is
        /// loaded, so the report never opens its own source.
        /// </summary>
        static string[] connectionTags = new[]
        {
            "MongoDBDataConnection",
            "MSSQLDataConnection",
            "MySQLDataConnection",
            "PostgresDataConnection",
            "OracleDataConnection",
            "SQLiteDataConnection",
            "FirebirdDataConnection",
            "ODBCDataConnection",
            "OleDBDataConnection",
            "XmlDataConnection",
            "JsonDataConnection",
            "RavenDBDataConnection",
            "ExcelDataConnection",
            "GoogleSheetsDataConnection",
            "RestDataConnection"
        };
        /// <summary>
        /// Builds a PDF from a template using only the given DataSet; the id names the cached
        /// rewritten copy.
        /// </summary>
        public static byte[] ExportPDF(DataSet dataSet, string template, Guid id)
        {
            string reportTemplatePath = "";
            reportTemplatePath = GetTempFilePath(template, id);

            using (FastReport.Report report = new FastReport.Report())
            {
                // Load báo cáo
                report.Load(reportTemplatePath);
                // Drops sources declared in the template so only the registered DataSet feeds the
                // report.
                report.Dictionary.DataSources.Clear();
                
                // Gán dữ liệu vào báo cáo
                report.RegisterData(dataSet, "Data", true);
                // Touches the Microsoft.CSharp assembly so it is loaded before the report script
                // runs.
                typeof(Microsoft.CSharp.RuntimeBinder.RuntimeBinderException).GetType();
                // Chuẩn bị báo cáo
                report.Prepare();

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Export PDF
                    using (PDFSimpleExport pdfExport = new PDFSimpleExport())
                    {
                        report.Export(pdfExport, memoryStream);
                        // Rewinds after export; ToArray copies the whole buffer regardless of
                        // position.
                        memoryStream.Position = 0;
                    }

                    return memoryStream.ToArray();
                }
            }
        }


        /// <summary>
        /// Deletes the cached template for an id; call it when the source template changes, or the
        /// stale copy keeps being used.
        /// </summary>
        public static void RemoveTempPath(Guid id)
        {
            // Xác định đường dẫn thư mục
            var directoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");

            // Kiểm tra nếu thư mục tồn tại
            if (!Directory.Exists(directoryPath))
                return;

            // Tạo tên tệp đích
            var outputFilePath = Path.Combine(directoryPath, $"{id}.frx");

            // Kiểm tra và xóa nếu tệp tồn tại
            if (File.Exists(outputFilePath))
                File.Delete(outputFilePath);
        }
        /// <summary>
        /// Returns a cached copy under temp named by id; once it exists the input file is no longer
        /// read.
        /// </summary>
        private static string GetTempFilePath(string inputFilePath, Guid id)
        {
            // Xác định đường dẫn thư mục
            var directoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");

            // Tạo thư mục nếu chưa tồn tại
            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);

            // Tạo tên tệp đích
            var outputFilePath = Path.Combine(directoryPath, $"{id}.frx");

            // Trả về nếu tệp đã tồn tại
            if (File.Exists(outputFilePath))
                return outputFilePath;

            // Thay thế kết nối trong tệp .frx
            ReplaceAllConnectionsWithCsv(inputFilePath, outputFilePath);

            return outputFilePath;
        }
        /// <summary>
        /// Throws FileNotFoundException when the input is missing; a template with no
        /// /Report/Dictionary is saved unchanged.
        /// </summary>
        private static void ReplaceAllConnectionsWithCsv(string inputFilePath, string outputFilePath)
        {
            // Kiểm tra nếu tệp đầu vào không tồn tại
            if (!File.Exists(inputFilePath))
                throw new FileNotFoundException("Template path not found.", inputFilePath);

            var doc = new XmlDocument();
            doc.Load(inputFilePath);

            var dictionaryNode = doc.SelectSingleNode("/Report/Dictionary");
            if (dictionaryNode != null)
            {
                // Tìm tất cả các node cần chuyển đổi
                List<XmlNode> connectionsToReplace = new List<XmlNode>();

                // Matches are collected first because replacing children while iterating
                // ChildNodes would break the enumeration.
                foreach (XmlNode child in dictionaryNode.ChildNodes)
                {
                    if (Array.Exists(connectionTags, tag => tag == child.Name))
                    {
                        connectionsToReplace.Add(child);
                    }
                }

                // Thay thế chúng bằng CsvDataConnection
                foreach (XmlNode connection in connectionsToReplace)
                {
                    var newElem = doc.CreateElement("CsvDataConnection");

                    // Sao chép thuộc tính từ node cũ sang mới
                    if (connection.Attributes != null)
                    {
                        foreach (XmlAttribute attr in connection.Attributes)
                        {
                            var newAttr = doc.CreateAttribute(attr.Name);
                            newAttr.Value = attr.Value;
                            newElem.Attributes.Append(newAttr);
                        }
                    }
                    // Sao chép các node con từ node cũ sang mới
                    foreach (XmlNode child in connection.ChildNodes)
                    {
                        // Children are deep-imported copies; the original node and its subtree are
                        // dropped by ReplaceChild.
                        var newChild = doc.ImportNode(child, true);
                        newElem.AppendChild(newChild);
                    }
                    // Thay thế node trong Dictionary
                    dictionaryNode.ReplaceChild(newElem, connection);
                }
            }

            doc.Save(outputFilePath);
        }

        /// <summary>
        /// Reads the table data sources of a template, with their columns, from the cached copy
        /// named by id. A source or column is named by its alias, which report expressions use.
        /// </summary>
        public static List<TableDataSource> GetDataSources(string template, Guid id)
        {
            var doc = new XmlDocument();
            doc.Load(GetTempFilePath(template, id));
            var res = new List<TableDataSource>();
            foreach (XmlElement table in doc.SelectNodes("/Report/Dictionary//TableDataSource"))
            {
                var ds = new TableDataSource { Name = GetAliasOrName(table), Columns = new List<TableDataColumn>() };
                foreach (XmlElement column in table.SelectNodes("Column"))
                    ds.Columns.Add(new TableDataColumn { Name = GetAliasOrName(column), Type = column.GetAttribute("DataType") });
                res.Add(ds);
            }
            return res;
        }

        private static string GetAliasOrName(XmlElement element)
        {
            var alias = element.GetAttribute("Alias");
            return alias != "" ? alias : element.GetAttribute("Name");
        }

        /// <summary>
        /// Maps a type name, short or full as a template gives it ("Int32", "System.Int32"), to a
        /// Type; unknown names fall back to String, e.g. "Foo" gives String while "Uri" resolves
        /// through System.Uri.
        /// </summary>
        public static Type GetTypeFromName(this string name)
        {
            if (name != null && name.StartsWith("System.")) name = name.Substring(7);
            switch (name)
            {
                case "String": return typeof(System.String);
                case "Char": return typeof(System.Char);
                case "Boolean": return typeof(System.Boolean);
                case "Byte": return typeof(System.Byte);
                case "Int16": return typeof(System.Int16);
                case "Int32": return typeof(System.Int32);
                case "Int64": return typeof(System.Int64);
                case "Single": return typeof(System.Single);
                case "Double": return typeof(System.Double);
                case "Decimal": return typeof(System.Decimal);
                case "DateTime": return typeof(System.DateTime);
                case "TimeSpan": return typeof(System.TimeSpan);
                case "Byte[]": return typeof(System.Byte[]);
                case "Guid": return typeof(System.Guid);
                case "Object": return typeof(System.Object);
				case "object": return typeof(System.Object);
				default:
                    {
                        // Only types in System are found here, and only ones loaded from mscorlib
                        // or this assembly.
                        Type type = System.Type.GetType("System." + name);
                        return type != null ? type : typeof(System.String);
                    }
            }

        }
        public class TableDataSource
        {
            public string Name { get; set; }
            public List<TableDataColumn> Columns { get; set; }
        }

        public class TableDataColumn
        {
            public string Name { get; set; }
            public string Type { get; set; }
        }
    }
}
