using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GUI.Localization;
using GUI.Theme;

namespace GUI.Controls
{
    /// <summary>
    /// A file row holding any number of files. Empty state: "No …" + Browse…; one file: its name
    /// beside Browse…; several files: a "+N more" chip beside Browse… and one chip per file
    /// (name + remove ×) under the row. Files can be dropped onto the row.
    /// Owns rendering only: <see cref="FileRemoved"/> is per file, the caller owns the list.
    /// </summary>
    public class AcMultiFileRow : UserControl
    {
        readonly TextBlock _pathText;
        readonly Border _moreChip;
        readonly TextBlock _moreChipText;
        readonly AcButton _browse;
        readonly WrapPanel _fileChips;
        readonly WrapPanel _metaChips;
        readonly Border _note;
        readonly TextBlock _noteText;
        readonly string _emptyText;
        readonly RowChrome _chrome;

        /// <summary>
        /// Never null: starts empty and is replaced only by SetFiles. The caller's list is kept as
        /// given.
        /// </summary>
        IReadOnlyList<string> _files;

        /// <summary>A single file's remove × on its chip. The caller owns removal — remove, then <c>SetFiles</c>.</summary>
        public event Action<string>? FileRemoved;

        public AcMultiFileRow(Geometry icon, string emptyText, Action onBrowse,
            string? browseText = null, Action<IReadOnlyList<string>>? onDrop = null)
        {
            // Set before UpdateRow, which reads the count and first entry.
            _files = Array.Empty<string>();
            _emptyText = emptyText;

            _moreChipText = new TextBlock
            {
                FontSize = 11, Foreground = Palette.Text2Brush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _moreChip = new Border
            {
                Background = Palette.SurfaceHighBrush,
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Child = _moreChipText,
                IsVisible = false,
            };

            // Columns: icon (53 px), a 1 px divider, path text filling the rest, then the "+N
            // more" chip and Browse at their own widths.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("53,1,*,Auto,Auto"),
                Children =
                {
                    new IconControl(icon, 21, 1.7)
                    {
                        Foreground = Palette.Text2Brush,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    }.Col(0),
                    new Border { Background = Palette.CarveLineBrush }.Col(1),
                    (_pathText = new TextBlock
                    {
                        FontSize = 13.5,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(14, 0),
                    }).Col(2),
                    _moreChip.Col(3),
                    (_browse = new AcButton(browseText ?? Strings.Browse, onBrowse,
                        "attach")).Col(4),
                },
            };
            var header = Carve.CreateRow();
            header.Child = grid;
            // The chrome returned here is kept for Flash and for the drag state.
            _chrome = Carve.Wire(header, this, Palette.GreenDarkBrush);
            // Drag-over intent: the row shows its dragging state while files are held over it.
            if (onDrop != null)
                Carve.WireDrop(header, _chrome.SetDragging, onDrop);

            _fileChips = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                ItemSpacing = 8,
                LineSpacing = 8,
                Margin = new Thickness(0, 10, 0, 0),
                IsVisible = false,
            };
            _metaChips = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                ItemSpacing = 8,
                LineSpacing = 8,
                Margin = new Thickness(0, 10, 0, 0),
                IsVisible = false,
            };
            _noteText = new TextBlock
            {
                FontSize = 12.5,
                Foreground = Palette.AmberBrush,
                TextWrapping = TextWrapping.Wrap,
            };
            _note = new Border
            {
                Background = Palette.AmberA12Brush,
                CornerRadius = Metrics.RadiusRow,
                Padding = new Thickness(14, 10),
                Margin = new Thickness(0, 10, 0, 0),
                IsVisible = false,
                Child = _noteText,
            };

            // Order sets the stacking: header, file chips, metadata chips, then the note.
            Content = new StackPanel
            {
                Children = { header, _fileChips, _metaChips, _note },
            };

