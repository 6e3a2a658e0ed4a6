using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace AutoRipper.Views
{
    public partial class EpisodeSelectionWindow : Window
    {
        /// <summary>
        /// Builds one row of the episode list in code; every binding path resolves against the
        /// row's DataContext, so the item type must expose these property names or the bindings
        /// stay unresolved without throwing.
        /// </summary>
        private Control BuildTitleItem(INameScope nameScope)
        {
            var border = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFE0E0E0),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(5),
                MinHeight = 35,
                Background = new ImmutableSolidColorBrush(0x00FFFFFF)
            };

            var rootPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 4
            };
            border.Child = rootPanel;

            var headerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            rootPanel.Children.Add(headerPanel);

            // Drag handle
            var dragHandle = new TextBlock
            {
                Text = "☰",
                Foreground = new ImmutableSolidColorBrush(0xFF808080),
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };
            ToolTip.SetTip(dragHandle, "Drag to reorder");
            headerPanel.Children.Add(dragHandle);

            var previewButton = new Button
            {
                Name = "PreviewButton",
                Content = "Preview",
                Width = 65,
                Height = 28,
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Registered so the controls can be looked up by name in the template's scope;
            // registering the same name twice in one scope throws, so each row needs a fresh
            // scope.
            nameScope.Register("PreviewButton", previewButton);
            previewButton.Click += PreviewButton_Click;
            // The click handler reads the title number from Tag, since the button itself carries
            // no reference to the row.
            previewButton.Bind(Control.TagProperty, new Binding("TitleNumber"));
            // The "!" prefix negates the bound value, so the button is hidden for M2TS-backed
            // rows.
            previewButton.Bind(Visual.IsVisibleProperty, new Binding("!IsM2tsFile"));
            ToolTip.SetTip(previewButton, "Preview this title in MPV");
            headerPanel.Children.Add(previewButton);

            var titleCheckBox = new CheckBox
            {
                Name = "TitleCheckBox",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            nameScope.Register("TitleCheckBox", titleCheckBox);
            titleCheckBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
            headerPanel.Children.Add(titleCheckBox);

            var twoPartCheckBox = new CheckBox
            {
                Name = "TwoPartCheckBox",
                Content = "2-Part",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            nameScope.Register("TwoPartCheckBox", twoPartCheckBox);
            twoPartCheckBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsTwoPartEpisode"));
            // Visibility follows the row's own flag, so rows where a two-part marking doesn't
            // apply never show the box.
            twoPartCheckBox.Bind(Visual.IsVisibleProperty, new Binding("ShowTwoPartCheckbox"));
            ToolTip.SetTip(twoPartCheckBox, "Mark as containing 2 consecutive episodes (e.g., s01e01-e02)");
            headerPanel.Children.Add(twoPartCheckBox);

            var textPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center
            };
            headerPanel.Children.Add(textPanel);

            var line1 = new TextBlock
            {
                TextWrapping = TextWrapping.NoWrap,
                FontFamily = new FontFamily("Consolas, monospace"),
                FontSize = 12
            };
            line1.Bind(TextBlock.TextProperty, new Binding("DisplayStringLine1"));
            textPanel.Children.Add(line1);

            var line2 = new TextBlock
            {
                TextWrapping = TextWrapping.NoWrap,
                FontFamily = new FontFamily("Consolas, monospace"),
                FontSize = 10,
                Foreground = new ImmutableSolidColorBrush(0xFF999999),
                Margin = new Thickness(0, 2, 0, 0)
            };
            line2.Bind(TextBlock.TextProperty, new Binding("DisplayStringLine2"));
            textPanel.Children.Add(line2);

            // Track details
            var tracksExpander = new Expander
            {
                Header = "Audio & Subtitle Tracks",
                IsExpanded = false,
                Margin = new Thickness(28, 1, 0, 0),
                Background = new ImmutableSolidColorBrush(0xFF333333),
                Padding = new Thickness(4, 2, 4, 2),
                FontSize = 11
            };
            // The whole expander is hidden when there are no track details, and each section below
            // also hides itself when its list has no entries.
            tracksExpander.Bind(Visual.IsVisibleProperty, new Binding("HasTrackDetails"));
            rootPanel.Children.Add(tracksExpander);

            var tracksPanel = new StackPanel { Spacing = 4 };
            tracksExpander.Content = tracksPanel;

            var audioPanel = new StackPanel();
            audioPanel.Bind(Visual.IsVisibleProperty, new Binding("HasAudioTracks"));
            tracksPanel.Children.Add(audioPanel);

            audioPanel.Children.Add(new TextBlock
            {
                Text = "Audio Tracks:",
                FontWeight = FontWeight.Bold,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 2)
            });

            var audioItems = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildAudioTrackItem())
            };
            audioItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("AudioTrackDetails"));
            audioPanel.Children.Add(audioItems);

            var subtitlePanel = new StackPanel();
            subtitlePanel.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitleTracks"));
            tracksPanel.Children.Add(subtitlePanel);

            subtitlePanel.Children.Add(new TextBlock
            {
                Text = "Subtitle Tracks:",
                FontWeight = FontWeight.Bold,
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 2)
            });

            var subtitleItems = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSubtitleTrackItem())
            };
            subtitleItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("SubtitleTrackDetails"));
            subtitlePanel.Children.Add(subtitleItems);

            return border;
        }
    }
}
