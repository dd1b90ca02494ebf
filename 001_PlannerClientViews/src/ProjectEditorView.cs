using Avalonia.Controls;
using Avalonia.Interactivity;
using Planner.Client.ViewModels;

namespace Planner.Client.Views;

public partial class ProjectEditorView : UserControl
{
    public ProjectEditorView()
    {
        InitializeComponent();
    }

    private void OnDeleteMilestoneConfirmed(object? sender, RoutedEventArgs e)
    {
        // Rows share this handler; the sender's DataContext identifies the row, and other senders
        // are ignored.
        if (sender is Control el
            && el.DataContext is MilestoneRowViewModel row)
        {
            row.DeleteCommand.Execute(null);
        }
    }
}
