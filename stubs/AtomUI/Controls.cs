// Stand-in for AtomUI's shared controls (NuGet does not serve AtomUI here): Avalonia controls with
// the few members the Planner views use.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace AtomUI.Controls
{
    public enum SizeType { Small, Middle, Large }

    public enum ButtonVariant { Filled, Outlined }

    public enum ButtonColorType { Primary, Tertiary, Error }

    public enum AvatarShape { Circle, Square }

    /// <summary>A compact button; a Geometry content is drawn as a line icon.</summary>
    public class AlphaButton : Button
    {
        public static readonly StyledProperty<ButtonVariant> VariantProperty =
            AvaloniaProperty.Register<AlphaButton, ButtonVariant>(nameof(Variant));

        public static readonly StyledProperty<ButtonColorType> ColorTypeProperty =
            AvaloniaProperty.Register<AlphaButton, ButtonColorType>(nameof(ColorType));

        public static readonly StyledProperty<bool> IsLoadingProperty =
            AvaloniaProperty.Register<AlphaButton, bool>(nameof(IsLoading));

        public AlphaButton()
        {
            Padding = new Thickness(4);
            DataTemplates.Add(new FuncDataTemplate<Geometry>((geometry, _) => new Avalonia.Controls.Shapes.Path
            {
                Data = geometry,
                [!Shape.StrokeProperty] = this[!ForegroundProperty],
                StrokeThickness = 1.5,
                Stretch = Stretch.Uniform,
                Width = 12,
                Height = 12
            }));
            UpdateLook();
        }

        protected override Type StyleKeyOverride => typeof(Button);

        public ButtonVariant Variant
        {
            get => GetValue(VariantProperty);
            set => SetValue(VariantProperty, value);
        }

        public ButtonColorType ColorType
        {
            get => GetValue(ColorTypeProperty);
            set => SetValue(ColorTypeProperty, value);
        }

        public SizeType SizeType { get; set; }

        public bool IsLoading
        {
            get => GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        /// <summary>The name of a look; the stand-in has one look only.</summary>
        public new string? Theme { get; set; }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == VariantProperty || change.Property == ColorTypeProperty || change.Property == IsLoadingProperty)
            {
                UpdateLook();
            }
        }

        private void UpdateLook()
        {
            var color = Color.Parse(ColorType switch
            {
                ButtonColorType.Primary => "#1677FF",
                ButtonColorType.Error => "#FF4D4F",
                _ => "#8C8C8C"
            });
            var filled = Variant == ButtonVariant.Filled;
            Background = filled ? new SolidColorBrush(color, 0.15) : Brushes.Transparent;
            BorderBrush = new SolidColorBrush(color);
            BorderThickness = new Thickness(filled ? 0 : 1);
            Foreground = new SolidColorBrush(color);
            Opacity = IsLoading ? 0.5 : 1;
        }
    }

    /// <summary>Pressing an element where IsEnabled is set drags the window that hosts it.</summary>
    public static class HostMouseDrag
    {
        public static readonly AttachedProperty<bool> IsEnabledProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>("IsEnabled", typeof(HostMouseDrag));

        static HostMouseDrag()
        {
            IsEnabledProperty.Changed.AddClassHandler<Control>((control, e) =>
            {
                control.PointerPressed -= OnPointerPressed;
                if (e.NewValue is true) control.PointerPressed += OnPointerPressed;
            });
        }

        public static bool GetIsEnabled(Control element) => element.GetValue(IsEnabledProperty);

        public static void SetIsEnabled(Control element, bool value) => element.SetValue(IsEnabledProperty, value);

        private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is Control control
                && e.GetCurrentPoint(control).Properties.IsLeftButtonPressed
                && TopLevel.GetTopLevel(control) is Window window)
            {
                e.Handled = true;
                window.BeginMoveDrag(e);
            }
        }
    }

    /// <summary>A round (or square) badge with a short text, such as initials.</summary>
    public class Avatar : Border
    {
        public static readonly StyledProperty<string?> TextProperty =
            AvaloniaProperty.Register<Avatar, string?>(nameof(Text));

        public Avatar()
        {
            Width = Height = 28;
            Background = SolidColorBrush.Parse("#BFBFBF");
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = this[!TextProperty],
                Foreground = Brushes.White,
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Shape = AvatarShape.Circle;
        }

        public string? Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public AvatarShape Shape
        {
            get => CornerRadius.TopLeft >= Width / 2 ? AvatarShape.Circle : AvatarShape.Square;
            set => CornerRadius = new CornerRadius(value == AvatarShape.Circle ? Width / 2 : 4);
        }
    }
}
