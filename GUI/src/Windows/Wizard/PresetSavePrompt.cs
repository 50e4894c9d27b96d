/*
 * Builds a modal for saving a preset: a name field filled with the suggested name, one toggle per
 * overridden advanced key, a hidden overwrite question and an action row. It then shows the modal
 * through the host and posts focus to the name field. The kept set starts with every overridden
 * key, and the toggles add or remove keys in that same instance, which is later handed to
 * `onSaveToLibrary` or `onExport`, so it reflects the toggles at click time. `Save` trims the name
 * and rejects an empty one. If a preset of that name exists, `Save` turns the action row into a
 * red overwrite confirmation, which any edit of the name withdraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GUI.Common;
using GUI.Controls;
using GUI.Localization;
using GUI.Theme;

namespace GUI.Windows.Wizard;

/// <summary>
/// The save-preset sheet: a name, the advanced settings to keep, and save / export / cancel.
/// </summary>
internal static class PresetSavePrompt
{
    private const double ModalWidth = 520;

    private static readonly TextStyleToken BodyStyle = new(12.5, FontWeight.Normal, Palette.Text2Brush);

    public static void Show(IWizardHost host, string suggestedName,
        IReadOnlyList<(string Key, string Value)> overriddenAdvanced,
        Action<string, IReadOnlyCollection<string>> onSaveToLibrary,
        Action<IReadOnlyCollection<string>> onExport)
    {
        AcTextField name = new(placeholder: Strings.PresetNamePlaceholder) { Text = suggestedName };
        // Starts with every overridden key, matching the toggles, which all start on.
        var kept = new HashSet<string>(overriddenAdvanced.Select(entry => entry.Key));
        TextBlock question = new()
        {
            FontSize = 11.5,
            Foreground = Palette.AmberBrush,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false,
        };
        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };

        StackPanel body = new() { Spacing = 12 };
        body.Children.Add(Wrapped(Strings.PresetSaveSubtitle));
        body.Children.Add(name);
        if (overriddenAdvanced.Count > 0)
        {
            body.Children.Add(Wrapped(Strings.PresetAdvancedSaveQuestion));
            foreach (var (key, value) in overriddenAdvanced)
            {
                // Each toggle starts on; turning it off drops the key from the kept set.
                var toggle = new AcToggle(true, on => { if (on) kept.Add(key); else kept.Remove(key); })
                { VerticalAlignment = VerticalAlignment.Center };
                var label = AcText.Make($"{key} = {value}", BodyStyle);
                label.VerticalAlignment = VerticalAlignment.Center;
                body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { toggle, label } });
            }
        }
        body.Children.Add(question);
        body.Children.Add(actions);

        // Any edit withdraws a pending overwrite question, so it never applies to another name.
        name.TextChanged += (_, _) =>
        {
            if (!question.IsVisible) return;
            question.IsVisible = false;
            ShowActions(false);
        };
        ShowActions(false);
        host.ShowModal(body, Strings.PresetSaveTitle, ModalWidth);
        // Focus is posted at Background priority instead of being called directly, so it waits
        // behind pending higher-priority dispatcher work such as layout.
        Avalonia.Threading.Dispatcher.UIThread.Post(name.FocusInput, Avalonia.Threading.DispatcherPriority.Background);

        void Save(bool overwriteConfirmed)
        {
            // After trimming, a name of only spaces counts as empty, and the trimmed name is what
            // gets checked for existence and saved.
            var chosen = name.Text.Trim();
            if (chosen.Length == 0)
            {
                host.ShowToast(Strings.PresetNameInvalid, Palette.Red);
                return;
            }
            // Replacing an existing preset takes a second, red click.
            if (!overwriteConfirmed && PresetStore.Exists(chosen))
            {
                question.Text = Strings.PresetOverwriteQuestion(chosen);
                question.IsVisible = true;
                ShowActions(true);
                return;
            }
            // The modal closes before the callback runs, and the callback gets the live kept set
            // rather than a copy.
            host.CloseModal();
            onSaveToLibrary(chosen, kept);
        }

        void ShowActions(bool confirmingOverwrite)
        {
            // The row is rebuilt on each state switch. The last button captures
            // `confirmingOverwrite`, so the red button calls `Save(true)` and skips the existence
            // check.
            actions.Children.Clear();
            actions.Children.Add(new AcButton(Strings.PresetSaveCancel, host.CloseModal, variant: "dark", size: "sm"));
            actions.Children.Add(new AcButton(Strings.PresetExport, () =>
            {
                host.CloseModal();
                onExport(kept);
            }, variant: "ghost", size: "sm"));
            actions.Children.Add(new AcButton(confirmingOverwrite ? Strings.PresetOverwriteConfirm : Strings.PresetSaveConfirm,
                () => Save(confirmingOverwrite), variant: confirmingOverwrite ? "red" : "green", size: "sm"));
        }
    }

    /// <summary>
    /// A `TextBlock` does not wrap by default, so body text is given `Wrap` to fit the modal's
    /// width.
    /// </summary>
    private static TextBlock Wrapped(string text)
    {
        var block = AcText.Make(text, BodyStyle);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }
}
