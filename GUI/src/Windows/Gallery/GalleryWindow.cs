/*
 * Builds a standalone showcase window that renders the custom controls from GUI.Controls as
 * labelled sections stacked in one scrolling column. Each Build method returns one control tree,
 * Section puts a heading above it, and Row lays items out in a wrapping horizontal strip. The
 * toast host and modal host are instance fields layered over the scroll view. The builders that
 * show toasts or open a modal are therefore instance methods. The whole tree is built once, in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GUI.Controls;
using GUI.Theme;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace GUI.Windows.Gallery;

public class GalleryWindow : Window
{
    public GalleryWindow()
    {
        // AcStyles is added after the theme so that, for equal selectors, its setters are applied
        // later and can override the theme's.
        Styles.Add(GUI.Theme.AutocamTheme.Instance);
        Styles.Add(AcStyles.Instance);
        Title = "Autocam Components";
        Icon = AppIcon.Load();
        Width = 1180;
        Height = 860;

        // MaxWidth 900 with left alignment keeps every section from stretching across the full
        // 1180-wide window.
        StackPanel root = new() { Margin = GUI.Theme.Metrics.PanelPadding, Spacing = 33, MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(Section("Typography", BuildTypography()));
        root.Children.Add(Section("Icons", BuildIcons()));
        root.Children.Add(Section("Buttons", BuildButtons()));
        root.Children.Add(Section("Text fields", BuildTextFields()));
        root.Children.Add(Section("File rows", BuildFileRows()));
        root.Children.Add(Section("Select", BuildSelects()));
        root.Children.Add(Section("Toggles", BuildToggles()));
        root.Children.Add(Section("Sliders", BuildSliders()));
        root.Children.Add(Section("Progress", BuildProgress()));
        root.Children.Add(Section("Segmented", BuildSegmented()));
        root.Children.Add(Section("Stepper", BuildStepper()));
        root.Children.Add(Section("Chips and cards", BuildCards()));
        root.Children.Add(Section("Toast", BuildToasts()));
        root.Children.Add(Section("Modal", BuildModal()));
        root.Children.Add(Section("Collapse", BuildCollapse()));
        root.Children.Add(Section("Focus", new TextBlock
        {
            Text = "Tab through this window to verify focus rings; mouse clicks should not show them.",
            FontSize = 12.5,
            Foreground = GUI.Theme.Palette.Text2Brush,
        }));

        // A Panel overlays its children in the order they are added. The toast and modal hosts
        // come after the ScrollViewer, so they draw above the content and do not scroll with it.
        // The modal host is added last and sits above the toasts.
        Panel layered = new();
        layered.Children.Add(new ScrollViewer { Content = root });
        layered.Children.Add(_toasts);
        layered.Children.Add(_modals);
        Content = layered;
    }

    /// <summary>
    /// Field initializers run before the constructor body, so both hosts already exist when the
    /// constructor and the builders reference them.
    /// </summary>
    private readonly AcToastHost _toasts = new();
    private readonly AcModalHost _modals = new();

    /// <summary>
    /// Gives each demo a heading from AcLabels.Section followed by its content, with 12 of vertical
    /// spacing.
    /// </summary>
    private static Control Section(string title, Control content)
    {
        StackPanel panel = new() { Spacing = 12 };
        panel.Children.Add(AcLabels.Section(title));
        panel.Children.Add(content);
        return panel;
    }

    /// <summary>
    /// A WrapPanel moves items to a new line when the row runs out of width. The same 12 gap is
    /// used between items and between lines.
    /// </summary>
    private static Control Row(params Control[] items)
    {
        WrapPanel panel = new() { Orientation = Orientation.Horizontal, ItemSpacing = 12, LineSpacing = 12 };
        foreach (Control item in items)
        {
            panel.Children.Add(item);
        }

        return panel;
    }

    /// <summary>
    /// The size and weight in each label are literal text, not read from the token. Changing a
    /// Typography token therefore leaves its label stating the old values.
    /// </summary>
    private static Control BuildTypography()
    {
        StackPanel panel = new() { Spacing = 8 };
        panel.Children.Add(AcText.Make("View title 20 / 600", GUI.Theme.Typography.ViewTitle));
        panel.Children.Add(AcText.Make("Section heading 16 / 600", GUI.Theme.Typography.SectionHeading));
        panel.Children.Add(AcText.Make("Base 14 / 400", GUI.Theme.Typography.Base));
        panel.Children.Add(AcText.Make("Body 13 / 400", GUI.Theme.Typography.Body));
        panel.Children.Add(AcText.Make("Button label 12.5 / 600", GUI.Theme.Typography.ButtonLabel));
        panel.Children.Add(AcText.Make("Field label 11.5 / 600", GUI.Theme.Typography.FieldLabel));
        panel.Children.Add(AcText.MakeTabular("Tabular numerals 00:12:34.567", GUI.Theme.Typography.Body));
        return panel;
    }

    /// <summary>
    /// The display names are paired with the geometries by hand and are used only as captions.
    /// </summary>
    private static Control BuildIcons()
    {
        (string Name, Avalonia.Media.Geometry Path)[] icons =
        [
            ("chevron-down", Icons.ChevronDown), ("chevron-left", Icons.ChevronLeft), ("chevron-right", Icons.ChevronRight),
            ("check", Icons.Check), ("folder", Icons.Folder), ("search", Icons.Search), ("eye", Icons.Eye), ("play", Icons.Play),
            ("pause", Icons.Pause), ("stop", Icons.Stop), ("record", Icons.Record), ("plus", Icons.Plus), ("x", Icons.X),
            ("camera", Icons.Camera), ("link", Icons.Link), ("image", Icons.Image), ("question", Icons.QuestionCircle),
            ("star", Icons.Star)
        ];
        System.Collections.Generic.List<Control> cells = new();
        foreach ((string name, Avalonia.Media.Geometry path) in icons)
        {
            // Each cell has a fixed width of 76, so the wrapped icons line up in columns.
            cells.Add(new StackPanel
            {
                Spacing = 6,
                Width = 76,
                Children =
                {
                    new IconControl(path, 24, 1.7)
                    {
                        Foreground = Palette.Text2Brush,
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = name,
                        FontSize = 10.5,
                        Foreground = Palette.Text3Brush,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            });
        }

        return Row(cells.ToArray());
    }

    /// <summary>
    /// The third argument picks the variant and the fourth picks the size. Only the first button
    /// has a click action; the others pass null.
    /// </summary>
    private Control BuildButtons()
    {
        StackPanel panel = new() { Spacing = 12 };
        panel.Children.Add(Row(
            new AcButton("Start processing", () => _toasts.Show("Green clicked"), "green"),
            new AcButton("Ghost", null, "ghost"),
            new AcButton("Dark", null, "dark"),
            new AcButton("Remove", null, "red"),
            new AcButton("Browse", null, "attach")));
        panel.Children.Add(Row(
            new AcButton("Small", null, "ghost", "sm"),
            new AcButton("Large", null, "green", "xl"),
            new AcButton("Play", null, "green", null, Icons.Play),
            new AcButton("With icon", null, "ghost", null, Icons.Folder)));
        // This row shows the disabled look for each of the four main variants side by side.
        panel.Children.Add(Row(
            new AcButton("Disabled", null, "green") { IsEnabled = false },
            new AcButton("Disabled", null, "ghost") { IsEnabled = false },
            new AcButton("Disabled", null, "dark") { IsEnabled = false },
            new AcButton("Disabled", null, "red") { IsEnabled = false }));
        return panel;
    }

    /// <summary>
    /// Composes a header chip by attaching a small bar and a percentage to a ghost button.
    /// </summary>
    private Control BuildProgress()
    {
        AcProgressBar determinate = AcProgressBar.CreateStretched();
        determinate.Value = 0.65;
        AcButton stateControl = new("Processing - 2 queued", () => _toasts.Show("Header chip clicked"), "ghost", "sm");
        AcProgressBar inlineProgress = new(120) { VerticalAlignment = VerticalAlignment.Center, Value = 0.42 };
        // The "42%" text is typed in and not bound to the inline bar's 0.42 Value. The two must be
        // kept in step by hand.
        TextBlock inlinePercent = AcText.MakeTabular("42%", new GUI.Theme.TextStyleToken(
            12.5,
            FontWeight.SemiBold,
            GUI.Theme.Palette.Text2Brush));
        inlinePercent.VerticalAlignment = VerticalAlignment.Center;
        // Trailing items appear in the order they are added: first the bar, then the percentage.
        stateControl.AddTrailing(inlineProgress);
        stateControl.AddTrailing(inlinePercent);

        StackPanel panel = new() { Spacing = 12 };
        panel.Children.Add(Row(
            new AcProgressBar(180) { Value = 0.42, VerticalAlignment = VerticalAlignment.Center },
            new AcProgressBar(180) { IsIndeterminate = true, VerticalAlignment = VerticalAlignment.Center }));
        // The Border gives the stretched bar a fixed 400 width to fill.
        panel.Children.Add(new Border { Width = 400, HorizontalAlignment = HorizontalAlignment.Left, Child = determinate });
        panel.Children.Add(Row(stateControl));
        return panel;
    }

    private static Control BuildTextFields()
    {
        // The Clear lambda captures withActions itself. It can only run after a click, by which
        // point the local is assigned. Paste is an empty handler.
        AcTextField withActions = new("Output name", "match.mkv");
        withActions.AddTrailingAction("Paste", () => { });
        withActions.AddTrailingAction("Clear", () => withActions.Text = string.Empty);

        StackPanel panel = new() { Spacing = 12, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new AcTextField("Label", "Placeholder text"));
        panel.Children.Add(new AcTextField("Stream key", "Paste your stream key") { Text = "live_4839_xxxxxxxx" });
        panel.Children.Add(withActions);
        panel.Children.Add(new AcTextField("Password", null, null, true) { Text = "hunter2" });
        // Opacity is set here alongside IsEnabled, so the faded look of this field comes from this
        // line.
        panel.Children.Add(new AcTextField("Disabled", "Cannot type here") { IsEnabled = false, Opacity = 0.45 });
        return panel;
    }

    private Control BuildFileRows()
    {
        // The long Path shows how the row copes with text wider than the 520 column. The first row
        // passes no callback and keeps its placeholder.
        AcFileRow filled = new(Icons.Folder, "No file selected", () => _toasts.Show("Browse clicked"))
        {
            Path = "/Users/jdoe/Matches/2026-08-02_final_left_camera_4k_60fps_recording.mp4"
        };
        StackPanel panel = new() { Spacing = 12, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new AcFileRow(Icons.Folder, "No file selected"));
        panel.Children.Add(filled);
        return panel;
    }

    private Control BuildSelects()
    {
        StackPanel panel = new() { Spacing = 12, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };
        // The arguments are the items, the initial index, a change callback, the label, and an
        // optional placeholder. The second select starts at -1, paired with a placeholder string.
        panel.Children.Add(new AcSelect(["Soccer", "Basketball", "Handball", "Futsal", "Ice hockey"], 0, _ => { }, "Sport"));
        panel.Children.Add(new AcSelect(["1080p", "1440p", "4K"], -1, null, "Resolution", "Choose resolution"));
        panel.Children.Add(new AcSelect(["Locked"], 0, null, "Disabled") { IsEnabled = false });
        return panel;
    }

    private static Control BuildToggles()
    {
        // Local helper that puts a caption to the right of a toggle, centred vertically.
        Control Labeled(string text, AcToggle toggle)
        {
            StackPanel stack = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
            stack.Children.Add(toggle);
            stack.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                Foreground = GUI.Theme.Palette.Text2Brush,
                VerticalAlignment = VerticalAlignment.Center
            });
            return stack;
        }

        return Row(
            Labeled("Off", new AcToggle()),
            Labeled("On", new AcToggle(true)),
            Labeled("Disabled off", new AcToggle(false) { IsEnabled = false }),
            Labeled("Disabled on", new AcToggle(true) { IsEnabled = false }));
    }

    private static Control BuildSliders()
    {
        // Step 0 and step 1 are used on the two sliders, contrasting continuous and discrete
        // movement. The row formatter renders the stepped value with no decimals; for example, 12
        // shows as "12 Mbps" and 12.6 shows as "13 Mbps".
        AcSlider continuous = new(0, 100, 65, step: 0) { Width = 320 };
        AcSlider stepped = new(2, 24, 12, step: 1) { Width = 320 };
        StackPanel panel = new() { Spacing = 16, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(continuous);
        panel.Children.Add(AcSlider.CreateRow("Bitrate", stepped, value => $"{value:0} Mbps"));
        panel.Children.Add(new AcSlider(0, 100, 30, step: 0) { Width = 320, IsEnabled = false });
        return panel;
    }

    /// <summary>
    /// The callback receives a zero-based index, so choosing "Stream" shows "Segment 2 selected".
    /// The second control relies on the defaults for the remaining constructor arguments.
    /// </summary>
    private Control BuildSegmented()
    {
        StackPanel panel = new() { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new AcSegmented(
            [
                new AcSegmentItem("File", Icons.Folder),
                new AcSegmentItem("Camera", Icons.Camera),
                new AcSegmentItem("Stream", Icons.Link)
            ],
            0,
            i => _toasts.Show($"Segment {i} selected"),
            "Source"));
        panel.Children.Add(new AcSegmented([new AcSegmentItem("Basic"), new AcSegmentItem("Advanced")]));
        return panel;
    }

    private Control BuildStepper()
    {
        // These static pills show the Done, Current and default states in the header size. They
        // are not linked to the footer stepper below.
        Control pills = Row(
            new AcStepPill(1, "Source", StepPillSize.Header) { State = StepState.Done },
            new AcStepPill(2, "Sport", StepPillSize.Header) { State = StepState.Current },
            new AcStepPill(3, "Field", StepPillSize.Header));
        // Clicking a step only shows a toast; it does not change CurrentStep. The i + 1 turns the
        // zero-based index into a one-based step number, so clicking "Field" (index 2) shows "Jump
        // to step 3".
        AcFooterStepper stepper = new(["Source", "Sport", "Field", "Output", "Review"], i => _toasts.Show($"Jump to step {i + 1}"));
        // Records the highest step reached, so going back does not undo the done marks.
        int furthest = 0;
        // CurrentStep is read back after the assignment, so furthest follows whatever value the
        // stepper actually keeps. Range(0, furthest) marks steps before furthest as done. For
        // example, Next twice gives step 2 with {0,1} done. Back once then gives step 1, but {0,1}
        // stays done.
        void Move(int delta)
        {
            stepper.CurrentStep += delta;
            furthest = Math.Max(furthest, stepper.CurrentStep);
            stepper.SetDoneSteps(Enumerable.Range(0, furthest));
        }

        Control navigation = Row(
            new AcButton("Back", () => Move(-1), "ghost", "sm"),
            new AcButton("Next", () => Move(1), "green", "sm"));
        StackPanel panel = new() { Spacing = 16 };
        panel.Children.Add(pills);
        panel.Children.Add(new Border
        {
            Background = Palette.BgDeepBrush,
            CornerRadius = Metrics.RadiusRow,
            Padding = new Thickness(16, 13),
            Child = stepper
        });
        panel.Children.Add(navigation);
        panel.Children.Add(new TextBlock { Text = "Shrink the window until the stepper collapses non-current pills to dots.", FontSize = 11.5, Foreground = Palette.Text3Brush });
        return panel;
    }

    /// <summary>
    /// Builds three cards that act as a single-selection group.
    /// </summary>
    private Control BuildCards()
    {
        List<AcSelectionCard> cards =
        [
            new(Icons.Camera, "Single camera", "One fixed wide-angle camera covering the field."),
            new(Icons.Image, "Stitched pair", "Two synchronized cameras stitched into one panorama."),
            new(Icons.Link, "Live stream", "Pull the source from an RTSP or SRT stream.")
        ];
        for (int index = 0; index < cards.Count; index++)
        {
            // A for-loop variable is shared across all iterations. Capturing index directly would
            // leave every handler seeing 3 after the loop ends, so the value is copied here.
            int selectedIndex = index;
            cards[index].Width = 270;
            cards[index].Clicked += (_, _) =>
            {
                // Selects only the clicked card and clears the others, so exactly one card is
                // selected after any click.
                for (int other = 0; other < cards.Count; other++)
                {
                    cards[other].IsSelected = other == selectedIndex;
                }
            };
        }
        // Sets the initial selection after the handlers are wired, so the first card starts out
        // selected.
        cards[0].IsSelected = true;

        StackPanel panel = new() { Spacing = 16 };
        panel.Children.Add(Row(AcLabels.Chip("Video sources", Icons.Folder), AcLabels.Chip("No icon chip")));
        panel.Children.Add(Row(cards.ToArray()));
        return panel;
    }

    /// <summary>
    /// Three back-to-back Show calls demonstrate how the host stacks several toasts at once.
    /// </summary>
    private Control BuildToasts()
    {
        return Row(
            new AcButton("Show toast", () => _toasts.Show("Settings saved"), "dark"),
            new AcButton("Show 3 stacked", () =>
            {
                _toasts.Show("First toast");
                _toasts.Show("Second toast");
                _toasts.Show("Third toast");
            }, "dark"));
    }

    /// <summary>
    /// The modal body is built inside the click handler. Each open therefore gets a fresh text
    /// field, and nothing typed is kept between opens.
    /// </summary>
    private Control BuildModal()
    {
        return Row(new AcButton("Open modal", () =>
        {
            AcTextField field = new("Stream key", "Paste key");
            StackPanel body = new() { Spacing = 16 };
            body.Children.Add(new TextBlock { Text = "Modal body content with an input and actions.", FontSize = 12.5, Foreground = GUI.Theme.Palette.Text2Brush });
            body.Children.Add(field);
            StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(new AcButton("Cancel", () => _modals.Close(), "ghost"));
            // Save closes the modal first and then shows the toast.
            actions.Children.Add(new AcButton("Save", () => { _modals.Close(); _toasts.Show("Saved"); }, "green"));
            body.Children.Add(actions);
            _modals.Show(body, "Edit destination");
        }, "dark"));
    }

    /// <summary>
    /// The body starts inside the collapse. The zoom slider covers 1 to 4 and is formatted to one
    /// decimal, so its starting value of 2.2 shows as "2.2x".
    /// </summary>
    private Control BuildCollapse()
    {
        StackPanel body = new() { Spacing = 12 };
        body.Children.Add(new AcTextField("Advanced option", "Value"));
        body.Children.Add(AcSlider.CreateRow("Zoom limit", new AcSlider(1, 4, 2.2, step: 0) { Width = 320 }, value => $"{value:0.0}x"));
        return new AcCollapse("Show advanced settings", body);
    }
}
