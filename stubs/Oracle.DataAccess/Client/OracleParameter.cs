// Stand-in for the outside library Oracle.DataAccess (ODP.NET), which no package registry here
// serves: a named command parameter and the command's list of them.
using System.Collections.ObjectModel;

namespace Oracle.DataAccess.Client
{
    public sealed class OracleParameter
    {
        public OracleParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; set; }

        public object Value { get; set; }
    }

    public sealed class OracleParameterCollection : Collection<OracleParameter>
    {
        public OracleParameter Add(string parameterName, object value)
        {
            var parameter = new OracleParameter(parameterName, value);
            Add(parameter);
            return parameter;
        }
    }
}
