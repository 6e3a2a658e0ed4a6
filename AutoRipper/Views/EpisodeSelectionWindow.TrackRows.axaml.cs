/*
 * Builds one row per audio or subtitle track: an include checkbox, a "Def" radio button and a
 * monospace label. Audio and subtitle rows differ only in tooltips and in which property of the
 * track supplies the radio group name. All bindings resolve against the track item set as the
 * row's DataContext.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace AutoRipper.Views;

public partial class EpisodeSelectionWindow : Window
{
    /// <summary>
    /// A non-null binding is attached to Tag, so Tag then follows the DataContext.
    /// </summary>
    private static void SetTagBinding(Control control, Binding? binding)
    {
        if (binding != null)
        {
            control.Bind(Control.TagProperty, binding);
            return;
        }
        // A null binding clears any previous Tag value instead of leaving it set.
        control.Tag = binding;
    }

    /// <summary>
    /// Each access builds a new template instance.
    /// </summary>
    private static FuncDataTemplate<object> AudioTrackTemplate =>
        new((_, _) => BuildTrackRow("Include this audio track", "AudioGroupName", "Set as default audio track"));

    private static FuncDataTemplate<object> SubtitleTrackTemplate =>
        new((_, _) => BuildTrackRow("Include this subtitle track", "SubGroupName", "Set as default subtitle track"));

    private static Control BuildAudioTrackItem() =>
        BuildTrackRow("Include this audio track", "AudioGroupName", "Set as default audio track");

    private static Control BuildSubtitleTrackItem() =>
        BuildTrackRow("Include this subtitle track", "SubGroupName", "Set as default subtitle track");

    /// <summary>
    /// Every binding path here (IsSelected, IsDefaultOutput, DisplayString and the group-name path)
    /// must exist on the track item for the row to show its state.
    /// </summary>
    private static Control BuildTrackRow(string includeTip, string groupNamePath, string defaultTip)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 1, 0, 1),
            MinHeight = 20
        };

        var include = new CheckBox
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0)
        };
        // Being included and being the default are separate bindings, so a track can be marked
        // default independently of whether it is included.
        include.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        ToolTip.SetTip(include, includeTip);
        row.Children.Add(include);

        var isDefault = new RadioButton
        {
            Content = "Def",
            FontSize = 10,
            Padding = new Thickness(0),
            Margin = new Thickness(0)
        };
        // Rows bound to the same group name act as one radio group, so only one track per group
        // can be marked as the default.
        isDefault.Bind(RadioButton.GroupNameProperty, new Binding(groupNamePath));
        isDefault.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDefaultOutput"));
        ToolTip.SetTip(isDefault, defaultTip);
        row.Children.Add(isDefault);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Consolas, monospace"),
            FontSize = 10
        };
        // A monospace label keeps track details aligned from row to row.
        label.Bind(TextBlock.TextProperty, new Binding("DisplayString"));
        row.Children.Add(label);

        return row;
    }
}
