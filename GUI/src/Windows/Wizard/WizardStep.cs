using Avalonia.Controls;
using GUI.Controls;
using GUI.Theme;
using System.Threading.Tasks;

namespace GUI.Windows.Wizard;

/// <summary>
/// One page of the wizard shell.
/// </summary>
public abstract class WizardStep : UserControl
{
    /// <summary>
    /// Shown by the wizard shell as the step's heading.
    /// </summary>
    public abstract string Title { get; }

    /// <summary>
    /// Drives the progress strip's check marks. <c>null</c> means the step does
    /// not decide completeness itself.
    /// </summary>
    public virtual bool? IsComplete => null;

    /// <summary>
    /// Called each time the step becomes the visible page; the default does nothing.
    /// </summary>
    public virtual void OnEntered() { }

    public virtual void OnLeaving() { }

    /// <summary>
    /// Distinct from OnLeaving; the default does nothing, so steps override only the hooks they
    /// need.
    /// </summary>
    public virtual void OnSuspending() { }

    /// <summary>
    /// Something outside this step changed whether a pipeline run is
    /// possible.
    /// </summary>
    public virtual void OnProcessingStateChanged() { }

    /// <summary>
    /// The options object was reloaded from disk or restored from a freshly
    /// generated default.
    /// </summary>
    public virtual void OnOptionsReplaced() { }

    /// <summary>
    /// The input source selection changed.
    /// </summary>
    public virtual void OnInputSourceChanged() { }

    /// <summary>
    /// <c>true</c> allows the step change.
    /// </summary>
    public virtual Task<bool> OnLeavingForwardAsync() => Task.FromResult(true);

    /// <summary>
    /// Empty by default, so steps without resources to release need no override.
    /// </summary>
    public virtual void OnShutdown() { }
}

/// <summary>A step whose body has not been built yet.</summary>
internal sealed class PlaceholderStep : WizardStep
{
    public PlaceholderStep(string title, string note, Control? extra = null)
    {
        // The title is fixed at construction, which is why the override below is a getter-only
        // property.
        Title = title;

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(AcText.Make(title, Typography.SectionHeading));
        body.Children.Add(new TextBlock
        {
            Text = note,
            FontSize = 13,
            Foreground = Palette.Text3Brush,
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 680,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
        });

        if (extra is not null)
        {
            // The top margin separates the extra control from the note; any margin already set on
            // it is replaced.
            extra.Margin = new global::Avalonia.Thickness(0, 12, 0, 0);
            body.Children.Add(extra);
        }

        Content = body;
    }

    public override string Title { get; }
}
