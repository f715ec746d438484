using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SQLServer2MongoDb.Models
{
    /// <summary>
    /// A group of C# methods that every script can call as GlobalFunction.Name(...). Code holds the
    /// methods; Functions lists their names once each and DisplayFunctions every declaration, so
    /// an overloaded name makes the two counts differ.
    /// </summary>
    public class GlobalFunctionModel : BaseModel
    {
        /// <summary>
        /// A method declaration on one line: modifiers, return type, name and parameters, followed
        /// by its body or the end of the line, e.g. "public static string Trim2(string s) {".
        /// </summary>
        private static readonly Regex _methodPattern = new Regex(@"^[ \t]*(?:(?:public|private|protected|internal|static|async)\s+)*(?<type>[A-Za-z_][\w\.]*(?:<[\w\s,\.<>\[\]\?]*>)?(?:\[\])*\??)\s+(?<name>[A-Za-z_]\w*)\s*\((?<args>[^()]*)\)\s*(?:\{.*)?$", RegexOptions.Multiline);

        private static readonly string[] _keywords = { "return", "new", "else", "if", "while", "for", "foreach", "switch", "catch", "using", "lock", "await", "throw", "case" };

        private string _name;
        private string _code;

        public string Id { get; set; }

        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        public string Code
        {
            get { return _code; }
            set { _code = value; OnPropertyChanged(nameof(Code)); }
        }

        public List<string> Functions { get; set; } = new List<string>();

        public List<string> DisplayFunctions { get; set; } = new List<string>();

        /// <summary>
        /// Reads the method declarations of Code again.
        /// </summary>
        public void UpdateFunctions()
        {
            Functions = new List<string>();
            DisplayFunctions = new List<string>();
            foreach (Match m in _methodPattern.Matches(Code ?? ""))
            {
                var name = m.Groups["name"].Value;
                if (_keywords.Contains(m.Groups["type"].Value) || _keywords.Contains(name))
                {
                    continue;
                }
                if (!Functions.Contains(name))
                {
                    Functions.Add(name);
                }
                DisplayFunctions.Add(name + "(" + m.Groups["args"].Value.Trim() + ")");
            }
        }

        public GlobalFunctionModel Clone()
        {
            return new GlobalFunctionModel()
            {
                Id = Id,
                Name = Name,
                Code = Code,
                Functions = new List<string>(Functions),
                DisplayFunctions = new List<string>(DisplayFunctions)
            };
        }
    }
}
