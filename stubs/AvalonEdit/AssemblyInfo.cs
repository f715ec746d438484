// Stand-in for the outside library AvalonEdit (ICSharpCode.AvalonEdit), which no package registry
// here serves: maps the XAML namespace the project's views use onto the stand-in's types.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]
