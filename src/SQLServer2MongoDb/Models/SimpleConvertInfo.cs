using Newtonsoft.Json;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A C# method the script engine compiles: Header is its declaration, Content its body.
    /// </summary>
    public class SimpleConvertInfo : BaseModel
    {
        private string _header;
        private string _content;

        public string Header
        {
            get { return _header; }
            set { _header = value; OnPropertyChanged(nameof(Header)); }
        }

        public string Content
        {
            get { return _content; }
            set { _content = value; OnPropertyChanged(nameof(Content)); }
        }

        /// <summary>
        /// Only a method with both a declaration and a body is compiled.
        /// </summary>
        [JsonIgnore]
        public bool IsValid => !string.IsNullOrWhiteSpace(Header) && !string.IsNullOrWhiteSpace(Content);

        public SimpleConvertInfo()
        {
        }

        public SimpleConvertInfo(SimpleConvertInfo src)
        {
            Header = src.Header;
            Content = src.Content;
        }
    }
}
