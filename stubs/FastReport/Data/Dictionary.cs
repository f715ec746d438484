// Stand-in for the outside library FastReport, a report renderer that no package registry here
// serves: the report's dictionary of the data sources registered from a DataSet.
using System.Collections.ObjectModel;
using System.Data;

namespace FastReport.Data
{
    public class Dictionary
    {
        public DataSourceCollection DataSources { get; } = new DataSourceCollection();
    }

    public class DataSourceCollection : Collection<DataSourceBase>
    {
    }

    public class DataSourceBase
    {
        public string Name { get; set; }

        public DataTable Table { get; set; }

        public bool Enabled { get; set; }
    }
}
