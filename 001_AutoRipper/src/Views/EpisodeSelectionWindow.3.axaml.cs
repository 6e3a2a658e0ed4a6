using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AutoRipper.Core;
using AutoRipper.ViewModels;

namespace AutoRipper.Views;

public partial class EpisodeSelectionWindow : Window
{
    public EpisodeSelectionWindow(EpisodeMatchResultEx result)
    {
        InitializeComponent();
        DataContext = result;
    }

    private async void OnAddFile(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not EpisodeMatchResultEx vm) return;
        // Only items with a chosen file are passed to the picker and can be matched for
        // replacement; items with no file are never replaced here.
        var existingItems = vm.SelectedItems.Where(i => i.SelectedFile != null).ToList();
        var existingFilenames = existingItems.Select(i => i.SelectedFile!).ToList();
        var dlg = new ManualSelectWindow(existingFilenames, usedFilenames: null, targetDuration: vm.Episode.Runtime);
        if (!await dlg.ShowDialog<bool>(this)) return;

        var newFile = dlg.SelectedFile;
        if (string.IsNullOrEmpty(newFile)) return;

        // A file already in the list is swapped rather than duplicated: its old item is removed
        // and the audio numbers are closed up before the file is added again.
        var replaced = existingItems.FirstOrDefault(i => i.SelectedFile == newFile);
        if (replaced != null)
        {
            vm.RemoveItem(replaced);
            // Walks every slot from Count down to 1; when no item holds slot n, the item with the
            // highest AudioNumber is moved into it. Example: after removal numbers are 1,2,4 with
            // Count 3, so slot 3 is empty and the item numbered 4 becomes 3.
            for (int n = vm.SelectedItems.Count; n >= 1; n--)
            {
                if (vm.SelectedItems.All(item => item.AudioNumber != n))
                {
                    var highest = vm.SelectedItems.OrderByDescending(i => i.AudioNumber).First();
                    vm.RenumberAudio(highest, n);
                }
            }
        }

        vm.AddFileSelection(newFile);
    }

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
        label.Bind(TextBlock.TextProperty, new Binding("DisplayString"));
        row.Children.Add(label);

        return row;
    }
}
