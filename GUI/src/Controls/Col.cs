using Avalonia.Controls;

namespace GUI.Controls;

public static class GridExtensions
{
    /// <summary>Sets the Grid column inline and returns the control.</summary>
    public static T Col<T>(this T c, int column) where T : Control
    {
        Grid.SetColumn(c, column);
        return c;
    }
}
