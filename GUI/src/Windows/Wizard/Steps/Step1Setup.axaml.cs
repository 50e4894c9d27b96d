/*
 * Builds the first wizard page, where the user picks a camera rig and a sport and can load or
 * reset settings. Each card click writes its choice into the shared GlobalVariableHolder state,
 * records the changed key with PipelineSettings.MarkDirty, and then calls SyncFromState, which
 * sets every card's highlight from Options.Mode and Options.Sport. The same resync runs from the
 * constructor, OnEntered and OnOptionsReplaced. Preset loading goes through PresetPicker, which
 * either hands back a path or starts a file import. Both routes end in ApplyPreset, which applies
 * the file, refreshes the host and moves to a later step.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GUI.Controls;
using GUI.Localization;
using GUI.Theme;

namespace GUI.Windows.Wizard.Steps;

/// <summary>
/// Wizard step 1 ("Setup"): choose the camera rig and the sport preset.
/// </summary>
public sealed class SetupStep : WizardStep
{
    /// <summary>
    /// Host used for modals, toasts, the preset picker, settings reset and step navigation.
    /// </summary>
    private readonly IWizardHost _host;

    private readonly AcSelectionCard _rigSingle;
    private readonly AcSelectionCard _rigStitch;

    /// <summary>
    /// Maps each sport to its card. The sport grid is built from it, and SyncFromState walks it to
    /// highlight the one card whose key equals the current sport. A sport value missing from the
    /// map leaves every card unselected.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<
        Core.Runtime.Sport, AcSelectionCard
    > _sportCards = new();

    public override string Title => Strings.SetupTitle;

    public SetupStep(IWizardHost host)
    {
        _host = host;

        var subtitle = new TextBlock
        {
            Text = Strings.SetupSubtitle,
            FontSize = 13,
            Foreground = Palette.Text2Brush,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 680,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        };

        // --- Rigs -----------------------------------------------------------
        _rigSingle = new AcSelectionCard(
            Icons.RigSingle,
            Strings.SetupRigSingle,
            Strings.SetupRigSingleBody,
            () => SelectRig(Core.Runtime.ProcessingMode.Basic)
        );
        _rigStitch = new AcSelectionCard(
            Icons.RigStitch,
            Strings.SetupRigStitch,
            Strings.SetupRigStitchBody,
            () => SelectRig(Core.Runtime.ProcessingMode.Stitch)
        );
        // Fixed 300-wide columns, centred: two cards with a 16 gap make a grid 616 wide.
        var rigGrid = MakeCardGrid(300, 16, _rigSingle, _rigStitch);

        // --- Sports ---------------------------------------------------------
        _sportCards[Core.Runtime.Sport.Soccer] = new AcSelectionCard(
            Icons.SportSoccer,
            Strings.SportName(Core.Runtime.Sport.Soccer),
            Strings.SetupSoccerBody,
            () => SelectSport(Core.Runtime.Sport.Soccer),
            compact: true
        );
        _sportCards[Core.Runtime.Sport.Basketball] = new AcSelectionCard(
            Icons.SportBasketball,
            Strings.SportName(Core.Runtime.Sport.Basketball),
            Strings.SetupBasketballBody,
            () => SelectSport(Core.Runtime.Sport.Basketball),
            compact: true
        );
        _sportCards[Core.Runtime.Sport.Handball] = new AcSelectionCard(
            Icons.SportHandball,
            Strings.SportName(Core.Runtime.Sport.Handball),
            Strings.SetupHandballBody,
            () => SelectSport(Core.Runtime.Sport.Handball),
            compact: true
        );
        _sportCards[Core.Runtime.Sport.Futsal] = new AcSelectionCard(
            Icons.SportFutsal,
            Strings.SportName(Core.Runtime.Sport.Futsal),
            Strings.SetupFutsalBody,
            () => SelectSport(Core.Runtime.Sport.Futsal),
            compact: true
        );
        _sportCards[Core.Runtime.Sport.Other] = new AcSelectionCard(
            Icons.SportOther,
            Strings.SportName(Core.Runtime.Sport.Other),
            Strings.SetupOtherBody,
            () => SelectSport(Core.Runtime.Sport.Other),
            compact: true
        );

        // Star columns give each sport card an equal share of the available width, unlike the
        // fixed-width rig grid.
        var sportGrid = new Grid { ColumnSpacing = 14 };
        foreach (var card in _sportCards.Values)
        {
            sportGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Count - 1 after the add is the index of the column just created, so the cards land
            // in columns 0 through 4 in the order the dictionary enumerates them.
            Grid.SetColumn(card, sportGrid.ColumnDefinitions.Count - 1);
            sportGrid.Children.Add(card);
        }

        var presetHint = new TextBlock
        {
            Text = Strings.SetupPresetHint,
            FontSize = 12.5,
            Foreground = Palette.Text2Brush,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var presetRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Margin = new Thickness(0, 26, 0, 0),
            Children =
            {
                new AcButton(
                    Strings.SetupLoadPreset,
                    LoadPreset,
                    "ghost",
                    icon: Icons.Tray
                ),
                new AcButton(Strings.SetupReset, ConfirmReset, "ghost"),
                presetHint,
            },
        };

        // The section labels get their spacing through WithMargin, so they can be set inline in
        // this initializer.
        Content = new StackPanel
        {
            Children =
            {
                AcText.Make(Strings.SetupHeading, Typography.SectionHeading),
                subtitle,
                WithMargin(
                    AcLabels.Section(Strings.SetupCameraRig),
                    new Thickness(0, 26, 0, 10)
                ),
                rigGrid,
                WithMargin(
                    AcLabels.Section(Strings.SetupSport),
                    new Thickness(0, 26, 0, 10)
                ),
                sportGrid,
                presetRow,
            },
        };

        // This must run after every card field is assigned, because SyncFromState reads them all;
        // without it the cards start with no highlight.
        SyncFromState();
    }

    /// <summary>
    /// Re-reading shared state on entry keeps the highlights in step with any change made to the
    /// options while this step was not shown.
    /// </summary>
    public override void OnEntered()
    {
        SyncFromState();
    }

    public override void OnOptionsReplaced()
    {
        SyncFromState();
    }

    private void SelectRig(Core.Runtime.ProcessingMode mode)
    {
        // The rig choice is stored on ProcessingRequest, while SyncFromState reads Options.Mode.
        GlobalVariableHolder.ProcessingRequest.Mode = mode;
        Core.Runtime.PipelineSettings.MarkDirty(
            GlobalVariableHolder.DirtySettingsKeys,
            "mode"
        );
        // Resyncing after the write clears the previous card's highlight, so the rig cards are not
        // left both selected.
        SyncFromState();
    }

    private void SelectSport(Core.Runtime.Sport sport)
    {
        GlobalVariableHolder.Options.Sport = sport;
        Core.Runtime.PipelineSettings.MarkDirty(
            GlobalVariableHolder.DirtySettingsKeys,
            "sport"
        );
        SyncFromState();
    }

    private void SyncFromState()
    {
        var mode = GlobalVariableHolder.Options.Mode;
        // Each rig card matches one mode; a mode that is neither Basic nor Stitch leaves both
        // cards off.
        _rigSingle.IsSelected = mode == Core.Runtime.ProcessingMode.Basic;
        _rigStitch.IsSelected = mode == Core.Runtime.ProcessingMode.Stitch;

        var sport = GlobalVariableHolder.Options.Sport;
        foreach (var (value, card) in _sportCards)
            card.IsSelected = value == sport;
    }

    // --- Preset loading ---------------------------------------------------

    private void LoadPreset()
    {
        // The first callback receives a path picked in the picker; the second starts the
        // file-dialog import. Both end up in ApplyPreset.
        PresetPicker.Show(
            _host,
            (path) => ApplyPreset(path),
            () => ImportPresetAsync()
        );
    }

    private void ConfirmReset()
    {
        var body = new TextBlock
        {
            Text = Strings.SetupResetBody,
            FontSize = 12,
            Foreground = Palette.Text3Brush,
            TextWrapping = TextWrapping.Wrap,
        };

        // Confirm closes the dialog and then asks the host to reset settings; cancel only closes
        // it, so the settings stay as they were.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new AcButton(
                    Strings.SetupResetConfirm,
                    () =>
                    {
                        _host.CloseModal();
                        _host.ResetSettings();
                    },
                    "red",
                    "sm"
                ),
                new AcButton(Strings.SetupResetCancel, _host.CloseModal, "dark", "sm"),
            },
        };

        _host.ShowModal(
            new StackPanel { Spacing = 12, Children = { body, actions } },
            Strings.SetupResetTitle,
            460
        );
    }

    private async Task ImportPresetAsync()
    {
        // The dialog is filtered to SUPPORTED_CONFIG_FORMATS.
        var paths = await GlobalVariableHolder.DialogService.SelectFilesFromLocalFilesystem(
            Strings.SetupLoadPresetDialog,
            DialogService.SUPPORTED_CONFIG_FORMATS,
            false
        );

        // An empty result, as when the dialog is cancelled, does nothing; when there are several
        // paths only the first is applied.
        if (paths.Length > 0)
            ApplyPreset(paths[0]);
    }

    private void ApplyPreset(string path)
    {
        try
        {
            // The load result carries AdvancedKeys and IgnoredKeys for the toasts below. DoneSteps
            // turns it into the set of step numbers the preset filled.
            var load = PresetLoad.Apply(path, acceptAdvanced: true);
            var done = PresetLoad.DoneSteps(load);

            // Clear the cached source info so it is recomputed.
            GlobalVariableHolder.SourceFps = null;
            GlobalVariableHolder.SourceWidth = null;
            GlobalVariableHolder.SourceHeight = null;
            GlobalVariableHolder.SourceDurationSeconds = null;
            GlobalVariableHolder.OutputStreamKey = null;

            // Runs after the cached source values are cleared, so whatever the host triggers here
            // reads null rather than values from before the preset.
            _host.NotifyOptionsReplaced();
            _host.ApplyPresetProgress(done);
            _host.ShowToast(Strings.SetupPresetLoaded);

            // Advanced keys are listed comma-joined, e.g. two keys a and b show as "a, b".
            if (load.AdvancedKeys.Count > 0)
                _host.ShowToast(
                    Strings.PresetAdvancedLoaded(
                        string.Join(", ", load.AdvancedKeys)
                    ),
                    Palette.Blue,
                    true
                );

            // Ignored keys get a separate amber toast, so they are shown apart from the blue
            // advanced-keys toast.
            if (load.IgnoredKeys.Count > 0)
                _host.ShowToast(
                    Strings.SetupPresetKeysIgnored(
                        string.Join(", ", load.IgnoredKeys)
                    ),
                    Palette.Amber,
                    true
                );

            // Jump to the first step the preset did not supply.
            var firstIncomplete = Enumerable
                .Range(2, 4)
                .First(step => !done.Contains(step));
            // Range(2, 4) yields steps 2, 3, 4 and 5. With done = {2, 3} the wizard goes to step
            // 4. If all four are in done, First throws InvalidOperationException, which the catch
            // below turns into an error toast after the preset has already been applied.
            _host.GoToStep(firstIncomplete);
        }
        catch (Exception ex)
            when (ex is Core.Runtime.PipelineConfigException or ArgumentException or InvalidOperationException)
        {
            // The filter catches only these three types, ArgumentException subclasses included;
            // any other exception leaves ApplyPreset uncaught. The log gets the full exception
            // text, while the toast shows only its Message.
            Core.Utils.Logging.Logger.Log(
                $"Failed to load processing configuration: {ex}",
                logToErrorStream: true
            );
            _host.ShowToast(
                Strings.SetupConfigLoadError(ex.Message),
                Palette.Red,
                false
            );
        }
    }

    // --- Layout helpers ---------------------------------------------------

    /// <summary>
    /// A grid with a fixed <paramref name="columnWidth"/> per card and the
    /// given gap between columns.
    /// </summary>
    private static Grid MakeCardGrid(
        double columnWidth,
        double gap,
        params Control[] cards
    )
    {
        // Centring keeps the fixed-width grid in the middle of the page instead of stretching it.
        var grid = new Grid { ColumnSpacing = gap, HorizontalAlignment = HorizontalAlignment.Center };
        for (int i = 0; i < cards.Length; i++)
        {
            grid.ColumnDefinitions.Add(
                new ColumnDefinition(new GridLength(columnWidth))
            );
            // Card i goes in column i, so the cards appear left to right in argument order.
            Grid.SetColumn(cards[i], i);
            grid.Children.Add(cards[i]);
        }
        return grid;
    }

    private static Control WithMargin(Control control, Thickness margin)
    {
        // Sets the margin on the control it is given and returns that same control, so it can be
        // used inside a collection initializer.
        control.Margin = margin;
        return control;
    }
}
