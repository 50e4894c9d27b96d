using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GUI.Controls;
using GUI.Localization;
using GUI.Theme;
using Core.Utils;
using Avalonia.Threading;
using GUI.Common;

namespace GUI.Windows.Wizard;

/// <summary>A searchable, filterable list of the shipped <see cref="StitchCalibration.Models"/>.
/// A wide (<see cref="ModalWidth"/>) modal: match details wrap across lines rather than being
/// cut off, with no sideways scrolling. Favourites float to a top group, persisted in the app
/// state.</summary>
internal static class CalibrationPicker
{
    private const double ModalWidth = 760;
    private const double ListHeight = 380;

    private static readonly TextStyleToken GroupStyle = new(10.5, FontWeight.SemiBold, Palette.Text3Brush, LetterSpacing: 0.6, Uppercase: true);
    private static readonly TextStyleToken TitleStyle = new(13, FontWeight.SemiBold, Palette.TextBrush);
    private static readonly TextStyleToken SubStyle = new(11.5, FontWeight.Normal, Palette.Text3Brush);

    /// <summary>Present the picker. Picking a row runs <paramref name="onPicked"/> and closes the
    /// modal; dismissing it leaves the caller's current calibration alone.</summary>
    public static void Show(IWizardHost host, string selectedId, Action<CalibrationModel> onPicked)
    {
        // Re-read on every open so a star toggled elsewhere is shown right away.
        HashSet<string> favourites = new(AppState.Load().FavouriteCalibrations ?? System.Array.Empty<string>());

        // Setup keys that have a fisheye calibration, so their pinhole variants can be hidden.
        HashSet<string> fisheyeSetups = StitchCalibration.Models
            .Where(model => model.HasMeta && model.Type == CalibrationType.Fisheye)
            .Select(model => model.SetupKey).ToHashSet(StringComparer.Ordinal);

        // The current query and brand are captured by Render and the chip handlers, so each
        // keystroke or chip click re-filters against the latest values.
        string query = string.Empty;
        string brand = string.Empty;
        // Filled by the loop below before any chip can be clicked, so each handler sees every chip
        // when it restyles them.
        List<(AcButton Chip, string Value)> chipButtons = [];

        StackPanel list = new() { Spacing = 6 };
        ScrollViewer scroll = new() { Height = ListHeight, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = list };

        AcTextField search = new(placeholder: Strings.CalibSearchPlaceholder, onChanged: text =>
        {
            query = text;
            Render();
        });

        StackPanel chips = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach ((string label, string value) in BrandChips())
            chipButtons.Add((new AcButton(label, () =>
            {
                brand = value;
                foreach ((AcButton other, string chipValue) in chipButtons)
                    SetChipSelected(other, brand == chipValue);
                Render();
            }, value.Length == 0 ? "green" : "dark", "sm"), value));
        foreach (AcButton chip in chipButtons.Select(entry => entry.Chip))
            chips.Children.Add(chip);

        StackPanel content = new() { Spacing = 12 };
        content.Children.Add(AcText.Make(Strings.CalibChooseSubtitle, new TextStyleToken(12, FontWeight.Normal, Palette.Text3Brush)));
        content.Children.Add(search);
        content.Children.Add(chips);
        content.Children.Add(scroll);
        // The subtitle is the only prose in the header, so let it wrap.
        if (content.Children[0] is TextBlock subtitle) subtitle.TextWrapping = TextWrapping.Wrap;

        host.ShowModal(content, Strings.CalibChooseTitle, ModalWidth, dismissible: true);
        // Deferred a frame so the modal is actually on screen -- focusing the search box synchronously
        // fails to find a realised TextBox.
        Dispatcher.UIThread.Post(search.FocusInput, DispatcherPriority.Background);
        // First fill of the list, with an empty query and no brand, so every entry that isn't a
        // hidden pinhole variant is shown.
        Render();

        void Render()
        {
            // A full rebuild each time: rows capture favourites and selectedId in their handlers,
            // so rebuilding is how a star toggle reaches the favourites group and the row colours.
            list.Children.Clear();
            List<CalibrationModel> matches = StitchCalibration.Models
                .Where(model => Matches(model, query, brand) && !IsStaleFisheyeSuggestion(model))
                .OrderBy(model => MatchRank(model, query))
                .ToList(); // stable sort: best match on top, catalogue order within a tier

            if (matches.Count == 0)
            {
                TextBlock empty = AcText.Make(Strings.CalibNoMatches(query), SubStyle);
                empty.Margin = new Thickness(4, 10, 0, 0);
                empty.TextWrapping = TextWrapping.Wrap;
                list.Children.Add(empty);
                return;
            }

            // Favourites are pulled out of the ranked list in rank order, and the loop below skips
            // them, so a starred model appears once, under the favourites heading only.
            List<CalibrationModel> favouriteMatches = matches.Where(model => favourites.Contains(model.Id)).ToList();
            if (favouriteMatches.Count > 0)
            {
                AddHeading(Strings.CalibFavourites);
                foreach (CalibrationModel model in favouriteMatches) list.Children.Add(AddEntry(model));
            }

            // Headings are emitted on change only, so a camera whose rows are split by ranking
            // gets a heading for each run rather than one merged group.
            string? currentGroup = null;
            foreach (CalibrationModel model in matches.Where(model => !favourites.Contains(model.Id)))
            {
                string group = Heading(model);
                if (group != currentGroup)
                {
                    AddHeading(group);
                    currentGroup = group;
                }
                list.Children.Add(AddEntry(model));
            }
        }

        // Hides the pinhole variant of a rig that also has a fisheye calibration, unless it is the
        // current selection, starred, or asked for by name in the query.
        bool IsStaleFisheyeSuggestion(CalibrationModel model) =>
            model.HasMeta
            && model.Type == CalibrationType.Pinhole
            && fisheyeSetups.Contains(model.SetupKey)
            && model.Id != selectedId
            && !favourites.Contains(model.Id)
            && !query.Contains(Strings.CalibTypePinhole, StringComparison.OrdinalIgnoreCase);

        void AddHeading(string text)
        {
            TextBlock heading = AcText.Make(text, GroupStyle);
            // The first heading sits close to the top of the list; later ones get extra space to
            // separate groups.
            heading.Margin = new Thickness(4, list.Children.Count == 0 ? 2 : 12, 0, 2);
            list.Children.Add(heading);
        }

        Control AddEntry(CalibrationModel model)
        {
            bool selected = model.Id == selectedId;

            AcButton star = new(string.Empty, null, "ghost", "sm", Icons.Star)
            { Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Center };
            star.Padding = new Thickness(0);
            star.CornerRadius = Metrics.RadiusSmall;
            star.Foreground = favourites.Contains(model.Id) ? Palette.GreenBrush : Palette.Text3Brush;
            // Hidden rather than removed, so the grid keeps its third column and titles of custom
            // rows line up with the rest.
            star.IsVisible = !model.IsCustom; // custom files can't be starred
            ToolTip.SetTip(star, Strings.CalibFavouriteTip);
            star.Click += (_, e) =>
            {
                // Marked handled so the click doesn't also reach the row and pick the model.
                e.Handled = true;
                // Remove returns false when the id wasn't starred, so one line toggles either way.
                if (!favourites.Remove(model.Id)) favourites.Add(model.Id);
                AppState.SaveFavouriteCalibrations(favourites);
                Render();
            };

            // Title, then the detail chips, then the note (or the custom-file hint).
            StackPanel info = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(RowTitle(model));
            if (model.Details.Count > 0)
            {
                WrapPanel chips = new() { Orientation = Orientation.Horizontal, ItemSpacing = 4, LineSpacing = 4, Margin = new Thickness(0, 4, 0, 0) };
                foreach (string detail in model.Details)
                    chips.Children.Add(AcLabels.MetaChip(detail, Palette.SurfaceBrush));
                info.Children.Add(chips);
            }
            string note = model.IsCustom ? Strings.CalibCustomFileHint : model.Note;
            if (note.Length > 0)
            {
                TextBlock noteBlock = AcText.Make(note, SubStyle);
                noteBlock.TextWrapping = TextWrapping.Wrap;
                info.Children.Add(noteBlock);
            }

            Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
            IconControl icon = new(model.IsCustom ? Icons.Folder : Icons.Camera, 16, 2)
            { Foreground = Palette.Text2Brush, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(icon, 0);
            Grid.SetColumn(info, 1);
            Grid.SetColumn(star, 2);
            grid.Children.Add(icon);
            grid.Children.Add(info);
            grid.Children.Add(star);

            Border row = new()
            {
                Padding = new Thickness(14, 12),
                CornerRadius = Metrics.RadiusRow,
                Background = selected ? Palette.GreenA06Brush : Palette.CarveBrush,
                BorderBrush = selected ? Palette.GreenBrush : Palette.ClearBrush,
                BorderThickness = Metrics.Hairline,
                Cursor = new Cursor(StandardCursorType.Hand),
                // Only the border animates: hover and focus only ever change the edge.
                Transitions = [Anim.Brush(Border.BorderBrushProperty, Motion.Micro)],
                Child = grid,
            };
            row.Focusable = true;
            // The selected row keeps its green edge; hover and focus only restyle the others.
            row.PointerEntered += (_, _) => { if (!selected) row.BorderBrush = Palette.GreenDarkBrush; };
            // A focused row keeps its hover edge after the pointer leaves, so keyboard focus stays
            // visible.
            row.PointerExited += (_, _) => { if (!selected && !row.IsFocused) row.BorderBrush = Palette.ClearBrush; };
            row.GotFocus += (_, _) =>
            {
                if (!selected) row.BorderBrush = Palette.GreenDarkBrush;
                row.BringIntoView();
            };
            row.LostFocus += (_, _) => { if (!selected) row.BorderBrush = Palette.ClearBrush; };
            // The modal closes before the callback runs, so the caller acts with the picker
            // already gone.
            void Pick() { host.CloseModal(); onPicked(model); }
            row.PointerPressed += (_, e) =>
            {
                // Handled so the press doesn't fall through to the overlay, which closes the modal
                // on tap.
                e.Handled = true;
                Pick();
            };
            row.KeyDown += (_, e) =>
            {
                if (e.Key is not (Key.Enter or Key.Space)) return;
                e.Handled = true;
                Pick();
            };
            return row;
        }

        TextBlock RowTitle(CalibrationModel model)
        {
            // Entries with metadata lead with the camera name, the label dimmed after it.
            TextBlock title = AcText.Make(model.Title, TitleStyle);
            // The camera name replaces the plain text, so an entry with metadata but an empty
            // title keeps just the title text set above.
            if (model.HasMeta && model.Title.Length > 0)
            {
                title.Inlines = new Avalonia.Controls.Documents.InlineCollection
                {
                    new Avalonia.Controls.Documents.Run(model.Camera),
                    new Avalonia.Controls.Documents.Run($"  {model.Title}") { Foreground = Palette.Text2Brush },
                };
            }
            title.TextWrapping = TextWrapping.Wrap;
            return title;
        }

        // The heading the row sits under: custom files, files without metadata, otherwise the camera.
        string Heading(CalibrationModel model)
        {
            if (model.IsCustom) return Strings.CalibCustomFile;
            if (!model.HasMeta) return Strings.CalibOtherFiles;
            return model.Camera;
        }
    }

    /// <summary>Restyle a filter chip after another one became the selection.</summary>
    private static void SetChipSelected(AcButton chip, bool selected)
    {
        // Drops the opposite class first and adds the wanted one only if absent, so repeated
        // clicks never stack duplicate classes.
        chip.Classes.Remove(selected ? "dark" : "green");
        if (!chip.Classes.Contains(selected ? "green" : "dark")) chip.Classes.Add(selected ? "green" : "dark");
    }

    /// <summary>The brand filter chips: everything, then every brand that has a model worth
    /// showing.</summary>
    private static IEnumerable<(string Label, string Value)> BrandChips()
    {
        yield return (Strings.CalibBrandAll, string.Empty);
        // Distinct keeps catalogue order, so chips appear in the order brands first occur; files
        // without metadata give no chip.
        foreach (string brand in StitchCalibration.Models.Where(model => model.HasMeta).Select(model => model.Brand).Distinct())
            yield return (brand, brand);
    }

    /// <summary>Whether a model matches both the brand chip and the free-text query.</summary>
    private static bool Matches(CalibrationModel model, string query, string brand)
    {
        // An empty brand means the "all" chip and lets every model through.
        if (brand.Length > 0 && model.Brand != brand) return false;
        return SearchMatch.Matches(Haystack(model), query);
    }

    /// <summary>Relevance of the query against the model's searchable text, used for ordering
    /// (see <see cref="SearchMatch.Rank"/>).</summary>
    private static int MatchRank(CalibrationModel model, string query) =>
        SearchMatch.Rank(Haystack(model), query);

    /// <summary>
    /// Everything the user might type is searched as one space-joined string, e.g. brand, model
    /// names, title and file name together.
    /// </summary>
    private static string Haystack(CalibrationModel model) => string.Join(' ', [
        model.Brand, ..model.Models, model.Title, model.TypeName, ..model.Details, model.Note,
        model.FileName, ..model.Keywords]);
}
