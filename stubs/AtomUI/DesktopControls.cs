// Stand-in for the AtomUI desktop controls (NuGet does not serve AtomUI here): each one is an
// Avalonia control with the few members the Planner views use, drawn by the Fluent theme.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AtomUI.Controls;

namespace AtomUI.Desktop.Controls
{
    public enum ButtonType { Default, Primary, Dashed, Text, Link }

    public enum AlertType { Success, Info, Warning, Error }

    public enum PopupConfirmStatus { Info, Warning, Error }

    /// <summary>A window whose LeftAddOn sits in a bar above its content.</summary>
    public class Window : Avalonia.Controls.Window
    {
        public static readonly StyledProperty<object?> LeftAddOnProperty =
            AvaloniaProperty.Register<Window, object?>(nameof(LeftAddOn));

        /// <summary>
        /// This stub draws no title bar of its own: the window keeps the system frame, LeftAddOn
        /// gets a plain row above the content, and TitleAlignment and LogoVisibility are stored but
        /// never read. AtomUI's Window instead lays the add-on, logo and title out in its own title
        /// bar.
        /// </summary>
        public Window()
        {
            Template = new FuncControlTemplate<Window>((window, scope) =>
            {
                var addOn = new ContentPresenter { [!ContentPresenter.ContentProperty] = window[!LeftAddOnProperty] };
                DockPanel.SetDock(addOn, Dock.Top);
                var content = new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    [!ContentPresenter.ContentProperty] = window[!ContentProperty],
                    [!ContentPresenter.ContentTemplateProperty] = window[!ContentTemplateProperty]
                };
                content.RegisterInNameScope(scope);
                return new Border
                {
                    [!Border.BackgroundProperty] = window[!BackgroundProperty],
                    Child = new VisualLayerManager { Child = new DockPanel { Children = { addOn, content } } }
                };
            });
        }

        protected override Type StyleKeyOverride => typeof(Avalonia.Controls.Window);

        public object? LeftAddOn
        {
            get => GetValue(LeftAddOnProperty);
            set => SetValue(LeftAddOnProperty, value);
        }

        public HorizontalAlignment TitleAlignment { get; set; }

