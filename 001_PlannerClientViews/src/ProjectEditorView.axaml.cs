/*
 * Builds the project editor's visual tree in code: a scrolling form above a footer bar, with an
 * indeterminate progress bar laid over the top edge. InitializeComponent adds the class styles
 * first, then builds the form (a details grid plus the milestone section) and the footer. Each
 * input binds by path to the data context, so reading and saving values goes through those paths
 * rather than through fields here. Static helpers place controls into grid cells, create bound
 * combo boxes and date pickers, and resolve theme tokens into either a binding or a fixed value.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using AtomUI.Desktop.Controls;
using AtomUI.Theme;
using AtomUI.Theme.Resources;
using Planner.Client.Controls;
using Planner.Client.ViewModels;
using Planner.Contracts;
using Atom = AtomUI.Desktop.Controls;

namespace Planner.Client.Views;

/// <summary>
/// The create-and-edit surface for a project: its details, who leads it,
/// when it runs, and the milestones along the way.
/// </summary>
public partial class ProjectEditorView : UserControl
{
    /// <summary>
    /// Shared by the milestone header and the add row so their columns line up: a star name column,
    /// fixed widths for target, status and issues, then two 28-pixel columns that the add button
    /// spans together.
    /// </summary>
    private const string MilestoneColumns = "*,132,124,72,28,28";

    /// <summary>
    /// Row "*,Auto" gives the footer its natural height and the scroller the rest. The progress bar
    /// shares a Panel with that grid, so it draws on top of the form instead of taking layout
    /// space, and it shows only while IsLoading is true.
    /// </summary>
    private void InitializeComponent()
    {
        AddStyles();

        var layout = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };

        var scroller = new Atom.ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = BuildForm()
        };
        Grid.SetRow(scroller, 0);
        layout.Children.Add(scroller);

        var footer = BuildFooter();
        Grid.SetRow(footer, 1);
        layout.Children.Add(footer);

        var progress = new Atom.ProgressBar
        {
            IsIndeterminate = true,
            IsProgressInfoVisible = false,
            VerticalAlignment = VerticalAlignment.Top
        };
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));

        var root = new Panel();
        root.Children.Add(layout);
        root.Children.Add(progress);
        Content = root;
    }

    /// <summary>
    /// These styles are scoped to this control and match by class name on the controls built below.
    /// Each token is resolved once, here, through Token, and the Setter takes whatever value Token
    /// returns.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("formLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Token(SharedTokenKind.ColorTextSecondary)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 0))
            }
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, Token(SharedTokenKind.FontSizeSM)),
                new Setter(TextBlock.ForegroundProperty, Token(SharedTokenKind.ColorTextSecondary))
            }
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("columnHeader"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, Token(SharedTokenKind.FontSizeSM)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.ForegroundProperty, Token(SharedTokenKind.ColorTextSecondary))
            }
        });

        Styles.Add(new Style(x => x.OfType<Atom.Button>().Class("swatch"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.MinWidthProperty, 0d)
            }
        });

        // The base swatch border always has a 1-pixel border, so selecting a swatch changes only
        // the brush and never the swatch's size.
        Styles.Add(new Style(x => x.OfType<Border>().Class("swatch"))
        {
            Setters =
            {
                new Setter(Decorator.PaddingProperty, new Thickness(2)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu))
            }
        });

        // This style matches only borders that carry both "swatch" and "selected", and it
        // overrides the brush set by the base swatch style.
        Styles.Add(new Style(x => x.OfType<Border>().Class("swatch").Class("selected"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Token(SharedTokenKind.ColorPrimary))
            }
        });
    }

    private Control BuildForm()
    {
        // MaxWidth keeps the form at 880 pixels at most on wide windows, and the margins keep it
        // off the scroller's edges.
        var form = new StackPanel
        {
            Margin = new Thickness(14, 12, 16, 16),
            Spacing = 10,
            MaxWidth = 880
        };

        form.Children.Add(new TextBlock { Text = "DETAILS", Classes = { "section" } });
        form.Children.Add(BuildDetails());
        form.Children.Add(new Border { Classes = { "rule" }, Margin = new Thickness(0, 6, 0, 2) });
        form.Children.Add(new TextBlock { Text = "MILESTONES", Classes = { "section" } });

        var createFirst = new TextBlock
        {
            Text = "Create the project first — milestones are added to a project that exists.",
            Classes = { "caption" }
        };
        // The "!" prefix negates IsExisting. BuildMilestones shows its section on IsExisting, so
        // exactly one of this hint and the milestone section is visible.
        createFirst.Bind(Visual.IsVisibleProperty, new Binding("!IsExisting"));
        form.Children.Add(createFirst);

        form.Children.Add(BuildMilestones());
        return form;
    }

    private Control BuildDetails()
    {
        // Columns "88,*,88,*" form two label-and-field pairs per row. Full-width fields start at
        // column 1 and span 3 columns, covering the second label column as well.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("88,*,88,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            RowSpacing = 7,
            ColumnSpacing = 0
        };

        AddLabel(grid, "Name:", 0, 0);
        var name = new Atom.LineEdit { PlaceholderText = "What this project is called" };
        name.Bind(TextBox.TextProperty, new Binding("Name"));
        Place(grid, name, 0, 1, 3);

        AddLabel(grid, "Summary:", 1, 0);
        var summary = new Atom.LineEdit { PlaceholderText = "One line, for the places a description will not fit" };
        summary.Bind(TextBox.TextProperty, new Binding("Summary"));
        Place(grid, summary, 1, 1, 3);

        // AddLabel returns the label so this one can be re-aligned: top alignment with a 4-pixel
        // top margin lines it up with the first line of the multi-line text area, not its centre.
        var descriptionLabel = AddLabel(grid, "Description:", 2, 0);
        descriptionLabel.VerticalAlignment = VerticalAlignment.Top;
        descriptionLabel.Margin = new Thickness(0, 4, 8, 0);
        var description = new Atom.TextArea
        {
            PlaceholderText = "Optional detail",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsTab = false,
            IsAutoSize = true,
            MinHeight = 96,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        description.Bind(TextBox.TextProperty, new Binding("Description"));
        Place(grid, description, 2, 1, 3);

        AddLabel(grid, "Status:", 3, 0);
        var status = CreateComboBox("StatusOptions", "SelectedStatus",
            new FuncDataTemplate<ProjectStatusOption>(BuildStatusOptionItem));
        // The 10-pixel right margin separates a left-hand field from the right-hand label column,
        // since ColumnSpacing is 0. Starts and Lead use the same margin.
        status.Margin = new Thickness(0, 0, 10, 0);
        Place(grid, status, 3, 1);

        AddLabel(grid, "Health:", 3, 2);
        var health = CreateComboBox("HealthOptions", "SelectedHealth",
            new FuncDataTemplate<ProjectHealthOption>(BuildHealthOptionItem));
        Place(grid, health, 3, 3);

        AddLabel(grid, "Starts:", 4, 0);
        var starts = CreateDatePicker("StartDate", "No start date");
        starts.Margin = new Thickness(0, 0, 10, 0);
        Place(grid, starts, 4, 1);

        AddLabel(grid, "Target:", 4, 2);
        var target = CreateDatePicker("TargetDate", "No target date");
        Place(grid, target, 4, 3);

        AddLabel(grid, "Lead:", 5, 0);
        var lead = CreateComboBox("LeadOptions", "SelectedLead",
            new FuncDataTemplate<LeadOption>(BuildLeadOptionItem));
        lead.Margin = new Thickness(0, 0, 10, 0);
        Place(grid, lead, 5, 1);

        AddLabel(grid, "Colour:", 6, 0);
        var colourRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var swatches = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = new FuncTemplate<Panel>(BuildSwatchPanel),
            ItemTemplate = new FuncDataTemplate<ColorSwatchViewModel>(BuildSwatchItem)
        };
        swatches.Bind(ItemsControl.ItemsSourceProperty, new Binding("ColorSwatches"));
        colourRow.Children.Add(swatches);

        // The hex text box sits after the swatches in one horizontal row, and that row spans
        // columns 1 to 3.
        var colourText = new Atom.LineEdit { Width = 92, VerticalAlignment = VerticalAlignment.Center };
        colourText.Bind(TextBox.TextProperty, new Binding("ColorHex"));
        colourRow.Children.Add(colourText);

        Place(grid, colourRow, 6, 1, 3);

        return grid;
    }

    private Control BuildMilestones()
    {
        var section = new StackPanel { Spacing = 0 };
        // The whole milestone section, header and add row included, is hidden until IsExisting is
        // true.
        section.Bind(Visual.IsVisibleProperty, new Binding("IsExisting"));

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(MilestoneColumns),
            ColumnSpacing = 7,
            Height = 20,
            Margin = new Thickness(0, 0, 0, 3)
        };
        AddColumnHeader(header, "Name", 0);
        AddColumnHeader(header, "Target", 1);
        AddColumnHeader(header, "Status", 2);
        AddColumnHeader(header, "Issues", 3);
        section.Children.Add(header);

        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<MilestoneRowViewModel>(BuildMilestoneRow)
        };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Milestones"));
        section.Children.Add(rows);

        var empty = new TextBlock
        {
            Text = "No milestones yet.",
            Classes = { "caption" },
            Margin = new Thickness(0, 2, 0, 4)
        };
        // Shown when HasMilestones is false. It sits inside the section, so it appears only for an
        // existing project.
        empty.Bind(Visual.IsVisibleProperty, new Binding("!HasMilestones"));
        section.Children.Add(empty);

        var addRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(MilestoneColumns),
            ColumnSpacing = 7,
            Margin = new Thickness(0, 6, 0, 0)
        };

        var newName = new Atom.LineEdit { PlaceholderText = "Add a milestone" };
        newName.Bind(TextBox.TextProperty, new Binding("NewMilestoneName"));
        Place(addRow, newName, 0, 0);

        var newTarget = CreateDatePicker("NewMilestoneTargetDate", "No date");
        Place(addRow, newTarget, 0, 1);

        var newStatus = CreateComboBox("MilestoneStatusOptions", "NewMilestoneStatus",
            new FuncDataTemplate<MilestoneStatusOption>(BuildMilestoneStatusItem));
        Place(addRow, newStatus, 0, 2);

        // The add button is disabled while IsSaving is true, so no milestone can be added during a
        // save.
        var addButton = new Atom.Button
        {
            Classes = { "tool" },
            ButtonType = Atom.ButtonType.Text,
            Padding = new Thickness(4, 0, 4, 0)
        };
        addButton.Bind(Atom.Button.CommandProperty, new Binding("AddMilestoneCommand"));
        addButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsSaving"));
        Atom.ToolTip.SetTip(addButton, "Add this milestone");

        var addIcon = new Icon { Size = 14 };
        addIcon.Bind(Icon.DataProperty, new Binding("AddIcon"));
        addButton.Content = addIcon;

        // A span of 2 from column 4 covers both trailing 28-pixel columns of MilestoneColumns.
        Place(addRow, addButton, 0, 4, 2);
        section.Children.Add(addRow);

        return section;
    }

    private Control BuildFooter()
    {
        // Column 0 stretches to hold the messages. The unsaved marker, Save and Close take their
        // natural widths on the right.
        var bar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            ColumnSpacing = 7
        };

        var error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindMessage(error, "ErrorMessage");
        SetToken(error, TextBlock.FontSizeProperty, SharedTokenKind.FontSizeSM);
        SetToken(error, TextBlock.ForegroundProperty, SharedTokenKind.ColorError);
        // The error and status texts share column 0 and overlap. BindMessage hides each one while
        // its text is null, so with only one set, only that one is seen.
        Place(bar, error, 0, 0);

        var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindMessage(status, "StatusMessage");
        SetToken(status, TextBlock.FontSizeProperty, SharedTokenKind.FontSizeSM);
        SetToken(status, TextBlock.ForegroundProperty, SharedTokenKind.ColorTextSecondary);
        Place(bar, status, 0, 0);

        var unsaved = new TextBlock
        {
            Text = "Unsaved changes",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        unsaved.Bind(Visual.IsVisibleProperty, new Binding("IsDirty"));
        SetToken(unsaved, TextBlock.FontSizeProperty, SharedTokenKind.FontSizeSM);
        SetToken(unsaved, TextBlock.ForegroundProperty, SharedTokenKind.ColorTextSecondary);
        Place(bar, unsaved, 0, 1);

        var save = new Atom.Button
        {
            ButtonType = Atom.ButtonType.Primary,
            MinWidth = 96,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        save.Bind(Atom.Button.CommandProperty, new Binding("SaveCommand"));
        // IsLoading shows the button's busy state during a save, and the separate IsEnabled
        // binding keeps it from being pressed again.
        save.Bind(Atom.Button.IsLoadingProperty, new Binding("IsSaving"));
        save.Bind(InputElement.IsEnabledProperty, new Binding("!IsSaving"));
        var saveText = new TextBlock();
        saveText.Bind(TextBlock.TextProperty, new Binding("SaveLabel"));
        save.Content = saveText;
        Place(bar, save, 0, 2);

        var close = new Atom.Button
        {
            Content = "Close",
            MinWidth = 84,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        close.Bind(Atom.Button.CommandProperty, new Binding("CloseCommand"));
        close.Bind(InputElement.IsEnabledProperty, new Binding("!IsSaving"));
        Place(bar, close, 0, 3);

        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 9, 12, 9),
            Child = bar
        };
        SetToken(footer, Border.BackgroundProperty, SharedTokenKind.ColorBgContainer);
        SetToken(footer, Border.BorderBrushProperty, SharedTokenKind.ColorBorderSecondary);
        return footer;
    }

    private static TextBlock AddLabel(Grid grid, string text, int row, int column)
    {
        var label = new TextBlock { Text = text, Classes = { "formLabel" } };
        Place(grid, label, row, column);
        return label;
    }

    private static void AddColumnHeader(Grid grid, string text, int column)
    {
        var header = new TextBlock { Text = text, Classes = { "columnHeader" } };
        Place(grid, header, 0, column);
    }

    /// <summary>
    /// Row and column are always set. The span is set only above 1 because 1 is already the
    /// default.
    /// </summary>
    private static void Place(Grid grid, Control control, int row, int column, int columnSpan = 1)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        if (columnSpan > 1)
        {
            Grid.SetColumnSpan(control, columnSpan);
        }
        grid.Children.Add(control);
    }

    /// <summary>
    /// Both the items list and the selected item are bound by path, so the caller only names the
    /// two paths and the template for each entry.
    /// </summary>
    private static Atom.ComboBox CreateComboBox(string itemsPath, string selectedPath, IDataTemplate itemTemplate)
    {
        var combo = new Atom.ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = itemTemplate
        };
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        combo.Bind(Atom.ComboBox.SelectedItemProperty, new Binding(selectedPath));
        return combo;
    }

    private static Atom.DatePicker CreateDatePicker(string datePath, string placeholder)
    {
        var picker = new Atom.DatePicker
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = placeholder
        };
        picker.Bind(Atom.DatePicker.SelectedDateTimeProperty, new Binding(datePath));
        return picker;
    }

    private static void BindMessage(TextBlock block, string path)
    {
        block.Bind(TextBlock.TextProperty, new Binding(path));
        // Visibility follows only whether the bound value is null. For example, null hides the
        // block, while an empty string leaves it visible but blank, still taking its place in the
        // layout.
        block.Bind(Visual.IsVisibleProperty, new Binding(path) { Converter = ObjectConverters.IsNotNull });
    }

    /// <summary>
    /// The extension is given a null service provider. The value it returns may be a binding or a
    /// plain value, and SetToken handles both cases.
    /// </summary>
    private static object Token(SharedTokenKind kind)
    {
        return new SharedTokenResourceExtension(kind).ProvideValue(null!);
    }

    private static void SetToken(AvaloniaObject target, AvaloniaProperty property, SharedTokenKind kind)
    {
        var value = Token(kind);
        // A binding result is attached to the property with Bind. Any other result is stored as a
        // fixed local value.
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