            // Renders the empty state at once, so the row shows emptyText before SetFiles is ever
            // called.
            UpdateRow();
        }

        /// <summary>The current files, in list order.</summary>
        public IReadOnlyList<string> Files => _files;

        /// <summary>The "you changed this" cue: scroll the row into view and flash it.</summary>
        public void Flash()
        {
            // Scrolled into view first so the flash is actually seen.
            this.BringIntoView();
            _chrome.Flash();
        }

        /// <summary>Show these files: none → the empty state, one → its name, several → "+N more" +
        /// one chip per file under the row.</summary>
        public void SetFiles(IReadOnlyList<string> files)
        {
            _files = files;
            UpdateRow();
        }

        /// <summary>Render these read-only info chips under the row. Pass null or an empty list to clear.</summary>
        public void SetMetadata(IReadOnlyList<string>? chips)
        {
            // Always cleared first, so each call replaces the chips instead of adding to them.
            _metaChips.Children.Clear();
            if (chips == null || chips.Count == 0)
            {
                _metaChips.IsVisible = false;
                return;
            }
            foreach (var chip in chips)
                _metaChips.Children.Add(AcLabels.MetaChip(chip));
            _metaChips.IsVisible = true;
        }

        /// <summary>The amber note under the chips; empty hides it.</summary>
        public void SetNote(string? text)
        {
            _noteText.Text = text;
            // Both null and empty string hide the note.
            _note.IsVisible = !string.IsNullOrEmpty(text);
        }

        /// <summary>While busy: file chips and Browse go muted, so the list can't be edited.</summary>
        public void SetBusy(bool busy)
        {
            _browse.IsEnabled = !busy;
            // Also turns off the remove × on every chip, because disabling the panel disables its
            // children.
            _fileChips.IsEnabled = !busy;
            // Only the opacity shows the muted state; Browse relies on its own disabled look.
            _fileChips.Opacity = busy ? 0.45 : 1;
        }

        void UpdateRow()
        {
            var hasAny = _files.Count > 0;
            // Shows only the first file's name; the rest are reached through the chip below and
            // the tooltip.
            _pathText.Text = hasAny ? Path.GetFileName(_files[0]) : _emptyText;
            _pathText.Foreground = hasAny ? Palette.TextInputBrush : Palette.Text3Brush;
            // Full paths on hover via the row.
            ToolTip.SetTip(this, hasAny ? string.Join(Environment.NewLine, _files) : null);
            // The count leaves out the file already named in the row. Example: 4 files give "+3
            // more".
            _moreChip.IsVisible = _files.Count > 1;
            if (_files.Count > 1)
                _moreChipText.Text = Strings.MoreFiles(_files.Count - 1);

            // Rebuilt from scratch on every update, so no chip from the old list is left over.
            _fileChips.Children.Clear();
            // With exactly one file no chips are shown, because the row already names it.
            _fileChips.IsVisible = _files.Count > 1;
            if (_files.Count > 1)
                foreach (var f in _files)
                    _fileChips.Children.Add(MakeFileChip(f));
        }

        /// <summary>One chip per file: name + the remove × ("Remove" hands the path to the caller).</summary>
        Border MakeFileChip(string file)
        {
            var remove = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(6),
                Background = Palette.ClearBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                Transitions = new Transitions { Anim.Brush(Border.BackgroundProperty, Motion.Micro) },
                Child = new IconControl(Icons.X, 11, 2.5)
                {
                    Foreground = Palette.Text3Brush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            remove.PointerEntered += (_, _) =>
            { remove.Background = Palette.RedA12Brush; ((IconControl)remove.Child!).Foreground = Palette.RedBrush; };
            remove.PointerExited += (_, _) =>
            { remove.Background = Palette.ClearBrush; ((IconControl)remove.Child!).Foreground = Palette.Text3Brush; };
            // The path is raised as given; the row never changes _files itself, so it stays the
            // same until the caller calls SetFiles. Handled stops the press from reaching the row
            // below.
            remove.PointerPressed += (_, e) => { FileRemoved?.Invoke(file); e.Handled = true; };

            return new Border
            {
                Background = Palette.CarveBrush,
                CornerRadius = Metrics.RadiusSmall,
                Padding = new Thickness(12, 6, 8, 6),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            // Name only; two files in different folders with the same name give
                            // chips that look the same, though each removes its own path.
                            Text = Path.GetFileName(file),
                            FontSize = 11.5, Foreground = Palette.TextInputBrush,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        remove,
                    },
                },
            };
        }
    }
}
