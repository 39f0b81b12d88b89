/*
 * Switches the WPF application between a light and a dark color theme and keeps the choice in a
 * small text file. Apply records the theme in Current and swaps the merged resource dictionary it
 * last added for one loaded from the matching theme XAML. It then recolors the shared AvalonEdit
 * HTML highlighting definition. Toggle flips Current, applies the new theme and saves it, while
 * LoadPreferred reads the saved value back so it can be passed to Apply. File and highlighting
 * errors are swallowed, so neither kind of failure reaches the caller.
 */
using ICSharpCode.AvalonEdit.Highlighting;
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace JalleNex
{
    /// <summary>
    /// Manages application color theme (Light / Dark) by swapping a merged
    /// ResourceDictionary.
    /// The preference is persisted in %AppData%\FenomioMailing\theme.txt.
    /// </summary>
    public static class ThemeManager
    {
        /// <summary>
        /// Holds the dictionary instance the previous Apply added, so the next call can remove
        /// exactly that one and leave other merged dictionaries untouched.
        /// </summary>
        private static ResourceDictionary _currentThemeDict;

        /// <summary>Active theme.</summary>
        public static AppTheme Current { get; private set; }

        private static string PrefPath
        {
            get
            {
                // The path is rebuilt on every access and points into a subfolder of the per-user
                // roaming ApplicationData directory.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlleraMailing");
                return Path.Combine(dir, "theme.txt");
            }
        }

        /// <summary>Load the saved preference (defaults to Light).</summary>
        public static AppTheme LoadPreferred()
        {
            try
            {
                if (File.Exists(PrefPath))
                {
                    string value = File.ReadAllText(PrefPath).Trim();
                    // Only the text "dark", compared case-insensitively after trimming, selects
                    // Dark; "light", empty text, any other word, a missing file or a read error
                    // all give Light.
                    if (string.Equals(value, "dark", StringComparison.OrdinalIgnoreCase))
                        return AppTheme.Dark;
                }
            }
            catch
            {
                // fall back to light
            }
            return AppTheme.Light;
        }

        /// <summary>Persist the preference.</summary>
        public static void Save(AppTheme theme)
        {
            try
            {
                string dir = Path.GetDirectoryName(PrefPath);
                // WriteAllText does not create missing folders, so the directory is created first
                // on the first save.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(PrefPath, theme == AppTheme.Dark ? "dark" : "light");
            }
            catch
            {
                // preference persistence is best-effort
            }
        }

        /// <summary>Switch the application theme.</summary>
        public static void Apply(AppTheme theme)
        {
            // Current is set before the Application check, so with no running application the
            // theme is still recorded but nothing visible changes.
            Current = theme;
            if (Application.Current == null)
                return;

            Uri uri = new Uri("/JalleNex;component/Themes/Theme." + (theme == AppTheme.Dark ? "Dark" : "Light") +
                               ".xaml", UriKind.Relative);
            ResourceDictionary dict = new ResourceDictionary { Source = uri };

            // Removing the previous theme dictionary before adding the new one keeps the merged
            // collection from growing by one dictionary per switch.
            if (_currentThemeDict != null &&
                Application.Current.Resources.MergedDictionaries.Contains(_currentThemeDict))
                Application.Current.Resources.MergedDictionaries.Remove(_currentThemeDict);

            Application.Current.Resources.MergedDictionaries.Add(dict);
            _currentThemeDict = dict;

            ApplyEditorSyntaxColors(theme);
        }

        /// <summary>Toggle light/dark and persist.</summary>
        public static void Toggle()
        {
            // For example, Current Light gives Dark; the theme is applied before saving, so a
            // failed save still changes the screen.
            AppTheme next = Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
            Apply(next);
            Save(next);
        }

        /// <summary>Set the foreground of a named highlighting color.</summary>
        private static void SetColor(IHighlightingDefinition def, string name, string hex)
        {
            // GetNamedColor returns null for names the definition lacks, and those are skipped, so
            // unknown names in the lists below are harmless.
            var c = def.GetNamedColor(name);
            if (c != null)
                c.Foreground = new SimpleHighlightingBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>Update AvalonEdit highlighting colors for the HTML editor.</summary>
        private static void ApplyEditorSyntaxColors(AppTheme theme)
        {
            try
            {
                // The definition comes from the shared HighlightingManager instance, so changing
                // its named color brushes affects every use of the HTML definition.
                var def = HighlightingManager.Instance.GetDefinition("HTML");
                if (def == null)
                    return;

                bool dark = theme == AppTheme.Dark;

                string tagColor = dark ? "#569CD6" : "#FF8B008B";
                string attrColor = dark ? "#9CDCFE" : "#FFFF0000";
                string valColor = dark ? "#CE9178" : "#FF0000FF";
                string entColor = dark ? "#D7BA7D" : "#FF008000";

                SetColor(def, "Comment",    dark ? "#6A9955" : "#FF2F4F4F");
                SetColor(def, "Digits",     dark ? "#B5CEA8" : "#FF00008B");

                SetColor(def, "HtmlTag", tagColor);
                SetColor(def, "Tags", tagColor);
                SetColor(def, "Slash", tagColor);
                SetColor(def, "ScriptTag", tagColor);
                SetColor(def, "JavaScriptTag", tagColor);
                SetColor(def, "JScriptTag", tagColor);
                SetColor(def, "VBScriptTag", tagColor);
                SetColor(def, "UnknownScriptTag", tagColor);

                SetColor(def, "Attributes", attrColor);
                // These entries use their own light/dark pairs instead of the shared attribute,
                // value and entity colors.
                SetColor(def, "UnknownAttribute", dark ? "#9CDCFE" : "#FF0000FF");
                SetColor(def, "Assignment", dark ? "#D4D4D4" : "#FF0000FF");
                SetColor(def, "String", valColor);
                SetColor(def, "EntityReference", dark ? "#D7BA7D" : "#FF0000FF");
                SetColor(def, "Entities", entColor);
            }
            catch
            {
                // syntax highlighting theming is best-effort
            }
        }
    }
}
