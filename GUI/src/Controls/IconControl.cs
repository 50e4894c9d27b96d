using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace GUI.Controls;

/// <summary>Stroke-only icon node: the carve-native glyph primitive.
/// Geometry is drawn in a 24x24 box scaled to the control's bounds, stroked with <see cref="Foreground"/>.</summary>
public sealed class IconControl : Control
{
	/// <summary>
	/// The property is shared with TextElement's, so an inherited text foreground colours the
	/// stroke unless one is set here.
	/// </summary>
	public static readonly StyledProperty<IBrush?> ForegroundProperty =
		TextElement.ForegroundProperty.AddOwner<IconControl>();

	public static readonly StyledProperty<Geometry?> DataProperty =
		AvaloniaProperty.Register<IconControl, Geometry?>(nameof(Data));

	public static readonly StyledProperty<double> StrokeThicknessProperty =
		AvaloniaProperty.Register<IconControl, double>(nameof(StrokeThickness), 2.0);

	public static readonly StyledProperty<double> DrawProgressProperty =
		AvaloniaProperty.Register<IconControl, double>(nameof(DrawProgress), 1.0);

	/// <summary>
	/// DrawLength is not registered to affect render; a change shows only on the next redraw caused
	/// by another property.
	/// </summary>
	public static readonly StyledProperty<double> DrawLengthProperty =
		AvaloniaProperty.Register<IconControl, double>(nameof(DrawLength), 26.0);

	/// <summary>
	/// DrawProgress affects render, so animating it redraws on each frame.
	/// </summary>
	static IconControl() => AffectsRender<IconControl>(ForegroundProperty, DataProperty, StrokeThicknessProperty, DrawProgressProperty);

	public IconControl()
	{
	}

	public IconControl(Geometry? data, double size, double strokeThickness = 2.0)
	{
		Data = data;
		Width = size;
		Height = size;
		StrokeThickness = strokeThickness;
	}

	public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
	public Geometry? Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }
	public double StrokeThickness { get => GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
	/// <summary>0..1 stroke draw-on length; 1 = fully drawn.</summary>
	public double DrawProgress { get => GetValue(DrawProgressProperty); set => SetValue(DrawProgressProperty, value); }
	public double DrawLength { get => GetValue(DrawLengthProperty); set => SetValue(DrawLengthProperty, value); }

	public override void Render(DrawingContext context)
	{
		// At 100% draw the dash style is null, not a full-length dash: a full dash
		// opens a near-invisible gap at the path split point.
		if (Data is null || Foreground is null || Bounds.Width <= 0 || Bounds.Height <= 0)
			return;
		double strokeThickness = StrokeThickness;
		IDashStyle? dashStyle = null;
		// Partial draw: one dash of the draw length, offset by the undrawn share.
		double progress = Math.Clamp(DrawProgress, 0.0, 1.0);
		if (progress < 1)
		{
			// Zero progress draws nothing; this skips a dash whose offset would hide the whole
			// stroke.
			if (progress <= 0)
				return;
			// Dash units scale with pen width, so the draw length in geometry units is divided by
			// thickness; e.g. 26 / 2 = 13.
			double dash = DrawLength / strokeThickness;
			// The offset shifts the dash by the undrawn share; e.g. at progress 0.25 with dash 13
			// it is 9.75, so a quarter of the dash length is visible.
			dashStyle = new DashStyle([dash, dash], dash * (1 - progress));
		}
		// Geometry is authored in 24×24, so a 48-pixel control scales by 2 on each axis, and the
		// stroke width scales with it.
		using var _ = context.PushTransform(Matrix.CreateScale(Bounds.Width / 24.0, Bounds.Height / 24.0));
		var pen = new Pen(Foreground, strokeThickness, dashStyle, PenLineCap.Round, PenLineJoin.Round);
		context.DrawGeometry(null, pen, Data);
	}
}
