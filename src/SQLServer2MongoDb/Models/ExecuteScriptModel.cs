namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// The MongoDB shell script a query can run against its destination.
    /// </summary>
    public class ExecuteScriptModel : BaseModel
    {
        private string _script;

        public string Script
        {
            get { return _script; }
            set { _script = value; OnPropertyChanged(nameof(Script)); }
        }

        public ExecuteScriptModel Clone()
        {
            return new ExecuteScriptModel() { Script = Script };
        }

        public void CopyFrom(ExecuteScriptModel src)
        {
            Script = src.Script;
        }
    }
}
