using System;
using System.Reflection;
using Core.ML;
using Core.Pipeline.Stages.Draw;
using SkiaSharp;

namespace Core.Pipeline.Stages.Draw;

/// <summary>
/// Draws the detected ball bounding box, confidence, and center marker.
/// </summary>
public sealed class DrawDetection : DrawElement
{
	private const int BaseBoundsPadding = 24;

	/// <summary>
	/// Looked up once per process by type name, so it stays null when that type or its Detection
	/// property does not exist; lookups then go straight to the per-call fallback.
	/// </summary>
	private static readonly PropertyInfo? DetectionProperty =
		typeof(DrawContext).Assembly
			.GetType("Core.Pipeline.Stages.Draw.DebugOverlayContext")
			?.GetProperty("Detection");

	private readonly SKPaint _boxPaint;
	private readonly SKPaint _centerPaint;
	private readonly SKPaint _textPaint;
	private readonly SKFont _textFont;

	/// <summary>
	/// Initializes a new instance of the <see cref="DrawDetection"/> class.
	/// </summary>
	/// <param name="enabled">Whether the detection overlay is enabled.</param>
	/// <param name="showConfidence">Whether to show the confidence label.</param>
	public DrawDetection(bool enabled = true, bool showConfidence = true)
	{
		Enabled = enabled;
		ShowConfidence = showConfidence;

		_boxPaint = new SKPaint
		{
			IsAntialias = true,
			Color = new SKColor(255, 200, 0, 220),
			Style = SKPaintStyle.Stroke,
			StrokeWidth = 2
		};

		_centerPaint = new SKPaint
		{
			IsAntialias = true,
			Color = new SKColor(255, 70, 70, 235),
			Style = SKPaintStyle.Fill
		};

		_textPaint = new SKPaint
		{
			IsAntialias = true,
			Color = SKColors.White
		};

		_textFont = new SKFont
		{
			Size = 22
		};
	}

	/// <summary>
	/// Gets or sets a value indicating whether the detection overlay is enabled.
	/// </summary>
	public bool Enabled { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the confidence label is shown.
	/// </summary>
	public bool ShowConfidence { get; set; }

	/// <summary>
	/// Determines whether this detection box is visible for the current frame context.
	/// </summary>
	/// <param name="context">Draw context.</param>
	/// <returns>True when enabled and a detection box exists.</returns>
	public override bool IsVisible(DrawContext context)
	{
		ArgumentNullException.ThrowIfNull(context);
		return Enabled && TryGetDetection(context, out _);
	}

	/// <summary>
	/// Gets the detection bounds in pixel coordinates.
	/// </summary>
	/// <param name="context">Draw context.</param>
	/// <param name="bounds">Resulting bounds.</param>
	/// <returns>True when bounds were produced.</returns>
	public override bool TryGetBounds(DrawContext context, out SKRectI bounds)
	{
		ArgumentNullException.ThrowIfNull(context);

		if (!TryGetDetection(context, out var detection))
		{
			bounds = default;
			return false;
		}

		// Padding grows with frame width relative to a 1920 px reference, so the bounds keep
		// covering the label, centre marker and stroke at any resolution.
		var padding = ScaleIntByWidth(context, BaseBoundsPadding, 1920f);

		// Corners may come in either order, so min/max normalise them; floor and ceiling widen
		// fractional edges outward so the integer rect never clips the box.
		int left = (int)Math.Floor(Math.Min(detection.X1, detection.X2)) - padding;
		int top = (int)Math.Floor(Math.Min(detection.Y1, detection.Y2)) - padding;
		int right = (int)Math.Ceiling(Math.Max(detection.X1, detection.X2)) + padding;
		int bottom = (int)Math.Ceiling(Math.Max(detection.Y1, detection.Y2)) + padding;

		bounds = new SKRectI(left, top, right, bottom);
		return true;
	}

	/// <summary>
	/// Draws this detection overlay onto the supplied canvas.
	/// </summary>
	/// <param name="canvas">Target canvas.</param>
	/// <param name="context">Draw context.</param>
	public override void Draw(SKCanvas canvas, DrawContext context)
	{
		ArgumentNullException.ThrowIfNull(canvas);
		ArgumentNullException.ThrowIfNull(context);

		if (!TryGetDetection(context, out var detection))
		{
			return;
		}

		// One width-based factor drives stroke, font and marker size so the overlay keeps its
		// proportions across output widths.
		var scale = GetWidthScale(context, 1920f, minScale: 1.0f, maxScale: 6.0f);
		// Paint and font are shared instance state rewritten on every draw, so concurrent Draw
		// calls on one instance would race.
		_boxPaint.StrokeWidth = 2 * scale;
		_textFont.Size = 22 * scale;

		float left = Math.Min(detection.X1, detection.X2);
		float top = Math.Min(detection.Y1, detection.Y2);
		float right = Math.Max(detection.X1, detection.X2);
		float bottom = Math.Max(detection.Y1, detection.Y2);

		var rect = new SKRect(left, top, right, bottom);
		canvas.DrawRect(rect, _boxPaint);

		float centerX = (float)detection.CenterX;
		float centerY = (float)detection.CenterY;
		canvas.DrawCircle(centerX, centerY, 4 * scale, _centerPaint);

		if (ShowConfidence)
		{
			// P1 formats a 0..1 confidence as a percent with one decimal, e.g. 0.873 becomes 87.3
			// %.
			var label = $"{detection.Confidence:P1}";
			// The label sits just above the box but is held at least one scaled line from the top
			// edge, so boxes near the top do not push the text off-canvas.
			canvas.DrawText(label, rect.Left, Math.Max(24 * scale, rect.Top - (6 * scale)), SKTextAlign.Left, _textFont, _textPaint);
		}
	}

	/// <summary>
	/// Disposes unmanaged resources owned by the detection overlay.
	/// </summary>
	protected override void DisposeManaged()
	{
		_boxPaint.Dispose();
		_centerPaint.Dispose();
		_textPaint.Dispose();
		_textFont.Dispose();
	}

	/// <summary>
	/// Finds a DetectionBox by reflection on the runtime context type; a property that is missing,
	/// null or of another type counts as no detection.
	/// </summary>
	private static bool TryGetDetection(DrawContext context, out DetectionBox detection)
	{
		// Prefer an explicit Detection property when the context exposes one.
		if (DetectionProperty is not null
			&& DetectionProperty.DeclaringType?.IsInstanceOfType(context) == true
			&& DetectionProperty.GetValue(context) is DetectionBox debugDetection)
		{
			detection = debugDetection;
			return true;
		}

		// Fallback to any context exposing a Detection property with the same name.
		var fallback = context
			.GetType()
			.GetProperty("Detection", BindingFlags.Instance | BindingFlags.Public)
			?.GetValue(context) as DetectionBox;

		if (fallback is not null)
		{
			detection = fallback;
			return true;
		}

		// Callers must not read this value when false is returned.
		detection = null!;
		return false;
	}
}
