/*
 * Builds the title-selection window entirely in code, using a header label, a scrolling list of
 * titles and a footer of filters and action buttons. The window's named controls are registered in
 * a NameScope, so lookups by name work the same as for controls declared in markup. Each list row
 * is produced by BuildTitleItem through a data template. Every row control is bound by property
 * name to its title item, so the row updates as the item changes. Track rows inside each title
 * come from the builders in the TrackRows part of this class.
 */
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
        /// Builds the window's layout in code; the named controls are registered in the window's
        /// NameScope so InitializeComponent finds them by name.
        /// </summary>
        private void BuildLayout()
        {
            Title = "Select Titles";
            Width = 900;
            Height = 650;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The uint is ARGB, so the leading FF makes the background fully opaque.
            Background = new ImmutableSolidColorBrush(0xFF2B2B2B);

            var instructionLabel = new TextBlock
            {
                Name = "InstructionLabel",
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // The template calls BuildTitleItem for each realised item and hands it the template's
            // own name scope. Each row's DataContext is its TitleInfoViewModel.
            var titlesListBox = new ListBox
            {
                Name = "TitlesListBox",
                ItemTemplate = new FuncDataTemplate<TitleInfoViewModel>((_, scope) => BuildTitleItem(scope))
            };
            // The list sits inside a ScrollViewer so long single-line monospace text can scroll
            // sideways instead of wrapping.
            var titlesScroller = new ScrollViewer
            {
                Name = "TitlesScroller",
                Content = titlesListBox,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // Row 1 is the star row of the root grid, so the list takes all height the label and
            // footer leave.
            Grid.SetRow(titlesScroller, 1);

            // The language panels live in the flyouts of their buttons and are filled per disc.
            var audioLanguagePanel = new StackPanel { Name = "AudioLanguagePanel", Spacing = 2 };
            var subtitleLanguagePanel = new StackPanel { Name = "SubtitleLanguagePanel", Spacing = 2 };
            // The labels start at "All" and the flyout panels start empty.
            var audioLanguageButton = new Button { Name = "AudioLanguageButton", Content = "Audio: All", Flyout = new Flyout { Content = audioLanguagePanel } };
            var subtitleLanguageButton = new Button { Name = "SubtitleLanguageButton", Content = "Subs: All", Flyout = new Flyout { Content = subtitleLanguagePanel } };
            // Checked to match the list, which starts with every title shown.
            var showM2tsCheckBox = new CheckBox { Name = "ShowM2tsCheckBox", Content = "Show .m2ts", IsChecked = true };
            // No text is set here, so the label takes no visible space until code fills it.
            var countdownLabel = new TextBlock
            {
                Name = "CountdownLabel",
                Foreground = new ImmutableSolidColorBrush(0xFFFF6B35),
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            var selectAllButton = new Button { Name = "SelectAllButton", Content = "Select All" };
            var selectButton = new Button { Name = "SelectButton", Content = "Select", Width = 90 };
            var cancelButton = new Button { Name = "CancelButton", Content = "Cancel", Width = 80 };

            // Column "*" lets the filter group take the spare width, and "Auto" keeps the action
            // buttons at their natural size on the right. Children default to column 0.
            var footer = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children = { showM2tsCheckBox, audioLanguageButton, subtitleLanguageButton, countdownLabel }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        [Grid.ColumnProperty] = 1,
                        Children = { selectAllButton, selectButton, cancelButton }
                    }
                }
            };
            Grid.SetRow(footer, 2);

            // Rows are "Auto,*,Auto": the label sits in row 0 by default, with the list in row 1
            // and the footer in row 2.
            Content = new Grid
            {
                Margin = new Thickness(10),
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Children = { instructionLabel, titlesScroller, footer }
            };

            // Only the controls listed here can be found by name. Registering a second control
            // under the same name in this scope would throw.
            var scope = new NameScope();
            foreach (Control control in new Control[]
            {
                instructionLabel, titlesListBox, titlesScroller, selectButton, selectAllButton, cancelButton,
                countdownLabel, showM2tsCheckBox, audioLanguageButton, subtitleLanguageButton,
                audioLanguagePanel, subtitleLanguagePanel
            })
            {
                // Every control in the array had its Name set above, so the null-forgiving
                // operator holds.
                scope.Register(control.Name!, control);
            }
            NameScope.SetNameScope(this, scope);
            // Complete marks the scope as fully populated after all registrations, so name lookups
            // can resolve against it.
            scope.Complete();
        }

        /// <summary>
        /// Builds one row of the episode list in code; every binding path resolves against the
        /// row's DataContext, so the item type must expose these property names or the bindings
        /// stay unresolved without throwing.
        /// </summary>
        private Control BuildTitleItem(INameScope nameScope)
        {
            // Only the bottom edge is drawn, giving a separator line between rows. The zero alpha
            // in 0x00FFFFFF makes the background invisible while the border still has a
            // background.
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
            // The handle only shows this glyph and tooltip; no reordering logic is attached to it
            // here.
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
            // Every row's button shares one handler, which tells rows apart through the Tag bound
            // below.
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
            // The row checkbox follows the item's IsSelected property, so selecting and clearing
            // titles happens through the item.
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

            // A monospace font keeps the columns of DisplayStringLine1 lined up from row to row,
            // and NoWrap leaves long lines to the horizontal scroller.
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

            // The template builds a new track row for each audio track. Each row's DataContext is
            // that track, so the row's bindings resolve against the track, not the title.
            var audioItems = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildAudioTrackItem())
            };
            // The track list's ItemsSource comes from the title item's AudioTrackDetails
            // collection.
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

            // Built the same way as the audio list, but the rows use the subtitle tooltips and
            // group-name path.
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
