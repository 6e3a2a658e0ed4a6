using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AutoRipper.Core;
using AutoRipper.ViewModels;

namespace AutoRipper.Views;

// From another version of the title-selection window: nothing calls this constructor, no control
// is wired to OnAddFile, and EpisodeMatchResultEx, ManualSelectWindow and both namespaces exist
// nowhere. Kept out of the build (see AutoRipper.csproj and the README).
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
}
