namespace JalleNex
{
    /// <summary>Colour theme; ThemeManager loads Themes/Theme.{Light|Dark}.xaml for it.</summary>
    public enum AppTheme
    {
        Light,
        Dark
    }
}
