/*
 * Tests FastReportHelper on a template written to a temp .frx file. The template has one table
 * source with an alias and an aliased column inside an MS SQL connection, and one standalone table
 * source. GetDataSources must expose the aliases instead of the internal names, and ExportPDF must
 * fill the template from a DataSet whose table and columns use those aliases. Each test passes a
 * new GUID, which RemoveTempPath then clears.
 */
using ObdeNix.Report.Helpers;
using System;
using System.Data;
using System.IO;
using System.Text;
using Xunit;

namespace ObdeNix.Report.Tests
{
    public class ReportTests
    {
        private static string WriteTemplate()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".frx");
            File.WriteAllText(path, @"<?xml version=""1.0"" encoding=""utf-8""?>
<Report>
  <Dictionary>
    <MSSQLDataConnection Name=""Connection"" ConnectionString=""Server=nowhere"">
      <TableDataSource Name=""customer1"" Alias=""customer"" TableName=""customer"">
        <Column Name=""code"" DataType=""System.String""/>
        <Column Name=""qty1"" Alias=""qty"" DataType=""System.Int32""/>
      </TableDataSource>
    </MSSQLDataConnection>
    <TableDataSource Name=""orders"" DataType=""System.Int32"">
      <Column Name=""when"" DataType=""System.DateTime""/>
    </TableDataSource>
  </Dictionary>
  <ReportPage Name=""Page1""/>
</Report>");
            return path;
        }

        [Fact]
        public void GetDataSources_ReadsTablesAndColumnsOfTheTemplate()
        {
            var id = Guid.NewGuid();
            var sources = FastReportHelper.GetDataSources(WriteTemplate(), id);

            Assert.Equal(new[] { "customer", "orders" }, sources.ConvertAll(s => s.Name));
            // Source customer1 is listed as customer and column qty1 as qty. The orders source has
            // no alias and keeps its Name.
            Assert.Equal(new[] { "code", "qty" }, sources[0].Columns.ConvertAll(c => c.Name));
            // The column types of a template are full type names; a report's DataSet takes them.
            Assert.Equal(typeof(int), sources[0].Columns[1].Type.GetTypeFromName());
            Assert.Equal(typeof(DateTime), sources[1].Columns[0].Type.GetTypeFromName());
            FastReportHelper.RemoveTempPath(id);
        }

        [Fact]
        public void ExportPDF_WritesThePdfOfTheRegisteredRows()
        {
            var dataSet = new DataSet();
            var table = dataSet.Tables.Add("customer");
            table.Columns.Add("code", typeof(string));
            table.Columns.Add("qty", typeof(int));
            table.Rows.Add("C-0042", 17);
            var id = Guid.NewGuid();

            var pdf = FastReportHelper.ExportPDF(dataSet, WriteTemplate(), id);

            // The header and the row values are searched for in the raw PDF bytes read as ASCII.
            var text = Encoding.ASCII.GetString(pdf);
            Assert.StartsWith("%PDF-", text);
            Assert.Contains("C-0042", text);
            Assert.Contains("17", text);
            FastReportHelper.RemoveTempPath(id);
        }
    }
}
