/*
 * Builds the settings window entirely in code. InitializeComponent first calls AddStyles to
 * register the dark theme on the window's Styles, then creates each control and stores it in a
 * field. It arranges the controls into bordered sections inside a scroll viewer, with a
 * Save/Cancel footer below. Finally it registers every named control in a NameScope attached to
 * the window, so lookups by name work as they would for XAML-declared controls. The helpers
 * PathRow, At, Section, PathBox, BrowseButton and InstallButton produce the repeated rows and
 * containers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using System;

namespace AutoRipper.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Static read-only brushes shared by every instance; the uint is read as ARGB with alpha in
    /// the top byte, so 0xFF values are opaque.
    /// </summary>
    private static readonly IBrush AccentBrush = new ImmutableSolidColorBrush(0xFFFF6B35);
    private static readonly IBrush AccentHoverBrush = new ImmutableSolidColorBrush(0xFFFF8C5A);
    private static readonly IBrush AccentPressedBrush = new ImmutableSolidColorBrush(0xFFE55A2B);
    private static readonly IBrush WhiteBrush = new ImmutableSolidColorBrush(0xFFFFFFFF);
    /// <summary>
    /// Its alpha byte is 0x00, so it paints nothing. It is used where a fill or background must be
    /// transparent rather than inherit a theme colour.
    /// </summary>
    private static readonly IBrush ClearBrush = new ImmutableSolidColorBrush(0x00FFFFFF);
    private static readonly IBrush InputBrush = new ImmutableSolidColorBrush(0xFF3A3A3A);
    private static readonly IBrush DisabledBackgroundBrush = new ImmutableSolidColorBrush(0xFF666666);
    private static readonly IBrush DisabledForegroundBrush = new ImmutableSolidColorBrush(0xFF999999);
    private static readonly IBrush MissingBorderBrush = new ImmutableSolidColorBrush(0xFFE5484D);
    private static readonly IBrush MissingBackgroundBrush = new ImmutableSolidColorBrush(0xFF3A2A2A);
    private static readonly IBrush GridLineBrush = new ImmutableSolidColorBrush(0xFF555555);
    private static readonly IBrush RowHoverBrush = new ImmutableSolidColorBrush(0xFF4A4A4A);
    private static readonly IBrush RowSelectedBrush = new ImmutableSolidColorBrush(0xFF5A5A5A);
    private static readonly IBrush GrayBrush = new ImmutableSolidColorBrush(0xFF808080);
    private static readonly IBrush PreviewBrush = new ImmutableSolidColorBrush(0xFF888888);

    /// <summary>
    /// The null! initialisers only satisfy nullable analysis. Every field is assigned in
    /// InitializeComponent, so reading one before that call yields null.
    /// </summary>
    private Button btnCheckAllDependencies = null!;
    private CheckBox chkCheckDependencyUpdatesOnStartup = null!;
    private TextBox txtMakeMKVPath = null!;
    private Button btnBrowseMakeMKV = null!;
    /// <summary>
    /// The install buttons are created by InstallButton and sit in a fourth column of their
    /// PathRow.
    /// </summary>
    private Button btnDepMakeMKV = null!;
    private TextBox txtHandBrakePath = null!;
    private Button btnBrowseHandBrake = null!;
    private Button btnDepHandBrake = null!;
    /// <summary>
    /// Starts hidden. Its first column is 120 wide, like PathRow's label column, so the note and
    /// its button line up under the path boxes.
    /// </summary>
    private Grid HandBrakeGuiNoteRow = null!;
    private TextBlock txtHandBrakeGuiNote = null!;
    private Button btnInstallHandBrakeGui = null!;
    private TextBox txtFileBotPath = null!;
    private Button btnBrowseFileBot = null!;
    private Button btnDepFileBot = null!;
    private TextBox txtMpvPath = null!;
    private Button btnBrowseMpv = null!;
    private Button btnDepMpv = null!;
    private TextBox txtMkvMergePath = null!;
    private Button btnBrowseMkvMerge = null!;
    private Button btnDepMkvToolNix = null!;
    private TextBox txtMovieFolder = null!;
    private Button btnBrowseMovieFolder = null!;
    private TextBox txtTVFolder = null!;
    private Button btnBrowseTVFolder = null!;
    private TextBox txtTempFolder = null!;
    private Button btnBrowseTempFolder = null!;
    /// <summary>
    /// Both combo boxes are created empty; no items are added in this layout code.
    /// </summary>
    private ComboBox cmbTVPattern = null!;
    private ComboBox cmbMoviePattern = null!;
    /// <summary>
    /// Both previews start with placeholder text and use PreviewBrush as a local value, which
    /// overrides the window-wide white TextBlock style.
    /// </summary>
    private TextBlock txtTVPreview = null!;
    private TextBlock txtMoviePreview = null!;
    /// <summary>
    /// Both custom-pattern boxes start with IsVisible false.
    /// </summary>
    private TextBox txtCustomTVPattern = null!;
    private TextBox txtCustomMoviePattern = null!;
    private CheckBox chkSkipFileBot = null!;
    /// <summary>
    /// Limited to 1 through 100 in steps of 1, matching the "(1-100 concurrent)" hint beside it.
    /// </summary>
    private NumericUpDown numMaxTranscodes = null!;
    private Button btnTelegramSetup = null!;
    /// <summary>
    /// Starts with the text "Loading license information..." until something else replaces it.
    /// </summary>
    private TextBlock txtLicenseInfo = null!;
    private Button btnCheckUpdates = null!;
    /// <summary>
    /// Save has IsDefault and Cancel has IsCancel, so Enter and Escape trigger them.
    /// </summary>
    private Button btnSave = null!;
    private Button btnCancel = null!;

    /// <summary>Builds the window layout, styles and named controls.</summary>
    private void InitializeComponent()
    {
        Title = "AutoRipper-v1.1.5 - Settings";
        Width = 600;
        Height = 450;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://AutoRipper/icon.ico")));
        AddStyles();
        Background = new SolidColorBrush(Color.FromUInt32(0xFF2B2B2B));

        // Application paths
        btnCheckAllDependencies = new Button { Name = "btnCheckAllDependencies", Content = "Check for dependency updates", Width = 220 };
        chkCheckDependencyUpdatesOnStartup = new CheckBox
        {
            Name = "chkCheckDependencyUpdatesOnStartup",
            Content = "Check for dependency updates on startup",
            Margin = new Thickness(0, 0, 0, 5)
        };
        ToolTip.SetTip(chkCheckDependencyUpdatesOnStartup, "When enabled, AutoRipper silently checks for newer versions of installed tools each time it starts (missing tools are never included).");

        txtMakeMKVPath = PathBox("txtMakeMKVPath");
        btnBrowseMakeMKV = BrowseButton("btnBrowseMakeMKV");
        btnDepMakeMKV = InstallButton("btnDepMakeMKV");
        txtHandBrakePath = PathBox("txtHandBrakePath");
        btnBrowseHandBrake = BrowseButton("btnBrowseHandBrake");
        btnDepHandBrake = InstallButton("btnDepHandBrake");

        txtHandBrakeGuiNote = new TextBlock
        {
            Name = "txtHandBrakeGuiNote",
            Text = "HandBrake GUI not detected, needed to author presets.",
            Foreground = AccentHoverBrush,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        btnInstallHandBrakeGui = new Button { Name = "btnInstallHandBrakeGui", Content = "Install GUI", Width = 90 };
        HandBrakeGuiNoteRow = new Grid
        {
            Name = "HandBrakeGuiNoteRow",
            ColumnDefinitions = new ColumnDefinitions("120,*,Auto"),
            Margin = new Thickness(0, 0, 0, 2),
            IsVisible = false,
            Children = { At(txtHandBrakeGuiNote, 1), At(btnInstallHandBrakeGui, 2) }
        };

        txtFileBotPath = PathBox("txtFileBotPath");
        btnBrowseFileBot = BrowseButton("btnBrowseFileBot");
        btnDepFileBot = InstallButton("btnDepFileBot");
        txtMpvPath = PathBox("txtMpvPath");
        btnBrowseMpv = BrowseButton("btnBrowseMpv");
        btnDepMpv = InstallButton("btnDepMpv");
        txtMkvMergePath = PathBox("txtMkvMergePath");
        btnBrowseMkvMerge = BrowseButton("btnBrowseMkvMerge");
        btnDepMkvToolNix = InstallButton("btnDepMkvToolNix");

        Grid pathsHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 5),
            Children =
            {
                At(new TextBlock { Text = "Application Paths", FontWeight = FontWeight.Bold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center }, 0),
                At(btnCheckAllDependencies, 1)
            }
        };

        Border pathsSection = Section(new StackPanel
        {
            Spacing = 5,
            Children =
            {
                pathsHeader,
                chkCheckDependencyUpdatesOnStartup,
                PathRow("MakeMKV Path:", null, txtMakeMKVPath, btnBrowseMakeMKV, btnDepMakeMKV),
                PathRow("HandBrake Path:", null, txtHandBrakePath, btnBrowseHandBrake, btnDepHandBrake),
                HandBrakeGuiNoteRow,
                PathRow("FileBot Path:", null, txtFileBotPath, btnBrowseFileBot, btnDepFileBot),
                PathRow("MPV Path:", "MPV is used for disc preview. Leave empty for auto-detect.", txtMpvPath, btnBrowseMpv, btnDepMpv),
                PathRow("mkvmerge Path:", "MKVToolNix mkvmerge for audio/subtitle track selection. Leave empty for auto-detect.", txtMkvMergePath, btnBrowseMkvMerge, btnDepMkvToolNix)
            }
        });

        // Output folders
        txtMovieFolder = PathBox("txtMovieFolder");
        btnBrowseMovieFolder = BrowseButton("btnBrowseMovieFolder");
        txtTVFolder = PathBox("txtTVFolder");
        btnBrowseTVFolder = BrowseButton("btnBrowseTVFolder");
        txtTempFolder = PathBox("txtTempFolder");
        btnBrowseTempFolder = BrowseButton("btnBrowseTempFolder");

        Border foldersSection = Section(new StackPanel
        {
            Spacing = 5,
            Children =
            {
                SectionHeader("Output Folders"),
                PathRow("Movie Folder:", null, txtMovieFolder, btnBrowseMovieFolder, null),
                PathRow("TV Show Folder:", null, txtTVFolder, btnBrowseTVFolder, null),
                PathRow("Temp Folder:", null, txtTempFolder, btnBrowseTempFolder, null)
            }
        });

        // Processing options
        const string patternTip = "Choose a preset or select 'Custom...' to enter your own pattern";
        TextBlock tvLabel = new TextBlock { Text = "TV:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
        ToolTip.SetTip(tvLabel, "Select naming pattern for TV show episodes");
        cmbTVPattern = new ComboBox { Name = "cmbTVPattern", Margin = new Thickness(0, 0, 10, 0) };
        ToolTip.SetTip(cmbTVPattern, patternTip);
        TextBlock movieLabel = new TextBlock { Text = "Movies:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
        ToolTip.SetTip(movieLabel, "Select naming pattern for movie files");
        cmbMoviePattern = new ComboBox { Name = "cmbMoviePattern" };
        ToolTip.SetTip(cmbMoviePattern, patternTip);

        Grid patternGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*"),
            Margin = new Thickness(0, 2),
            Children = { At(tvLabel, 0), At(cmbTVPattern, 1), At(movieLabel, 2), At(cmbMoviePattern, 3) }
        };

        txtTVPreview = new TextBlock
        {
            Name = "txtTVPreview",
            Text = "Preview: (select a pattern)",
            Foreground = PreviewBrush,
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 10, 0)
        };
        txtMoviePreview = new TextBlock
        {
            Name = "txtMoviePreview",
            Text = "Preview: (select a pattern)",
            Foreground = PreviewBrush,
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap
        };
        Grid previewGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*"),
            Margin = new Thickness(0, 2, 0, 5),
            Children =
            {
                At(new TextBlock { Width = 30 }, 0),
                At(txtTVPreview, 1),
                At(new TextBlock { Width = 50 }, 2),
                At(txtMoviePreview, 3)
            }
        };

        txtCustomTVPattern = new TextBox
        {
            Name = "txtCustomTVPattern",
            Watermark = "Enter custom TV pattern (e.g., {n} - {s00e00} - {t})...",
            Margin = new Thickness(0, 5, 0, 2),
            IsVisible = false
        };
        ToolTip.SetTip(txtCustomTVPattern, "FileBot expression format: {n}=show name, {s00e00}=episode, {t}=title, {plex}=Plex ID");
        txtCustomMoviePattern = new TextBox
        {
            Name = "txtCustomMoviePattern",
            Watermark = "Enter custom movie pattern (e.g., {n} ({y}))...",
            Margin = new Thickness(0, 5, 0, 2),
            IsVisible = false
        };
        ToolTip.SetTip(txtCustomMoviePattern, "FileBot expression format: {n}=movie name, {y}=year, {imdbid}=IMDb ID, {tmdbid}=TMDb ID");

        chkSkipFileBot = new CheckBox
        {
            Name = "chkSkipFileBot",
            Content = "Skip FileBot (manual file organization)",
            Margin = new Thickness(0, 2)
        };

        numMaxTranscodes = new NumericUpDown
        {
            Name = "numMaxTranscodes",
            Minimum = 1,
            Maximum = 100,
            Increment = 1,
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid transcodeGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("200,125,*"),
            Margin = new Thickness(0, 5, 0, 0),
            Children =
            {
                At(new TextBlock { Text = "Max Concurrent Transcodes:", VerticalAlignment = VerticalAlignment.Center }, 0),
                At(numMaxTranscodes, 1),
                At(new TextBlock { Text = "(1-100 concurrent)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), Foreground = GrayBrush }, 2)
            }
        };

        Border processingSection = Section(new StackPanel
        {
            Spacing = 5,
            Children =
            {
                SectionHeader("Processing Options"),
                new TextBlock { Text = "FileBot Naming Patterns", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 5, 0, 2) },
                new TextBlock
                {
                    Text = "Select preset patterns or create custom ones. Patterns with Plex/IMDb IDs are recommended for better metadata matching.",
                    Foreground = GrayBrush,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 5)
                },
                patternGrid,
                previewGrid,
                txtCustomTVPattern,
                txtCustomMoviePattern,
                chkSkipFileBot,
                transcodeGrid
            }
        });

        // Notifications
        btnTelegramSetup = new Button
        {
            Name = "btnTelegramSetup",
            Content = "Configure Telegram Notifications",
            Width = 250,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Border notificationSection = Section(new StackPanel
        {
            Spacing = 5,
            Children = { SectionHeader("Telegram Notifications"), btnTelegramSetup }
        });

        // License
        txtLicenseInfo = new TextBlock { Name = "txtLicenseInfo", Text = "Loading license information...", Foreground = GrayBrush };
        btnCheckUpdates = new Button
        {
            Name = "btnCheckUpdates",
            Content = "Check for Updates",
            Width = 150,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 5, 0, 0)
        };
        Border licenseSection = Section(new StackPanel
        {
            Spacing = 5,
            Children = { SectionHeader("License Information"), txtLicenseInfo, btnCheckUpdates }
        });

        ScrollViewer scroll = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 10,
                Children = { pathsSection, foldersSection, processingSection, notificationSection, licenseSection }
            }
        };
        Grid.SetRow(scroll, 0);

        // Footer
        btnSave = new Button { Name = "btnSave", Content = "Save", Width = 80, Margin = new Thickness(0, 0, 5, 0), IsDefault = true };
        btnCancel = new Button { Name = "btnCancel", Content = "Cancel", Width = 80, IsCancel = true };
        Grid footer = new Grid
        {
            Margin = new Thickness(0, 10, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Children =
            {
                At(new TextBlock { Text = "Version: v1.1.5", Foreground = PreviewBrush, VerticalAlignment = VerticalAlignment.Center, FontSize = 11 }, 0),
                At(btnSave, 1),
                At(btnCancel, 2)
            }
        };
        Grid.SetRow(footer, 1);

        Content = new Grid
        {
            Margin = new Thickness(10),
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children = { scroll, footer }
        };

        NameScope scope = new NameScope();
        foreach (Control control in new Control[]
        {
            btnCheckAllDependencies, chkCheckDependencyUpdatesOnStartup,
            txtMakeMKVPath, btnBrowseMakeMKV, btnDepMakeMKV,
            txtHandBrakePath, btnBrowseHandBrake, btnDepHandBrake,
            HandBrakeGuiNoteRow, txtHandBrakeGuiNote, btnInstallHandBrakeGui,
            txtFileBotPath, btnBrowseFileBot, btnDepFileBot,
            txtMpvPath, btnBrowseMpv, btnDepMpv,
            txtMkvMergePath, btnBrowseMkvMerge, btnDepMkvToolNix,
            txtMovieFolder, btnBrowseMovieFolder, txtTVFolder, btnBrowseTVFolder, txtTempFolder, btnBrowseTempFolder,
            cmbTVPattern, cmbMoviePattern, txtTVPreview, txtMoviePreview,
            txtCustomTVPattern, txtCustomMoviePattern, chkSkipFileBot, numMaxTranscodes,
            btnTelegramSetup, txtLicenseInfo, btnCheckUpdates, btnSave, btnCancel
        })
        {
            scope.Register(control.Name!, control);
        }
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>Applies the dark theme with orange accents to all control types used by the window.</summary>
    private void AddStyles()
    {
        // Buttons
        AddStyle(Of(typeof(Button)),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (TemplatedControl.BackgroundProperty, AccentBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        // Sets the foreground on the ContentPresenter inside the button template, so text content
        // inherits white from the presenter as well as from the button.
        AddStyle(Of(typeof(Button)).Template().OfType(typeof(ContentPresenter)),
            (TextBlock.ForegroundProperty, WhiteBrush));
        // Hover repeats both the button-level and presenter-level rules, so hovered text keeps
        // white at both levels.
        AddStyle(Of(typeof(Button)).Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, AccentHoverBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        AddStyle(Of(typeof(Button)).Class(":pointerover").Template().OfType(typeof(ContentPresenter)),
            (TextBlock.ForegroundProperty, WhiteBrush));
        // Pressed changes only the button-level brushes; the presenter rules above still apply.
        AddStyle(Of(typeof(Button)).Class(":pressed"),
            (TemplatedControl.BackgroundProperty, AccentPressedBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        // Disabled buttons get grey background and foreground at the button level.
        AddStyle(Of(typeof(Button)).Class(":disabled"),
            (TemplatedControl.BackgroundProperty, DisabledBackgroundBrush),
            (TemplatedControl.ForegroundProperty, DisabledForegroundBrush));

        // Radio buttons
        AddStyle(Of(typeof(RadioButton)),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        AddStyle(Of(typeof(RadioButton)).Class(":pointerover"),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        AddStyle(Of(typeof(RadioButton)).Template().OfType(typeof(ContentPresenter)),
            (TextBlock.ForegroundProperty, WhiteBrush));
        // Name selectors only match if the RadioButton template contains an Ellipse with exactly
        // this name; otherwise the rule has no effect.
        AddStyle(Of(typeof(RadioButton)).Template().OfType(typeof(Ellipse)).Name("PART_OuterEllipse"),
            (Shape.StrokeProperty, AccentBrush),
            (Shape.FillProperty, ClearBrush));
        // When checked, the outer ring is filled with the accent colour and the inner ellipse
        // below is white, which draws a white dot on orange.
        AddStyle(Of(typeof(RadioButton)).Class(":checked").Template().OfType(typeof(Ellipse)).Name("PART_OuterEllipse"),
            (Shape.FillProperty, AccentBrush),
            (Shape.StrokeProperty, AccentBrush));
        AddStyle(Of(typeof(RadioButton)).Class(":checked").Template().OfType(typeof(Ellipse)).Name("PART_InnerEllipse"),
            (Shape.FillProperty, WhiteBrush));

        // Check boxes
        AddStyle(Of(typeof(CheckBox)),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        AddStyle(Of(typeof(CheckBox)).Class(":pointerover"),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        // Fills the template border named NormalRectangle with the accent colour only while the
        // box is checked.
        AddStyle(Of(typeof(CheckBox)).Class(":checked").Template().OfType(typeof(Border)).Name("NormalRectangle"),
            (Border.BackgroundProperty, AccentBrush),
            (Border.BorderBrushProperty, AccentBrush));
        // Descendant reaches any ContentPresenter below the check box, not only direct template
        // parts as Template does.
        AddStyle(Of(typeof(CheckBox)).Descendant().OfType(typeof(ContentPresenter)),
            (TextBlock.ForegroundProperty, WhiteBrush));

        // Gives progress bars the accent colour as their foreground.
        AddStyle(Of(typeof(ProgressBar)),
            (TemplatedControl.ForegroundProperty, AccentBrush));

        // Text boxes
        AddStyle(Of(typeof(TextBox)),
            (TemplatedControl.BackgroundProperty, InputBrush),
            (TemplatedControl.BorderBrushProperty, AccentBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush),
            (TextBox.CaretBrushProperty, WhiteBrush));
        AddStyle(Of(typeof(TextBox)).Template().OfType(typeof(ContentPresenter)),
            (TextBlock.ForegroundProperty, WhiteBrush));
        // Covers TextBlocks inside the TextBox template, such as the watermark text, which the
        // ContentPresenter rule does not reach.
        AddStyle(Of(typeof(TextBox)).Template().OfType(typeof(TextBlock)),
            (TextBlock.ForegroundProperty, WhiteBrush));
        // Hover and focus keep the same input background and switch only the border to the lighter
        // accent.
        AddStyle(Of(typeof(TextBox)).Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, InputBrush),
            (TemplatedControl.BorderBrushProperty, AccentHoverBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        AddStyle(Of(typeof(TextBox)).Class(":focus"),
            (TemplatedControl.BackgroundProperty, InputBrush),
            (TemplatedControl.BorderBrushProperty, AccentHoverBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        // Matches only when both :focus and :pointerover are present at once.
        AddStyle(Of(typeof(TextBox)).Class(":focus").Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, InputBrush),
            (TemplatedControl.BorderBrushProperty, AccentHoverBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        // The template's PART_BorderElement draws its own background, so it is pinned to
        // InputBrush in the normal, hover and focus states.
        AddStyle(Of(typeof(TextBox)).Template().OfType(typeof(Border)).Name("PART_BorderElement"),
            (Border.BackgroundProperty, InputBrush));
        AddStyle(Of(typeof(TextBox)).Class(":pointerover").Template().OfType(typeof(Border)).Name("PART_BorderElement"),
            (Border.BackgroundProperty, InputBrush));
        AddStyle(Of(typeof(TextBox)).Class(":focus").Template().OfType(typeof(Border)).Name("PART_BorderElement"),
            (Border.BackgroundProperty, InputBrush));

        // Highlight for a missing dependency path
        AddStyle(Of(typeof(TextBox)).Class("depMissing"),
            (TemplatedControl.BorderBrushProperty, MissingBorderBrush),
            (TemplatedControl.BorderThicknessProperty, new Thickness(2)));
        // "depMissing" has no colon, so it is a style class that must be added to a TextBox's
        // Classes collection. It then gives the box a red 2-pixel border and a reddish inner
        // background.
        AddStyle(Of(typeof(TextBox)).Class("depMissing").Template().OfType(typeof(Border)).Name("PART_BorderElement"),
            (Border.BackgroundProperty, MissingBackgroundBrush));
        // Added after the :focus rules so a focused box with this class keeps the red border
        // instead of the focus accent.
        AddStyle(Of(typeof(TextBox)).Class("depMissing").Class(":focus"),
            (TemplatedControl.BorderBrushProperty, MissingBorderBrush));

        // Combo boxes
        AddStyle(Of(typeof(ComboBox)),
            (TemplatedControl.BackgroundProperty, AccentBrush),
            (TemplatedControl.BorderBrushProperty, AccentBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        // Combo boxes use the accent as their fill, lighten on hover, and keep the accent fill
        // with a lighter border on focus.
        AddStyle(Of(typeof(ComboBox)).Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, AccentHoverBrush),
            (TemplatedControl.BorderBrushProperty, AccentHoverBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        AddStyle(Of(typeof(ComboBox)).Class(":focus"),
            (TemplatedControl.BackgroundProperty, AccentBrush),
            (TemplatedControl.BorderBrushProperty, AccentHoverBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        AddStyle(Of(typeof(ComboBox)).Template().OfType(typeof(ContentPresenter)),
            (TextBlock.ForegroundProperty, WhiteBrush));
        // Items in the drop-down follow the same palette: accent, lighter on hover, darker when
        // selected.
        AddStyle(Of(typeof(ComboBoxItem)),
            (TemplatedControl.BackgroundProperty, AccentBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        AddStyle(Of(typeof(ComboBoxItem)).Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, AccentHoverBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        AddStyle(Of(typeof(ComboBoxItem)).Class(":selected"),
            (TemplatedControl.BackgroundProperty, AccentPressedBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush));

        // Window styles reach every descendant TextBlock and Label, so text is white unless it has
        // a local Foreground. GrayBrush, PreviewBrush and AccentHoverBrush are set locally on some
        // blocks and win over this style.
        AddStyle(Of(typeof(Label)),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        AddStyle(Of(typeof(TextBlock)),
            (TextBlock.ForegroundProperty, WhiteBrush));

        // Data grids
        AddStyle(Of(typeof(DataGrid)),
            (TemplatedControl.ForegroundProperty, WhiteBrush),
            (TemplatedControl.BackgroundProperty, InputBrush),
            (TemplatedControl.BorderBrushProperty, GridLineBrush),
            (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            (DataGrid.RowBackgroundProperty, InputBrush),
            (DataGrid.GridLinesVisibilityProperty, DataGridGridLinesVisibility.All),
            (DataGrid.HorizontalGridLinesBrushProperty, GridLineBrush),
            (DataGrid.VerticalGridLinesBrushProperty, GridLineBrush));
        // Height and MinHeight use double literals such as 30d because those properties are typed
        // double.
        AddStyle(Of(typeof(DataGridColumnHeader)),
            (TemplatedControl.ForegroundProperty, WhiteBrush),
            (TemplatedControl.BackgroundProperty, AccentBrush),
            (TemplatedControl.BorderBrushProperty, AccentBrush),
            (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            (Layoutable.HeightProperty, 30d),
            (TemplatedControl.FontWeightProperty, FontWeight.Bold));
        // Centres header text in both directions and keeps it white.
        AddStyle(Of(typeof(DataGridColumnHeader)).Template().OfType(typeof(ContentPresenter)),
            (TextBlock.ForegroundProperty, WhiteBrush),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        // Rows share the input colour, with lighter shades for hover (RowHoverBrush) and selection
        // (RowSelectedBrush).
        AddStyle(Of(typeof(DataGridRow)),
            (TemplatedControl.ForegroundProperty, WhiteBrush),
            (TemplatedControl.BackgroundProperty, InputBrush),
            (Layoutable.MinHeightProperty, 25d));
        AddStyle(Of(typeof(DataGridRow)).Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, RowHoverBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        AddStyle(Of(typeof(DataGridRow)).Class(":selected"),
            (TemplatedControl.BackgroundProperty, RowSelectedBrush),
            (TemplatedControl.ForegroundProperty, WhiteBrush));
        // Cells are transparent with no border, so the row colour and grid lines show through; the
        // padding is 5 horizontal and 2 vertical.
        AddStyle(Of(typeof(DataGridCell)),
            (TemplatedControl.ForegroundProperty, WhiteBrush),
            (TemplatedControl.BackgroundProperty, ClearBrush),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            (TemplatedControl.PaddingProperty, new Thickness(5, 2)));
        AddStyle(Of(typeof(DataGridCell)).Template().OfType(typeof(ContentPresenter)),
            (TextBlock.ForegroundProperty, WhiteBrush),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        // Descendant reaches TextBlocks created inside cell content, not only template parts.
        AddStyle(Of(typeof(DataGridCell)).Descendant().OfType(typeof(TextBlock)),
            (TextBlock.ForegroundProperty, WhiteBrush),
            (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        // Generic content
        AddStyle(Of(typeof(ContentPresenter)),
            (TextBlock.ForegroundProperty, WhiteBrush));
        // Is matches Control and every type derived from it, unlike Of. Any hovered templated
        // control therefore keeps white presenter text.
        AddStyle(Selectors.Is(null, typeof(Control)).Class(":pointerover").Template().OfType(typeof(ContentPresenter)),
            (TextBlock.ForegroundProperty, WhiteBrush));
    }

    /// <summary>
    /// Wraps one selector and its property/value pairs into a Style. Styles are added to the window
    /// in call order, so AddStyles' ordering decides which rule is listed later when several match.
    /// </summary>
    private void AddStyle(Selector selector, params (AvaloniaProperty Property, object Value)[] setters)
    {
        Style style = new Style { Selector = selector };
        // Each tuple becomes one Setter. An empty argument list still adds a style with no
        // setters.
        foreach ((AvaloniaProperty property, object value) in setters)
            style.Setters.Add(new Setter(property, value));
        Styles.Add(style);
    }

    /// <summary>
    /// OfType matches the exact type only, so Of(typeof(Button)) does not match types derived from
    /// Button.
    /// </summary>
    private static Selector Of(Type type) => Selectors.OfType(null, type);

    /// <summary>Places a control in the given grid column and returns it.</summary>
    private static T At<T>(T control, int column) where T : Control
    {
        // Sets the attached Grid.Column and returns the same instance, which lets calls sit inline
        // inside Children collection initialisers.
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// A grey 1-pixel rounded frame with 10 padding that wraps each settings group.
    /// </summary>
    private static Border Section(Control content) => new Border
    {
        BorderBrush = GrayBrush,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(3),
        Padding = new Thickness(10),
        Child = content
    };

    /// <summary>
    /// Bold 14-point title with a 5-pixel gap below, used at the top of most sections.
    /// </summary>
    private static TextBlock SectionHeader(string text) => new TextBlock
    {
        Text = text,
        FontWeight = FontWeight.Bold,
        FontSize = 14,
        Margin = new Thickness(0, 0, 0, 5)
    };

    /// <summary>
    /// The horizontal margin of 5 spaces the box from the label on its left and the browse button
    /// on its right.
    /// </summary>
    private static TextBox PathBox(string name) => new TextBox { Name = name, Margin = new Thickness(5, 0) };

    /// <summary>
    /// Fixed 80 width so all browse buttons line up in the Auto column of their rows.
    /// </summary>
    private static Button BrowseButton(string name) => new Button { Name = name, Content = "Browse...", Width = 80 };

    /// <summary>
    /// Its left margin of 5 separates it from the browse button, which has no margin of its own.
    /// </summary>
    private static Button InstallButton(string name) => new Button
    {
        Name = name,
        Content = "Install",
        Width = 80,
        Margin = new Thickness(5, 0, 0, 0)
    };

    /// <summary>Builds a label / path box / browse (/ install) row.</summary>
    private static Grid PathRow(string label, string? tip, TextBox box, Button browse, Button? install)
    {
        // The tooltip, when given, is attached to the label only, not to the box or buttons.
        TextBlock labelBlock = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        if (tip != null)
            ToolTip.SetTip(labelBlock, tip);

        // The column layout depends on install. For example, the folder rows pass null and get
        // "120,*,Auto", while the tool rows get "120,*,Auto,Auto". Either way the * column lets
        // the path box take whatever width remains.
        Grid grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(install != null ? "120,*,Auto,Auto" : "120,*,Auto"),
            Margin = new Thickness(0, 2),
            Children = { At(labelBlock, 0), At(box, 1), At(browse, 2) }
        };
        // The install button is added only when column 3 exists.
        if (install != null)
            grid.Children.Add(At(install, 3));
        return grid;
    }
}
