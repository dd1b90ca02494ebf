/*
 * Builds the Avalonia controls for a team tray in code: a header line for the selected team, a
 * bordered card for each team, and a row for each member with an avatar, name and email, a role
 * picker, a save button and a remove button behind a confirmation popup. Member rows are built
 * without data and receive their member as DataContext afterwards, so the bindings inside them
 * resolve against that member. Icon bindings instead climb to the enclosing UserControl and read
 * from its DataContext. Member removal and the Enter key call into the TeamsViewModel held as the
 * view's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using AtomUI.Theme.Resources;
using Planner.Client.Controls;
using Planner.Client.ViewModels;
using Avatar = AtomUI.Controls.Avatar;
using AvatarShape = AtomUI.Controls.AvatarShape;
using AtomButton = AtomUI.Desktop.Controls.Button;
using AtomComboBox = AtomUI.Desktop.Controls.ComboBox;
using AtomToolTip = AtomUI.Desktop.Controls.ToolTip;
using ButtonType = AtomUI.Desktop.Controls.ButtonType;
using PopupConfirm = AtomUI.Desktop.Controls.PopupConfirm;
using PopupConfirmStatus = AtomUI.Desktop.Controls.PopupConfirmStatus;

namespace Planner.Client.Views;

public partial class TeamsTrayView : UserControl
{
    /// <summary>The selected team: its colour, name and key.</summary>
    private Control CreateHeader()
    {
        // DataContext is read once, when the header is built. If it is not a TeamsViewModel, or no
        // team is selected, all three values are null, giving an unfilled dot and blank text.
        var team = (DataContext as TeamsViewModel)?.SelectedTeam;
        return TeamLine(team?.Color, team?.Name, team?.Key);
    }

    /// <summary>One team: colour, name, your membership and its members; the selected team's card is marked.</summary>
    private Control CreateTeamCard(TeamListRow team)
    {
        // Unlike the header, which shows the team's key, the card's caption is the membership
        // label.
        var card = new StackPanel { Spacing = 8, Children = { TeamLine(team.Color, team.Name, team.MembershipLabel) } };
        foreach (var member in team.Members)
        {
            // The row is built empty and its DataContext is set afterwards. Its bindings only
            // resolve once the member is assigned.
            var row = BuildMemberRow();
            row.DataContext = member;
            card.Children.Add(row);
        }
        // The selected card gets a 2px blue border, and other cards get a 1px grey one. The
        // ScrollViewer lets a long member list scroll inside the card.
        return new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(4),
            BorderThickness = new Thickness(team.IsSelected ? 2 : 1),
            BorderBrush = Brush.Parse(team.IsSelected ? "#1677FF" : "#E5E5E5"),
            Child = new ScrollViewer { Content = card }
        };
    }

    /// <summary>A colour dot, a name and a caption beside it.</summary>
    private static StackPanel TeamLine(string? color, string? name, string? caption) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children =
        {
            new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center, Fill = color is null ? null : Brush.Parse(color) },
            new TextBlock { Text = name, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = caption, Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center }
        }
    };

    /// <summary>
    /// A null option yields a TextBlock with no text.
    /// </summary>
    private static Control BuildRoleOptionItem(TeamRoleOption? option) => new TextBlock { Text = option?.Label };

    private async void OnRemoveMemberConfirmed(object? sender, RoutedEventArgs e)
    {
        // The sender is the confirmation control, whose DataContext is inherited from its member
        // row. If either type check fails, nothing happens.
        if (sender is Control { DataContext: TeamMemberRowViewModel row } && DataContext is TeamsViewModel viewModel)
        {
            await viewModel.RemoveMemberAsync(row);
        }
    }

    /// <summary>Enter on an identity row switches to the next team, as the switch button does.</summary>
    private void OnTeamIdentityKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is TeamsViewModel viewModel)
        {
            // Marking the key as handled stops Enter from bubbling to ancestors.
            viewModel.SelectNextTeamCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>A press on the reload button must not start a window drag.</summary>
    private void OnAlphaButtonPointerPressed(object? sender, PointerPressedEventArgs e) => e.Handled = true;

    /// <summary>
    /// Builds a data-less row template whose bindings all expect a TeamMemberRowViewModel as
    /// DataContext.
    /// </summary>
    private Control BuildMemberRow()
    {
        var row = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };

        // The identity column takes the remaining width. The role box gets a fixed 168, and each
        // icon button gets 28.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,168,28,28"),
            ColumnSpacing = 7
        };
        row.Children.Add(grid);

        var identity = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8
        };
        Grid.SetColumn(identity, 0);
        grid.Children.Add(identity);

        var avatar = new Avatar
        {
            Shape = AvatarShape.Circle,
            VerticalAlignment = VerticalAlignment.Center
        };
        avatar.Classes.Add("md");
        avatar.Bind(Avatar.TextProperty, new Binding("Initials"));
        Grid.SetColumn(avatar, 0);
        identity.Children.Add(avatar);

        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(names, 1);
        identity.Children.Add(names);

        // Ellipsis trimming keeps long names and emails from widening the identity column into the
        // role box.
        var displayName = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        displayName.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        names.Children.Add(displayName);

        var caption = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Email"));
        names.Children.Add(caption);

        var roleBox = new AtomComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            ItemTemplate = new FuncDataTemplate<TeamRoleOption>((option, _) => BuildRoleOptionItem(option))
        };
        Grid.SetColumn(roleBox, 1);
        roleBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("RoleOptions"));
        roleBox.Bind(AtomComboBox.SelectedItemProperty, new Binding("SelectedRole"));
        // The "!" negates the value, so the role box is disabled on the current user's own row.
        // The remove button below uses the same binding.
        roleBox.Bind(InputElement.IsEnabledProperty, new Binding("!IsCurrentUser"));
        grid.Children.Add(roleBox);

        var saveButton = new AtomButton
        {
            ButtonType = ButtonType.Text,
            Padding = new Thickness(4, 0, 4, 0)
        };
        saveButton.Classes.Add("tool");
        Grid.SetColumn(saveButton, 2);
        saveButton.Bind(AtomButton.CommandProperty, new Binding("SaveRoleCommand"));
        // The save button shows only while IsRoleChanged is true. Its command comes from the
        // member row, not from the view model.
        saveButton.Bind(Visual.IsVisibleProperty, new Binding("IsRoleChanged"));
        AtomToolTip.SetTip(saveButton, "Save this role");
        var saveIcon = new Icon { Size = 14 };
        // With FindAncestor, the path starts at the enclosing UserControl. SaveIcon is therefore
        // read from the view's DataContext rather than from the member.
        saveIcon.Bind(Icon.DataProperty, new Binding("DataContext.SaveIcon")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        saveButton.Content = saveIcon;
        grid.Children.Add(saveButton);

        var removeConfirm = new PopupConfirm
        {
            Title = "Remove from this team?",
            ConfirmContent = "The account is untouched, and everything they wrote here stays.",
            OkText = "Remove",
            CancelText = "Keep",
            ConfirmStatus = PopupConfirmStatus.Warning
        };
        Grid.SetColumn(removeConfirm, 3);
        // The handler is registered for both Direct and Bubble routing. The sender is this
        // confirmation control.
        removeConfirm.AddHandler(PopupConfirm.ConfirmedEvent,
            new EventHandler<RoutedEventArgs>(OnRemoveMemberConfirmed),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        grid.Children.Add(removeConfirm);

        // The button is given no grid column, because it becomes the content of the confirmation
        // control, which sits in column 3.
        var removeButton = new AtomButton
        {
            ButtonType = ButtonType.Text,
            Padding = new Thickness(4, 0, 4, 0)
        };
        removeButton.Classes.Add("tool");
        removeButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsCurrentUser"));
        AtomToolTip.SetTip(removeButton, "Remove from the team");
        var removeIcon = new Icon { Size = 14 };
        removeIcon.Bind(Icon.DataProperty, new Binding("DataContext.RemoveIcon")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        removeButton.Content = removeIcon;
        removeConfirm.Content = removeButton;

        var roleError = new TextBlock
        {
            Margin = new Thickness(0, 3, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        roleError.Bind(TextBlock.TextProperty, new Binding("RoleError"));
        // The error line is hidden while RoleError is null.
        roleError.Bind(Visual.IsVisibleProperty, new Binding("RoleError") { Converter = ObjectConverters.IsNotNull });
        // The font size and error colour come from theme resource observables, so they update when
        // those resources change.
        roleError.Bind(TextBlock.FontSizeProperty, roleError.GetResourceObservable(SharedTokenKind.FontSizeSM));
        roleError.Bind(TextBlock.ForegroundProperty, roleError.GetResourceObservable(SharedTokenKind.ColorError));
        row.Children.Add(roleError);

        return row;
    }
}
