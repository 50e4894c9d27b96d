using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using GUI.Theme;

namespace GUI.Windows.Wizard;

internal sealed partial class QueueRail
{
	/// <summary>
	/// A dashed outline behind the child. Border draws no dashes, so a Rectangle does; the caller
	/// sets the margin.
	/// </summary>
	private static Control DashedShell(Control child) => new Panel
	{
		Children =
		{
			new Rectangle
			{
				Stroke = Palette.SurfaceHighBrush, StrokeThickness = 1, StrokeDashArray = [4, 3],
				RadiusX = 14, RadiusY = 14
			},
			child
		}
	};
}