        public string? LogoVisibility { get; set; }
    }

    public class Button : Avalonia.Controls.Button
    {
        public static readonly StyledProperty<ButtonType> ButtonTypeProperty =
            AvaloniaProperty.Register<Button, ButtonType>(nameof(ButtonType));

        public static readonly StyledProperty<bool> IsLoadingProperty =
            AvaloniaProperty.Register<Button, bool>(nameof(IsLoading));

        public static readonly StyledProperty<IBrush?> CustomBackgroundProperty =
            AvaloniaProperty.Register<Button, IBrush?>(nameof(CustomBackground));

        protected override Type StyleKeyOverride => typeof(Avalonia.Controls.Button);

        public ButtonType ButtonType
        {
            get => GetValue(ButtonTypeProperty);
            set => SetValue(ButtonTypeProperty, value);
        }

        /// <summary>
        /// SizeType is a plain property that nothing reads, so buttons keep the Fluent theme's size
        /// in this stub. In AtomUI it switches the button between its small, middle and large
        /// heights and paddings.
        /// </summary>
        public SizeType SizeType { get; set; }

        public bool IsLoading
        {
            get => GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        public IBrush? CustomBackground
        {
            get => GetValue(CustomBackgroundProperty);
            set => SetValue(CustomBackgroundProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ButtonTypeProperty || change.Property == CustomBackgroundProperty)
            {
                var plain = ButtonType is ButtonType.Text or ButtonType.Link;
                Classes.Set("accent", ButtonType == ButtonType.Primary);
                BorderThickness = new Thickness(plain ? 0 : 1);
                Background = CustomBackground ?? (plain ? Brushes.Transparent : null);
                if (Background is null) ClearValue(BackgroundProperty);
            }
            else if (change.Property == IsLoadingProperty)
            {
                // Loading only dims the button here, with no spinner, and it still raises Click.
                // AtomUI's loading button shows a spinning loading icon.
                Opacity = IsLoading ? 0.6 : 1;
            }
        }
    }

    public class LineEdit : TextBox
    {
        protected override Type StyleKeyOverride => typeof(TextBox);

        public string? PlaceholderText
        {
            get => Watermark;
            set => Watermark = value;
        }

        public bool IsEnableRevealButton
        {
            get => Classes.Contains("revealPasswordButton");
            set => Classes.Set("revealPasswordButton", value);
        }
    }

    public class TextArea : LineEdit
    {
        /// <summary>
        /// This stub's TextArea is a LineEdit with AcceptsReturn left off and IsAutoSize never
        /// read, so it behaves as a single-line box of fixed height. AtomUI's TextArea is
        /// multi-line, and with IsAutoSize it grows with its text.
        /// </summary>
        public bool IsAutoSize { get; set; }
    }

    public class ComboBox : Avalonia.Controls.ComboBox
    {
        protected override Type StyleKeyOverride => typeof(Avalonia.Controls.ComboBox);
    }

    /// <summary>A calendar date picker whose date is a nullable DateTime.</summary>
    public class DatePicker : CalendarDatePicker
    {
        public static readonly StyledProperty<DateTime?> SelectedDateTimeProperty =
            AvaloniaProperty.Register<DatePicker, DateTime?>(nameof(SelectedDateTime),
                defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

        protected override Type StyleKeyOverride => typeof(CalendarDatePicker);

        public DateTime? SelectedDateTime
        {
            get => GetValue(SelectedDateTimeProperty);
            set => SetValue(SelectedDateTimeProperty, value);
        }

        public string? PlaceholderText
        {
            get => Watermark;
            set => Watermark = value;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == SelectedDateTimeProperty) SelectedDate = SelectedDateTime;
            else if (change.Property == SelectedDateProperty) SelectedDateTime = SelectedDate;
        }
    }

    public class ScrollViewer : Avalonia.Controls.ScrollViewer
    {
        protected override Type StyleKeyOverride => typeof(Avalonia.Controls.ScrollViewer);
    }

    public class ProgressBar : Avalonia.Controls.ProgressBar
    {
        protected override Type StyleKeyOverride => typeof(Avalonia.Controls.ProgressBar);

        public bool IsProgressInfoVisible
        {
            get => ShowProgressText;
            set => ShowProgressText = value;
        }
    }

    /// <summary>A busy indicator: an indeterminate bar, wider for larger sizes.</summary>
    public class Spin : ProgressBar
    {
        public Spin() => IsIndeterminate = true;

        public SizeType SizeType
        {
            get => Width > 60 ? SizeType.Large : SizeType.Small;
            set => Width = value == SizeType.Large ? 120 : 48;
        }
    }

    public class CheckBox : Avalonia.Controls.CheckBox
    {
        protected override Type StyleKeyOverride => typeof(Avalonia.Controls.CheckBox);
    }

    public class Separator : Avalonia.Controls.Separator
    {
        protected override Type StyleKeyOverride => typeof(Avalonia.Controls.Separator);
    }

    public class MenuSeparator : Separator
    {
    }

    public class Menu : Avalonia.Controls.Menu
    {
        protected override Type StyleKeyOverride => typeof(Avalonia.Controls.Menu);
    }

    public class MenuItem : Avalonia.Controls.MenuItem
    {
        protected override Type StyleKeyOverride => typeof(Avalonia.Controls.MenuItem);
    }

    /// <summary>Its attached Tip is Avalonia's own tooltip.</summary>
    public static class ToolTip
    {
        public static readonly AttachedProperty<object?> TipProperty = Avalonia.Controls.ToolTip.TipProperty;

        public static object? GetTip(Control element) => Avalonia.Controls.ToolTip.GetTip(element);

        public static void SetTip(Control element, object? value) => Avalonia.Controls.ToolTip.SetTip(element, value);
    }

    /// <summary>A bordered box with a header line above its content.</summary>
    public class Card : HeaderedContentControl
    {
        public Card()
        {
            Template = new FuncControlTemplate<Card>((card, scope) =>
            {
                var header = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 16, Margin = new Thickness(0, 0, 0, 12) };
                header[!TextBlock.TextProperty] = card[!HeaderProperty];
                DockPanel.SetDock(header, Dock.Top);
                var content = new ContentPresenter { Name = "PART_ContentPresenter", [!ContentPresenter.ContentProperty] = card[!ContentProperty] };
                content.RegisterInNameScope(scope);
                return new Border
                {
                    Background = Brushes.White,
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(20),
                    Child = new DockPanel { Children = { header, content } }
                };
            });
        }

        protected override Type StyleKeyOverride => typeof(ContentControl);
    }

    /// <summary>A coloured box that shows its Message.</summary>
    public class Alert : Border
    {
        public static readonly StyledProperty<string?> MessageProperty =
            AvaloniaProperty.Register<Alert, string?>(nameof(Message));

        private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap };

        public Alert()
        {
            _text.Bind(TextBlock.TextProperty, this.GetObservable(MessageProperty));
            Child = _text;
            Padding = new Thickness(10, 6);
            CornerRadius = new CornerRadius(6);
            BorderThickness = new Thickness(1);
            Type = AlertType.Info;
        }

        public string? Message
        {
            get => GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public AlertType Type
        {
            get => field;
            set
            {
                field = value;
                var (back, line) = value switch
                {
                    AlertType.Error => ("#FFF2F0", "#FFCCC7"),
                    AlertType.Warning => ("#FFFBE6", "#FFE58F"),
                    AlertType.Success => ("#F6FFED", "#B7EB8F"),
                    _ => ("#E6F4FF", "#91CAFF")
                };
                Background = SolidColorBrush.Parse(back);
                BorderBrush = SolidColorBrush.Parse(line);
            }
        }
    }

    /// <summary>
    /// Clicking its content opens a prompt; OK raises Confirmed, Cancel only closes the prompt.
    /// </summary>
    public class PopupConfirm : ContentControl
    {
        public static readonly RoutedEvent<RoutedEventArgs> ConfirmedEvent =
            RoutedEvent.Register<PopupConfirm, RoutedEventArgs>(nameof(Confirmed), RoutingStrategies.Bubble);

        public PopupConfirm()
        {
            AddHandler(Avalonia.Controls.Button.ClickEvent, (_, e) =>
            {
                e.Handled = true;
                OpenPrompt();
            });
        }

        public event EventHandler<RoutedEventArgs>? Confirmed
        {
            add => AddHandler(ConfirmedEvent, value);
            remove => RemoveHandler(ConfirmedEvent, value);
        }

        protected override Type StyleKeyOverride => typeof(ContentControl);

        public string? Title { get; set; }

        public object? ConfirmContent { get; set; }

        public string OkText { get; set; } = "OK";

        public string CancelText { get; set; } = "Cancel";

        /// <summary>
        /// ConfirmStatus is stored but nothing reads it, so the prompt looks the same for every
        /// status. AtomUI uses it to pick the prompt's icon and colour.
        /// </summary>
        public PopupConfirmStatus ConfirmStatus { get; set; }

        private void OpenPrompt()
        {
            var ok = new Avalonia.Controls.Button { Content = OkText, Classes = { "accent" } };
            var cancel = new Avalonia.Controls.Button { Content = CancelText };
            // ConfirmContent is shown only as its ToString text in a TextBlock, so content that is
            // not a string is not presented the way AtomUI presents it.
            var flyout = new Flyout
            {
                Content = new StackPanel
                {
                    Spacing = 8,
                    MaxWidth = 280,
                    Children =
                    {
                        new TextBlock { Text = Title, FontWeight = FontWeight.SemiBold },
                        new TextBlock { Text = ConfirmContent?.ToString(), TextWrapping = TextWrapping.Wrap },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 6,
                            Children = { cancel, ok }
                        }
                    }
                }
            };
            cancel.Click += (_, e) =>
            {
                e.Handled = true;
                flyout.Hide();
            };
            ok.Click += (_, e) =>
            {
                e.Handled = true;
                flyout.Hide();
                RaiseEvent(new RoutedEventArgs(ConfirmedEvent, this));
            };
            FlyoutBase.SetAttachedFlyout(this, flyout);
            FlyoutBase.ShowAttachedFlyout(this);
        }
    }
}
