using System;
using System.Reflection;
using Core.Pipeline.Stages.Draw;
using Core.Pipeline.Stages.Track;
using Core.Utils.Geometry;
using SkiaSharp;

namespace Core.Pipeline.Stages.Draw;

/// <summary>
/// Draws a field mini-map overlay and marks the tracked ball location on the map.
/// </summary>
public sealed class DrawFieldMiniMap : DrawImage
{
	private readonly PlayingField _playingField;
	private readonly SKPaint _ballFillPaint;
	private readonly SKPaint _ballStrokePaint;

	public DrawFieldMiniMap(
		string imagePath,
		PlayingField playingField,
		int x,
		int y,
		int width,
		int height,
		float opacity = 1f,
		bool enabled = true)
		: base(imagePath, x, y, width, height, opacity, enabled)
	{
		_playingField = playingField ?? throw new ArgumentNullException(nameof(playingField));

		_ballFillPaint = new SKPaint
		{
			IsAntialias = true,
			Style = SKPaintStyle.Fill,
			Color = new SKColor(229, 57, 53, 245)
		};

		_ballStrokePaint = new SKPaint
		{
			IsAntialias = true,
			Style = SKPaintStyle.Stroke,
			Color = new SKColor(255, 255, 255, 240)
		};
	}

	public override void Draw(SKCanvas canvas, DrawContext context)
	{
		base.Draw(canvas, context);

		// The base image is already drawn, so a missing or non-finite ball location leaves just
		// the map.
		if (!TryGetBallFieldLocation(context, out double ballX, out double ballY)) return;
		if (!TryGetBounds(context, out SKRectI bounds)) return;

		// Field coordinates: X goes from negative to positive down field, Y increments upward.
		// Convert to image coordinates: X to the mini-map x axis, Y flipped for image-space.
		float nx = (float)Math.Clamp((ballX + _playingField.HalfLength) / _playingField.Length, 0.0, 1.0);
		// Y is flipped because image rows grow downward; e.g. with width 60, Y = 15 gives 0.75.
		// Clamping keeps off-pitch positions on the map edge.
		float ny = (float)Math.Clamp(1.0 - (ballY / _playingField.Width), 0.0, 1.0);

		var point = new SKPoint(
			bounds.Left + (nx * bounds.Width),
			bounds.Top + (ny * bounds.Height));

		float scale = GetWidthScale(context, 1920f, minScale: 1.0f, maxScale: 6.0f);
		// Floors keep the marker and its outline visible when scaling shrinks them on narrow
		// frames.
		float radius = Math.Max(2f, 5f * scale);

		_ballStrokePaint.StrokeWidth = Math.Max(1f, 1.8f * scale);
		// Fill is drawn before stroke so the white outline stays on top of the fill.
		canvas.DrawCircle(point, radius, _ballFillPaint);
		canvas.DrawCircle(point, radius, _ballStrokePaint);
	}

	protected override void DisposeManaged()
	{
		_ballFillPaint.Dispose();
		_ballStrokePaint.Dispose();
		// Own paints are released before the base disposes its image resources.
		base.DisposeManaged();
	}

	/// <summary>
	/// The typed path is tried first; reflection covers other context types that expose a
	/// TrackParameters property.
	/// </summary>
	private static bool TryGetBallFieldLocation(DrawContext context, out double x, out double y)
	{
		x = 0;
		y = 0;

		// Preferred: explicit typed context property.
		if (context is DebugOverlayContext debugContext &&
		    debugContext.TrackParameters is not null)
		{
			(x, y) = debugContext.TrackParameters.BallLocation;
			return IsFinitePoint(x, y);
		}

		// Fallback: reflection if the context object exposes TrackParameters.
		var trackParameters = context
			.GetType()
			.GetProperty("TrackParameters")
			?.GetValue(context) as TrackParameters;

		if (trackParameters is not null)
		{
			(x, y) = trackParameters.BallLocation;
			return IsFinitePoint(x, y);
		}

		return false;
	}

	private static bool IsFinitePoint(double x, double y)
	{
		return double.IsFinite(x) && double.IsFinite(y);
	}
}
