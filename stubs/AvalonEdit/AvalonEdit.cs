// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit), the WPF code editor, which no registry here
// serves. TextEditor is a plain text box: it edits and wraps text but draws no line numbers or
// colours. The HTML highlighting definition holds named colours that can be read and recoloured;
// the search panel is Ctrl+F finding the next occurrence of the selected text. Only the members
// JalleNex calls are here.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : TextBox
    {
        public TextEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            TextWrapping = TextWrapping.NoWrap;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        public bool WordWrap
        {
            get => TextWrapping == TextWrapping.Wrap;
            set => TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
        }

        /// <summary>Kept for the caller; a text box draws no line numbers.</summary>
        public bool ShowLineNumbers { get; set; }

        [TypeConverter(typeof(HighlightingDefinitionTypeConverter))]
        public IHighlightingDefinition SyntaxHighlighting { get; set; }
    }
}

namespace ICSharpCode.AvalonEdit.Search
{
    public static class SearchPanel
    {
        /// <summary>Ctrl+F selects the next occurrence of the selected text, from the top again after the last.</summary>
        public static void Install(TextEditor editor)
        {
            editor.CommandBindings.Add(new CommandBinding(ApplicationCommands.Find, (s, e) =>
            {
                string wanted = editor.SelectedText;
                if (wanted.Length == 0)
                    return;
                int at = editor.Text.IndexOf(wanted, editor.SelectionStart + 1, StringComparison.CurrentCultureIgnoreCase);
                if (at < 0)
                    at = editor.Text.IndexOf(wanted, StringComparison.CurrentCultureIgnoreCase);
                editor.Select(at, wanted.Length);
            }));
        }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        HighlightingColor GetNamedColor(string name);
    }

    public class HighlightingColor
    {
        public SimpleHighlightingBrush Foreground { get; set; }
    }

    public class SimpleHighlightingBrush
    {
        public SimpleHighlightingBrush(Color color)
        {
            Brush = new SolidColorBrush(color);
        }

        public SolidColorBrush Brush { get; }
    }

    public class HighlightingManager
    {
        public static HighlightingManager Instance { get; } = new HighlightingManager();

        private readonly Dictionary<string, IHighlightingDefinition> _definitions = new Dictionary<string, IHighlightingDefinition>
        {
            ["HTML"] = new Definition("Comment", "Digits", "HtmlTag", "Tags", "Slash", "ScriptTag", "JavaScriptTag",
                "JScriptTag", "VBScriptTag", "UnknownScriptTag", "Attributes", "UnknownAttribute", "Assignment", "String",
                "EntityReference", "Entities")
        };

        /// <summary>Null for a name with no definition.</summary>
        public IHighlightingDefinition GetDefinition(string name)
        {
            return _definitions.TryGetValue(name, out var definition) ? definition : null;
        }

        private class Definition : IHighlightingDefinition
        {
            private readonly Dictionary<string, HighlightingColor> _colors = new Dictionary<string, HighlightingColor>();

            public Definition(params string[] colorNames)
            {
                foreach (var colorName in colorNames)
                    _colors[colorName] = new HighlightingColor();
            }

            public HighlightingColor GetNamedColor(string name)
            {
                return _colors.TryGetValue(name, out var color) ? color : null;
            }
        }
    }

    /// <summary>Lets XAML set SyntaxHighlighting="HTML".</summary>
    public class HighlightingDefinitionTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return HighlightingManager.Instance.GetDefinition((string)value);
        }
    }
}
