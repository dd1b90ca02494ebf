/*
 * Builds one milestone row in code: a six-column grid holding name, due date, status, progress,
 * save and delete controls, with a wrapping error line underneath. Most controls bind by property
 * name to the row's own data context. The name, date, status and delete controls are disabled
 * through a negated IsBusy binding. The two icons read from the enclosing UserControl's data
 * context instead, and theme tokens are resolved through the service provider passed to the
 * builder. Deleting goes through a confirmation popup whose Confirmed event is handled by the root
 * view.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using AtomUI.Theme.Resources;
using Planner.Client.Controls;
using Planner.Client.ViewModels;

namespace Planner.Client.Views;

public partial class ProjectEditorView : UserControl
{
    private partial class XamlClosure_8
    {
        public static object Build_6(IServiceProvider serviceProvider)
        {
            // If the service is missing, the cast yields null and the next line throws. If the
            // root object is not a ProjectEditorView, the cast there throws.
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var root = (ProjectEditorView)rootProvider.RootObject;

            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };

            // The star column gets whatever is left after the fixed widths (132+124+72+28+28 =
            // 384) and five gaps of 7 (35). For example, a 600-pixel row leaves 600 − 419 = 181
            // for the name editor.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,132,124,72,28,28"),
                ColumnSpacing = 7
            };
            row.Children.Add(grid);

            var nameEdit = new AtomUI.Desktop.Controls.LineEdit();
            Grid.SetColumn(nameEdit, 0);
            nameEdit.Bind(TextBox.TextProperty, new Binding("Name"));
            nameEdit.Bind(InputElement.IsEnabledProperty, NotBusy());
            grid.Children.Add(nameEdit);

            var dueDatePicker = new AtomUI.Desktop.Controls.DatePicker();
            Grid.SetColumn(dueDatePicker, 1);
            dueDatePicker.HorizontalAlignment = HorizontalAlignment.Stretch;
            dueDatePicker.Bind(AtomUI.Desktop.Controls.DatePicker.SelectedDateTimeProperty, new Binding("DueDate"));
            dueDatePicker.Bind(InputElement.IsEnabledProperty, NotBusy());
            dueDatePicker.PlaceholderText = "No date";
            grid.Children.Add(dueDatePicker);

            var statusBox = new AtomUI.Desktop.Controls.ComboBox();
            Grid.SetColumn(statusBox, 2);
            statusBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            statusBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("StatusOptions"));
            statusBox.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding("SelectedStatus"));
            statusBox.Bind(InputElement.IsEnabledProperty, NotBusy());
            // Each status item's template is produced by calling Build_7 with the same service
            // provider this builder received.
            statusBox.ItemTemplate = new FuncDataTemplate<MilestoneStatusOption>((_, _) => (Control)Build_7(serviceProvider));
            grid.Children.Add(statusBox);

            var progressText = new TextBlock();
            Grid.SetColumn(progressText, 3);
            progressText.Bind(TextBlock.TextProperty, new Binding("ProgressText"));
            progressText.VerticalAlignment = VerticalAlignment.Center;
            progressText.HorizontalAlignment = HorizontalAlignment.Right;
            // Font size and foreground come from shared theme tokens through BindToken rather than
            // fixed values, so they follow the active theme when the token is returned as a
            // binding.
            BindToken(progressText, TextBlock.FontSizeProperty, SharedTokenKind.FontSizeSM, serviceProvider);
            AtomUI.Desktop.Controls.ToolTip.SetTip(progressText, "Issues completed, of those in this milestone");
            BindToken(progressText, TextBlock.ForegroundProperty, SharedTokenKind.ColorTextDescription, serviceProvider);
            grid.Children.Add(progressText);

            var saveButton = new AtomUI.Desktop.Controls.Button();
            Grid.SetColumn(saveButton, 4);
            saveButton.Classes.Add("tool");
            saveButton.ButtonType = AtomUI.Desktop.Controls.ButtonType.Text;
            saveButton.Padding = new Thickness(4, 0, 4, 0);
            saveButton.Bind(Avalonia.Controls.Button.CommandProperty, new Binding("SaveCommand"));
            // The save button appears only while IsDirty is true. It has no busy binding, so its
            // enabled state comes from SaveCommand's CanExecute.
            saveButton.Bind(Visual.IsVisibleProperty, new Binding("IsDirty"));
            AtomUI.Desktop.Controls.ToolTip.SetTip(saveButton, "Save this milestone");
            var saveIcon = new Icon();
            // ViewModelBinding reads SaveIcon from the nearest ancestor UserControl's DataContext,
            // not from the row's item.
            saveIcon.Bind(Icon.DataProperty, ViewModelBinding("SaveIcon"));
            saveIcon.Size = 14;
            saveButton.Content = saveIcon;
            grid.Children.Add(saveButton);

            var deleteConfirm = new AtomUI.Desktop.Controls.PopupConfirm();
            Grid.SetColumn(deleteConfirm, 5);
            deleteConfirm.Title = "Delete this milestone?";
            deleteConfirm.ConfirmContent = "Its issues stay in the project.";
            deleteConfirm.OkText = "Delete";
            deleteConfirm.CancelText = "Keep";
            deleteConfirm.ConfirmStatus = AtomUI.Desktop.Controls.PopupConfirmStatus.Warning;
            // Registering for both Direct and Bubble lets the handler run whether the event is
            // raised on the popup itself or bubbles up from inside it.
            deleteConfirm.AddHandler(
                AtomUI.Desktop.Controls.PopupConfirm.ConfirmedEvent,
                new EventHandler<RoutedEventArgs>(root.OnDeleteMilestoneConfirmed),
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            grid.Children.Add(deleteConfirm);

            // No grid column is set here, because the button becomes the popup's content and sits
            // in column 5 with it. Clicking it opens the confirmation rather than deleting
            // directly.
            var deleteButton = new AtomUI.Desktop.Controls.Button();
            deleteButton.Classes.Add("tool");
            deleteButton.ButtonType = AtomUI.Desktop.Controls.ButtonType.Text;
            deleteButton.Padding = new Thickness(4, 0, 4, 0);
            deleteButton.Bind(InputElement.IsEnabledProperty, NotBusy());
            AtomUI.Desktop.Controls.ToolTip.SetTip(deleteButton, "Delete this milestone");
            var deleteIcon = new Icon();
            deleteIcon.Bind(Icon.DataProperty, ViewModelBinding("DeleteIcon"));
            deleteIcon.Size = 14;
            deleteButton.Content = deleteIcon;
            deleteConfirm.Content = deleteButton;

            var errorText = new TextBlock();
            errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
            // The line is shown for any non-null message. A null message hides it entirely,
            // including its 3-pixel top margin.
            errorText.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = ObjectConverters.IsNotNull });
            errorText.Margin = new Thickness(0, 3, 0, 0);
            errorText.TextWrapping = TextWrapping.Wrap;
            BindToken(errorText, TextBlock.FontSizeProperty, SharedTokenKind.FontSizeSM, serviceProvider);
            BindToken(errorText, TextBlock.ForegroundProperty, SharedTokenKind.ColorErrorText, serviceProvider);
            row.Children.Add(errorText);

            return row;
        }

        private static Binding NotBusy()
        {
            // Inverts IsBusy, so bound controls are enabled only while the row is not busy.
            return new Binding("IsBusy") { Converter = BoolConverters.Not };
        }

        private static Binding ViewModelBinding(string property)
        {
            // FindAncestor matches the nearest UserControl above the bound control, and the
            // "DataContext." prefix then reads the named property from that control's data
            // context.
            return new Binding("DataContext." + property)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            };
        }

        private static void BindToken(AvaloniaObject target, AvaloniaProperty property, SharedTokenKind kind, IServiceProvider serviceProvider)
        {
            // The extension is given the builder's service provider so it can resolve the token in
            // this context. The result may be a binding or a plain value.
            var value = new SharedTokenResourceExtension(kind).ProvideValue(serviceProvider);
            if (value is BindingBase binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                // A plain value is set once as a local value and does not update afterwards.
                target.SetValue(property, value);
            }
        }
    }
}
