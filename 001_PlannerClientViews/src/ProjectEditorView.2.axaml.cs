/*
 * Supplies code-built templates for the editor's lists: plain text showing an item's Name or
 * Title, a name label preceded by a colour dot, and a horizontal row of swatch buttons. Each
 * template property builds a new template object every time it is read. Colour strings reach
 * brushes through the converter found under the resource key HexBrush; when the lookup yields
 * nothing, those bindings run without a converter. Each swatch button passes its own item to
 * SelectColorCommand on the enclosing UserControl's view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AtomUI.Desktop.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Planner.Client.ViewModels;

namespace Planner.Client.Views;

public partial class ProjectEditorView : UserControl
{
    /// <summary>
    /// Resolved again on every read, and templates read it while building each item, so they use
    /// whatever resource is in scope at that moment.
    /// </summary>
    private IValueConverter? HexBrushConverter => this.FindResource("HexBrush") as IValueConverter;

    public IDataTemplate NameTemplate => new FuncDataTemplate<object>((_, _) =>
    {
        var text = new Avalonia.Controls.TextBlock();
        text.Bind(Avalonia.Controls.TextBlock.TextProperty, new Binding("Name"));
        return text;
    });

    public IDataTemplate ColorLabelTemplate => new FuncDataTemplate<object>((_, _) =>
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The dot's fill comes from the item's Color string, while the swatch templates below use
        // Hex.
        dot.Bind(Shape.FillProperty, new Binding("Color") { Converter = HexBrushConverter });
        panel.Children.Add(dot);

        var label = new Avalonia.Controls.TextBlock();
        label.Bind(Avalonia.Controls.TextBlock.TextProperty, new Binding("Name"));
        label.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(label);

        return panel;
    });

    public IDataTemplate TitleTemplate => new FuncDataTemplate<object>((_, _) =>
    {
        var text = new Avalonia.Controls.TextBlock();
        text.Bind(Avalonia.Controls.TextBlock.TextProperty, new Binding("Title"));
        return text;
    });

    /// <summary>
    /// Lays swatches side by side, 2 pixels apart, instead of the default vertical stack.
    /// </summary>
    public ITemplate<Panel?> SwatchPanelTemplate => new FuncTemplate<Panel?>(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 2
    });

    public IDataTemplate SwatchTemplate => new FuncDataTemplate<object>((_, _) =>
    {
        var button = new AtomUI.Desktop.Controls.Button();
        button.Classes.Add("swatch");
        button.ButtonType = AtomUI.Desktop.Controls.ButtonType.Text;
        // The button's own DataContext is the swatch item, so the command is taken from the
        // DataContext of the nearest UserControl ancestor.
        button.Bind(Avalonia.Controls.Button.CommandProperty, new Binding("DataContext." + nameof(ProjectEditorViewModel.SelectColorCommand))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty path binds the swatch item itself, which becomes the command parameter.
        button.Bind(Avalonia.Controls.Button.CommandParameterProperty, new Binding());
        button.Bind(AtomUI.Desktop.Controls.ToolTip.TipProperty, new Binding("Hex"));

        var frame = new Avalonia.Controls.Border();
        frame.Classes.Add("swatch");
        // Adds or removes the "selected" style class on the frame as the item's IsSelected
        // changes.
        frame.BindClass("selected", new Binding("IsSelected"), null);

        var fill = new Avalonia.Controls.Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(3)
        };
        fill.Bind(Avalonia.Controls.Border.BackgroundProperty, new Binding("Hex") { Converter = HexBrushConverter });

        frame.Child = fill;
        button.Content = frame;

        return button;
    });
}
