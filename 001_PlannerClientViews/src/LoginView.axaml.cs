/*
 * Avalonia user control whose content comes from its paired markup.
 */
using Avalonia.Controls;

namespace Planner.Client.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        // Builds the control tree from that markup.
        InitializeComponent();
    }
}
