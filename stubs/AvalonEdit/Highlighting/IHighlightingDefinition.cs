// Stand-in for the outside library AvalonEdit (ICSharpCode.AvalonEdit), which no package registry
// here serves: XAML names a highlighting ("C#", "TSQL", "JavaScript" ...), but the stand-in
// editor shows plain text without colouring, so a definition holds nothing.
using System;
using System.ComponentModel;
using System.Globalization;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    /// <summary>
    /// A syntax highlighting definition, settable from XAML by its name.
    /// </summary>
    [TypeConverter(typeof(HighlightingDefinitionTypeConverter))]
    public interface IHighlightingDefinition
    {
    }

    internal sealed class HighlightingDefinition : IHighlightingDefinition
    {
    }

    /// <summary>
    /// Turns the name written in XAML into a definition.
    /// </summary>
    public sealed class HighlightingDefinitionTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var name = value as string;
            if (name != null)
            {
                return string.IsNullOrWhiteSpace(name) ? null : new HighlightingDefinition();
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
