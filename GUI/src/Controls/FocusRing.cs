using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>Optional keyboard focus ring on a Border's <c>BoxShadow</c>: a non-blurred gap of
/// <see cref="Palette.BgContent"/> hugging the edge, then a <see cref="Palette.Green"/> ring
/// outside it, placed ahead of the element's own shadows.</summary>
public static class FocusRing
{
	/// <summary>
	/// Shadows are painted in order, so the gap sits under the ring; a 2 spread inside the ring's 4
	/// leaves a 2-unit band of content colour between edge and ring.
	/// </summary>
	private static readonly BoxShadow Gap = new()        // the negative space so the ring reads as an overdraw, not a blur
	{
		Spread = 2,
		Color = Palette.BgContent,
	};

	private static readonly BoxShadow Ring = new()      // the outline itself
	{
		Spread = 4,
		Color = Palette.Green,
	};

	/// <summary>Show the ring on <paramref name="chrome"/> when <paramref name="focusable"/> gains
	/// focus by Tab or directional navigation. Losing focus or a pointer press clears the
	/// shadow, so pointer-driven focus never shows a ring.</summary>
	public static void Attach(InputElement focusable, Border chrome)
	{
		focusable.GotFocus += (_, e) =>
		{
			// Pointer and programmatic focus skip the ring; only Tab and arrow navigation show it.
			if (e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional)
				chrome.BoxShadow = Compose(chrome.BoxShadow);
		};
		focusable.LostFocus += (_, _) => chrome.ClearValue(Border.BoxShadowProperty);
		// Tunnel routing clears the ring before the press reaches children that might mark the
		// event handled.
		focusable.AddHandler(InputElement.PointerPressedEvent, (_, _) => chrome.ClearValue(Border.BoxShadowProperty), RoutingStrategies.Tunnel);
	}

	/// <summary>Set gap-then-ring ahead of the element's own shadows.</summary>
	private static BoxShadows Compose(BoxShadows current)
	{
		// The gap goes first and the ring second, then any existing shadows keep their order after
		// them.
		if (current.Count == 0)
			return new BoxShadows(Gap, [Ring]);
		// One more slot than current for the ring; e.g. 2 existing shadows give a rest of 3, plus
		// the gap as the first item.
		var rest = new BoxShadow[current.Count + 1];
		rest[0] = Ring;
		for (int i = 0; i < current.Count; i++)
			rest[i + 1] = current[i];
		return new BoxShadows(Gap, rest);
	}
}
