/*
 * Shows an update prompt inside a popup and then tracks the update's progress in the same space.
 * The constructor builds three stacked children: the message, a row with Later and Update buttons,
 * and a hidden progress section. The caller then moves it forward through ShowProgress,
 * SetProgress and ShowInstalling, which change only the text and which children are visible.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// Inner content of an update popup: a question with Later/Update buttons, which
/// <see cref="ShowProgress"/> replaces with a bar and a Cancel button.
/// </summary>
public class AcUpdatePanel : StackPanel
{
    private readonly TextBlock _message;
    private readonly StackPanel _confirmActions;
    private readonly StackPanel _progressPanel;
    private readonly TextBlock _percent;
    private readonly AcProgressBar _bar;

    /// <summary>
    /// onAnswer receives false from Later and true from the accept button. A null acceptLabel falls
    /// back to the localized UpdateNow text.
    /// </summary>
    public AcUpdatePanel(string message, Action<bool> onAnswer, string? acceptLabel = null)
    {
        Spacing = 16;
        _message = AcText.Make(message, MessageStyle);
        _message.TextWrapping = TextWrapping.Wrap;

        _confirmActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new AcButton(Localization.Strings.UpdateLater, () => onAnswer(false), "dark"),
                new AcButton(acceptLabel ?? Localization.Strings.UpdateNow, () => onAnswer(true), "green"),
            },
        };

        // The text starts at 0 percent and the bar starts indeterminate, so the bar animates
        // without a value until SetProgress is first called.
        _percent = AcText.MakeTabular(Localization.Strings.UpdatePercent(0), ProgressStyle);
        _percent.HorizontalAlignment = HorizontalAlignment.Center;
        _bar = AcProgressBar.CreateStretched(8);
        _bar.IsIndeterminate = true;
        _progressPanel = new StackPanel { Spacing = 12, IsVisible = false, Children = { _percent, _bar } };

        Children.Add(_message);
        Children.Add(_confirmActions);
        Children.Add(_progressPanel);
    }

    /// <summary>
    /// The check below counts on _percent and _bar being the section's only two children. Later
    /// calls keep the button and handler from the first call.
    /// </summary>
    public void ShowProgress(string message, Action onCancel)
    {
        _message.Text = message;
        _confirmActions.IsVisible = false;
        _progressPanel.IsVisible = true;

        // The cancel button is built on the first call only.
        if (_progressPanel.Children.Count == 2)
            _progressPanel.Children.Add(new AcButton(Localization.Strings.UpdateCancel, onCancel, "dark", size: "sm") { HorizontalAlignment = HorizontalAlignment.Center });
    }

    /// <summary>
    /// If ShowProgress ran first, the confirm row is already hidden, so only the message stays
    /// visible.
    /// </summary>
    public void ShowInstalling(string message)
    {
        _message.Text = message;
        _progressPanel.IsVisible = false;
    }

    /// <summary>
    /// The value is expected to run from 0 to 100. For example, 45 sets the bar to 0.45 and ends
    /// the indeterminate animation.
    /// </summary>
    public void SetProgress(int percent)
    {
        _bar.IsIndeterminate = false;
        _bar.Value = percent / 100.0;
        _percent.Text = Localization.Strings.UpdatePercent(percent);
    }

    private static readonly TextStyleToken MessageStyle =
        new(13.5, FontWeight.Normal, Palette.Text2Brush);
    private static readonly TextStyleToken ProgressStyle =
        new(13.0, FontWeight.Normal, Palette.Text2Brush);
}
