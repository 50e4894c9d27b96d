/*
 * Builds a fixed-width column beside the wizard with three parts. The first is a slot for the
 * running job, followed by an "up next" heading with a count badge. Below that come the pending
 * job cards and a button to set up another job. The rail subscribes to the queue's Changed event
 * and rebuilds the current slot and the list in full on every change, so no card keeps state
 * between changes. Pending cards let the user reorder, remove or edit a job through the queue and
 * the callbacks passed in, while the running job's card is display-only.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GUI.Controls;
using GUI.Localization;
using GUI.Theme;

namespace GUI.Windows.Wizard;

/// <summary>
/// The processing queue beside the wizard step rather than underneath it. A
/// second column keeps the half-finished form on screen while a job is being
/// set up, and the current job gets a second place to be watched.
/// </summary>
internal sealed partial class QueueRail : UserControl
{
	public const double RailWidth = 300;

	private static readonly TextStyleToken HeadingStyle = new TextStyleToken(
		11.5, FontWeight.SemiBold, Palette.Text2Brush, LetterSpacing: 0.7, Uppercase: true);

	private static readonly TextStyleToken NameStyle = new TextStyleToken(12.5, FontWeight.SemiBold, Palette.TextBrush);
	private static readonly TextStyleToken DetailStyle = new TextStyleToken(11, FontWeight.Normal, Palette.Text3Brush);

	private readonly ProcessingQueue _queue;
	private readonly Action _onStartNext;
	private readonly Action<QueueJob> _onEdit;

	private readonly StackPanel _currentHost = new StackPanel();
	private readonly StackPanel _list = new StackPanel { Spacing = 8 };
	private readonly TextBlock _count;
	private readonly Border _countBadge;

	public QueueRail(ProcessingQueue queue, Action onSetUpAnother, Action onStartNext, Action<QueueJob> onEdit)
	{
		_queue = queue;
		_onStartNext = onStartNext;
		_onEdit = onEdit;
		Width = RailWidth;

		// The count text and its badge are kept in fields so Rebuild can update them without
		// recreating the heading row.
		_count = AcText.Make("0", new TextStyleToken(
			11, FontWeight.Bold, Palette.GreenBrush));
		_countBadge = new Border
		{
			Background = Palette.GreenDarkA18Brush,
			CornerRadius = new Avalonia.CornerRadius(9),
			Padding = new Avalonia.Thickness(7, 1),
			VerticalAlignment = VerticalAlignment.Center,
			Child = _count
		};

		var section = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		section.Children.Add(AcText.Make(Strings.QueueUpNext, HeadingStyle));
		section.Children.Add(_countBadge);
		section.Margin = new Avalonia.Thickness(0, 14, 0, 0);

		var setUp = DashedShell(new AcButton(Strings.QueueSetUpAnother, onSetUpAnother,
			variant: "ghost", size: "sm", icon: Icons.Plus)
		{
			HorizontalAlignment = HorizontalAlignment.Stretch
		});
		setUp.Margin = new Avalonia.Thickness(0, 12, 0, 0);

		_list.Margin = new Avalonia.Thickness(0, 10, 0, 0);
		_currentHost.Margin = new Avalonia.Thickness(0, 10, 0, 0);

		var scroller = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
		var body = new StackPanel();
		body.Children.Add(AcText.Make(Strings.QueueNowProcessing, HeadingStyle));
		body.Children.Add(_currentHost);
		body.Children.Add(section);
		body.Children.Add(_list);
		body.Children.Add(setUp);
		scroller.Content = body;
		Content = scroller;

		_queue.Changed += Rebuild;
		// Removing the handler when the rail leaves the visual tree stops the queue from calling
		// Rebuild on a control that is no longer shown.
		DetachedFromVisualTree += (_, _) => _queue.Changed -= Rebuild;
		Rebuild();
	}

	/// <summary>
	/// The current slot shows one of three things: the running job's card, a Start-next button when
	/// nothing runs but jobs wait, or an idle placeholder. For example, with no running job and 2
	/// pending jobs, the slot shows the button and the badge reads 2. The list then gets cards at
	/// index 0 and 1, where the first has its up arrow disabled and the second its down arrow.
	/// </summary>
	private void Rebuild()
	{
		_currentHost.Children.Clear();
		var running = _queue.Current;
		if (running != null)
			_currentHost.Children.Add(Card(running, running: true, index: 0, last: true));
		else if (_queue.Count > 0)
			_currentHost.Children.Add(new AcButton(Strings.QueueStartNext, _onStartNext,
				variant: "green", size: "sm", icon: Icons.Play) { HorizontalAlignment = HorizontalAlignment.Stretch });
		else
			_currentHost.Children.Add(Placeholder(Strings.QueueIdle));

		_count.Text = _queue.Count.ToString();
		// The badge is hidden at zero, so an empty queue shows no "0" next to the heading.
		_countBadge.IsVisible = _queue.Count > 0;

		_list.Children.Clear();
		if (_queue.Count == 0)
		{
			_list.Children.Add(Placeholder(Strings.QueueEmpty));
			return;
		}
		// Each index is passed along so Card can tell whether the job is first or last and disable
		// the matching arrow.
		for (var i = 0; i < _queue.Count; i++)
			_list.Children.Add(Card(_queue.Pending[i], running: false, index: i, last: i == _queue.Count - 1));
	}

	/// <summary>
	/// Each row is a three-column grid, with move arrows on the left, name and detail in the
	/// stretching middle column, and a remove button on the right. A running card fills only the
	/// middle column and keeps a green border at all times.
	/// </summary>
	private Control Card(QueueJob job, bool running, int index, bool last)
	{
		var name = AcText.Make(job.Name, NameStyle);
		name.TextTrimming = TextTrimming.CharacterEllipsis;
		var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
		info.Children.Add(name);
		info.Children.Add(AcText.Make(job.Detail, DetailStyle));

		var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 9 };
		Grid.SetColumn(info, 1);
		row.Children.Add(info);

		if (!running)
		{
			var arrows = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
			arrows.Children.Add(MoveButton(Icons.ChevronUp, Strings.QueueMoveUp, job.Id, -1, index > 0));
			arrows.Children.Add(MoveButton(Icons.ChevronDown, Strings.QueueMoveDown, job.Id, 1, !last));

			// The closure captures the job id rather than a position. The queue's Changed event
			// then rebuilds the whole list, so no card needs updating in place.
			var remove = new AcButton(string.Empty, () => _queue.Remove(job.Id),
				variant: "ghost", size: "sm", icon: Icons.X) { VerticalAlignment = VerticalAlignment.Center };
			ToolTip.SetTip(remove, Strings.QueueRemove);

			Grid.SetColumn(arrows, 0);
			Grid.SetColumn(remove, 2);
			row.Children.Add(arrows);
			row.Children.Add(remove);
		}

		var card = new Border
		{
			Background = Palette.CarveBrush,
			BorderBrush = running ? Palette.GreenDarkBrush : Brushes.Transparent,
			BorderThickness = Metrics.Hairline,
			CornerRadius = Metrics.RadiusRow,
			Padding = new Avalonia.Thickness(13, 11),
			Child = row
		};
		// Pending cards show their green border only while hovered. A press is marked handled so
		// that it goes no further than opening the edit callback for this job.
		if (!running)
		{
			card.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
			card.PointerEntered += (_, _) => card.BorderBrush = Palette.GreenDarkBrush;
			card.PointerExited += (_, _) => card.BorderBrush = Brushes.Transparent;
			card.PointerPressed += (_, e) =>
			{
				e.Handled = true;
				_onEdit(job);
			};
		}
		// A tooltip is attached only when the job has tip text, so empty tooltips never appear.
		if (job.Tip.Length > 0)
			ToolTip.SetTip(card, job.Tip);
		return card;
	}

	/// <summary>
	/// A delta of -1 moves the job up and +1 moves it down. It is disabled at the list's ends so a
	/// move never runs past the first or last place.
	/// </summary>
	private Control MoveButton(Geometry icon, string tip, int id, int delta, bool enabled)
	{
		var button = new AcButton(string.Empty, () => _queue.Move(id, delta),
			variant: "ghost", size: "sm", icon: icon)
		{
			IsEnabled = enabled
		};
		ToolTip.SetTip(button, tip);
		return button;
	}

	/// <summary>
	/// Empty-state text is wrapped and centred inside the same dashed shell as the set-up button.
	/// </summary>
	private static Control Placeholder(string message)
	{
		var text = AcText.Make(message, DetailStyle);
		text.TextWrapping = TextWrapping.Wrap;
		text.TextAlignment = TextAlignment.Center;
		text.Margin = new Avalonia.Thickness(14, 14);
		return DashedShell(text);
	}
}
