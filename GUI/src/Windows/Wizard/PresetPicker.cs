/*
 * Shows a modal listing saved presets, with a search box, rename and delete actions on each row,
 * and an import button. Show keeps local state (the query, a snapshot of entries, the path being
 * renamed, and the path awaiting delete confirmation), and its nested functions capture that
 * state. Every action changes the state and calls Render, which rebuilds the whole list from
 * scratch. Row builds either the inline rename editor or the normal row, depending on that state.
 * Picking a row or importing closes the modal before the caller's callback runs. Describe builds
 * each row's subtitle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Core.Runtime;
using GUI.Common;
using GUI.Controls;
using GUI.Localization;
using GUI.Theme;

namespace GUI.Windows.Wizard;

internal static class PresetPicker
{
    /// <summary>
    /// The list has a fixed height and scrolls only vertically, so long preset lists never stretch
    /// the modal.
    /// </summary>
    private const double ModalWidth = 660;
    private const double ListHeight = 360;

    private static readonly TextStyleToken TitleStyle = new(13, FontWeight.SemiBold, Palette.TextBrush);
    private static readonly TextStyleToken SubStyle = new(11.5, FontWeight.Normal, Palette.Text3Brush);

    public static void Show(IWizardHost host, Action<string> onPicked, Action onImport)
    {
        // Both renaming and confirmingDelete hold a preset path, so at most one row is in each
        // mode. The row buttons clear one when they set the other.
        var query = string.Empty;
        // Searching filters this snapshot without touching disk. The snapshot is re-read only
        // after a rename or delete attempt.
        var entries = PresetStore.List();
        StackPanel list = new() { Spacing = 6 };
        string? renaming = null;
        string? confirmingDelete = null;
        ScrollViewer listView = new()
        {
            Height = ListHeight,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = list,
        };

        // Every change to the text stores the query and rebuilds the list.
        AcTextField search = new(placeholder: Strings.PresetSearchPlaceholder, onChanged: text =>
        {
            query = text;
            Render();
        });
        AcButton import = new(Strings.PresetImport, () =>
        {
            // The modal is closed before onImport runs.
            host.CloseModal();
            onImport();
        }, variant: "dark", size: "sm", icon: Icons.Folder);

        StackPanel body = new() { Spacing = 12 };
        body.Children.Add(AcText.Make(Strings.PresetChooseSubtitle, new TextStyleToken(12, FontWeight.Normal, Palette.Text3Brush)));
        body.Children.Add(search);
        body.Children.Add(listView);
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { import } });
        // Children[0] is the subtitle added just above, and wrapping is switched on for it
        // afterwards.
        if (body.Children[0] is TextBlock subtitle)
        {
            subtitle.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        }

        host.ShowModal(body, Strings.PresetChooseTitle, ModalWidth);
        // Focus is posted at background priority instead of being set during this call, so it runs
        // after the UI-thread work already queued.
        Avalonia.Threading.Dispatcher.UIThread.Post(search.FocusInput, Avalonia.Threading.DispatcherPriority.Background);
        Render();

        // Picking closes the modal and hands only the preset's path to the caller.
        void Pick(PresetStore.Entry entry)
        {
            host.CloseModal();
            onPicked(entry.Path);
        }

        // Shell wraps both the normal row and the edit row in the same frame. Its border starts
        // clear and animates when the event handlers below recolour it.
        Border Shell(Control child)
        {
            Border box = new()
            {
                Background = Palette.CarveBrush,
                BorderBrush = Palette.ClearBrush,
                BorderThickness = Metrics.Hairline,
                CornerRadius = Metrics.RadiusRow,
                Padding = new Thickness(14, 10),
                Child = child,
            };
            // A tap can land anywhere on the row; the border shows which one has it
            // (keyboard focus paints here too, bubbling up from the buttons inside).
            box.Transitions = new Transitions { Anim.Brush(Border.BorderBrushProperty, Motion.Micro) };
            return box;
        }

        Control? Row(PresetStore.Entry entry)
        {
            // The row being renamed is drawn as an editor in place of its normal layout.
            if (entry.Path == renaming)
            {
                AcTextField field = new(placeholder: entry.Name) { Text = entry.Name };
                // Overwriting another preset by renaming must never happen by accident.
                TextBlock question = new()
                {
                    FontSize = 11.5,
                    Foreground = Palette.AmberBrush,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    IsVisible = false,
                    Margin = new Thickness(0, 6, 0, 0),
                };
                // Commit treats an empty or unchanged name as a cancel and does not touch disk. A
                // change of case only (for example "Match" to "match") skips the overwrite check
                // because it is the same preset. If another preset already has the name, the
                // question is shown and the save button turns into a red overwrite button whose
                // click commits with true.
                void Commit(bool overwriteConfirmed)
                {
                    var name = field.Text.Trim();
                    if (name.Length == 0 || name == entry.Name)
                    {
                        renaming = null;
                        Render();
                        return;
                    }

                    if (!overwriteConfirmed
                        && !string.Equals(name, entry.Name, StringComparison.OrdinalIgnoreCase)
                        && PresetStore.Exists(name))
                    {
                        question.Text = Strings.PresetOverwriteQuestion(name);
                        question.IsVisible = true;
                        ShowActions(true);
                        return;
                    }

                    // A failed rename only shows a toast. Rename mode still ends and the list is
                    // reloaded either way.
                    if (!PresetStore.Rename(entry.Path, name))
                    {
                        host.ShowToast(Strings.PresetRenameFailed(entry.Name), Palette.Red);
                    }

                    renaming = null;
                    entries = PresetStore.List();
                    Render();
                }

                StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
                // ShowActions rebuilds the two buttons so that the primary button's label, colour
                // and overwrite flag always match whether the question is showing.
                void ShowActions(bool confirmingOverwrite)
                {
                    actions.Children.Clear();
                    actions.Children.Add(new AcButton(confirmingOverwrite ? Strings.PresetOverwriteConfirm : Strings.PresetRenameSave, () => Commit(confirmingOverwrite), variant: confirmingOverwrite ? "red" : "green", size: "sm"));
                    actions.Children.Add(new AcButton(Strings.PresetRenameCancel, () =>
                    {
                        renaming = null;
                        Render();
                    }, variant: "dark", size: "sm"));
                }

                // Editing the name after the question appeared hides it and restores the plain
                // save button. A confirmation therefore applies only to the exact name it asked
                // about.
                field.TextChanged += (_, _) =>
                {
                    if (!question.IsVisible)
                    {
                        return;
                    }

                    question.IsVisible = false;
                    ShowActions(false);
                };
                ShowActions(false);

                Grid editLine = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
                Grid.SetColumn(field, 0);
                Grid.SetColumn(actions, 1);
                editLine.Children.Add(field);
                editLine.Children.Add(actions);
                var edit = Shell(new StackPanel { Children = { editLine, question } });
                // The field gets focus through a post, like the search box, after this row has
                // been built.
                Avalonia.Threading.Dispatcher.UIThread.Post(field.FocusInput, Avalonia.Threading.DispatcherPriority.Background);
                return edit;
            }

            StackPanel text = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { AcText.Make(entry.Name, TitleStyle), AcText.Make(Describe(entry), SubStyle) } };
            StackPanel tools = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            // While this row awaits confirmation, its rename and delete buttons are replaced by
            // the question and the confirm and keep buttons.
            if (entry.Path == confirmingDelete)
            {
                tools.Children.Add(AcText.Make(Strings.PresetDeleteQuestion, SubStyle));
                tools.Children.Add(new AcButton(Strings.PresetDeleteConfirm, () =>
                {
                    // After any delete attempt, successful or not, the confirmation is cleared and
                    // the entries are re-read from the store.
                    if (!PresetStore.Delete(entry.Path))
                    {
                        host.ShowToast(Strings.PresetDeleteFailed(entry.Name), Palette.Red);
                    }

                    confirmingDelete = null;
                    entries = PresetStore.List();
                    Render();
                }, variant: "red", size: "sm"));
                tools.Children.Add(new AcButton(Strings.PresetDeleteKeep, () =>
                {
                    confirmingDelete = null;
                    Render();
                }, variant: "dark", size: "sm"));
            }
            else
            {
                tools.Children.Add(new AcButton(Strings.PresetRename, () =>
                {
                    renaming = entry.Path;
                    confirmingDelete = null;
                    Render();
                }, variant: "ghost", size: "sm"));
                tools.Children.Add(new AcButton(Strings.PresetDelete, () =>
                {
                    confirmingDelete = entry.Path;
                    renaming = null;
                    Render();
                }, variant: "ghost", size: "sm"));
            }

            Grid line = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
            // A null Mode is not Stitch, so presets without a mode get the single-rig icon.
            // Describe leaves such a mode out of the text.
            IconControl rigIcon = new(entry.Mode == ProcessingMode.Stitch ? Icons.RigStitch : Icons.RigSingle, 16, 2)
            {
                Foreground = Palette.Text2Brush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(rigIcon, 0);
            Grid.SetColumn(text, 1);
            Grid.SetColumn(tools, 2);
            line.Children.Add(rigIcon);
            line.Children.Add(text);
            line.Children.Add(tools);

            var row = Shell(line);
            row.Cursor = new Cursor(StandardCursorType.Hand);
            row.Focusable = true;
            // Hovering and keyboard focus paint the same border. Leaving with the pointer keeps it
            // if the row still has focus.
            row.PointerEntered += (_, _) => row.BorderBrush = Palette.GreenDarkBrush;
            row.PointerExited += (_, _) =>
            {
                if (!row.IsFocused)
                {
                    row.BorderBrush = Palette.ClearBrush;
                }
            };
            row.GotFocus += (_, _) =>
            {
                row.BorderBrush = Palette.GreenDarkBrush;
                // Bringing the focused row into view keeps keyboard navigation visible inside the
                // fixed-height scroller.
                row.BringIntoView();
            };
            row.LostFocus += (_, _) => row.BorderBrush = Palette.ClearBrush;
            // A press anywhere on the row picks it and marks the event handled.
            row.PointerPressed += (_, e) =>
            {
                e.Handled = true;
                Pick(entry);
            };
            row.KeyDown += (_, e) =>
            {
                // Only Enter or Space picks the row; every other key passes through unhandled.
                if (e.Key is not (Key.Enter or Key.Space))
                {
                    return;
                }

                e.Handled = true;
                Pick(entry);
            };
            return row;
        }

        void Render()
        {
            list.Children.Clear();
            // The list is filtered by SearchMatch on the name. When nothing is shown, the message
            // says "no matches" if there is a query and "no presets" otherwise.
            var shown = entries.Where(entry => SearchMatch.Matches(entry.Name, query)).ToList();
            if (shown.Count == 0)
            {
                TextBlock empty = AcText.Make(query.Length > 0 ? Strings.PresetNoMatches(query) : Strings.PresetNone, SubStyle);
                empty.Margin = new Thickness(4, 10, 0, 0);
                empty.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                list.Children.Add(empty);
                return;
            }

            foreach (var entry in shown)
            {
                list.Children.Add(Row(entry));
            }
        }
    }

    /// <summary>
    /// One-line summary of a preset: its rig, its sport and when it was saved.
    /// </summary>
    private static string Describe(PresetStore.Entry entry)
    {
        // Mode and Sport are optional parts, and the saved time, converted to local time, always
        // comes last. For example, a Stitch preset with no sport gives the stitch rig label, then
        // " - ", then the saved text.
        List<string> parts = [];
        if (entry.Mode is { } mode)
        {
            parts.Add(mode == ProcessingMode.Stitch ? Strings.SetupRigStitch : Strings.SetupRigSingle);
        }

        if (entry.Sport is { } sport)
        {
            parts.Add(Strings.SportName(sport));
        }

        parts.Add(Strings.PresetSaved(entry.ModifiedUtc.ToLocalTime()));
        return string.Join(" - ", parts);
    }
}
