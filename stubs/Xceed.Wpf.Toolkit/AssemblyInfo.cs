// Stand-in for the outside library Extended WPF Toolkit (Xceed.Wpf.Toolkit), which no package
// registry here serves: maps the XAML namespace the project's views use onto the stand-in's types
// and points WPF at Themes/Generic.xaml for the wizard's look.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
