// Stand-in for the AtomUI control library's theme tokens (NuGet does not serve AtomUI here):
// a fixed light palette, handed out by the two markup extensions the views use and as resources.
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Metadata;
using Avalonia.Styling;
using AtomUI.Theme.Resources;

[assembly: XmlnsDefinition("https://atomui.net", "AtomUI.Desktop.Controls")]
[assembly: XmlnsDefinition("https://atomui.net", "AtomUI.Theme.Resources")]
[assembly: XmlnsDefinition("https://github.com/AtomUIGallery/AtomUI.Desktop", "AtomUI.Desktop.Controls")]
[assembly: XmlnsDefinition("https://schemas.atomui.com/avalonia", "AtomUI.Controls")]
[assembly: XmlnsDefinition("https://schemas.atomui.com/avalonia/desktop", "AtomUI.Desktop.Controls")]
[assembly: XmlnsDefinition("https://github.com/avaloniaui", "AtomUI.Theme.Resources")]

namespace AtomUI.Theme.Resources
{
    public enum SharedTokenKind
    {
        ColorBgContainer,
        ColorBorderSecondary,
        ColorError,
        ColorErrorText,
        ColorInfo,
        ColorInfoBg,
        ColorInfoBorder,
        ColorPrimary,
        ColorPrimaryBg,
        ColorTextDescription,
        ColorTextSecondary,
        FontSizeHeading3,
        FontSizeSM
    }

    internal static class TokenTable
    {
        public static object Get(string name) => name switch
        {
            "ColorBgContainer" => Brush("#FFFFFF"),
            "ColorBorderSecondary" or "GREY_4" => Brush("#F0F0F0"),
            "ColorError" or "ColorErrorText" or "DANGER_COLOR" => Brush("#FF4D4F"),
            "ColorInfo" or "ColorPrimary" or "PRIMARY_COLOR" => Brush("#1677FF"),
            "ColorInfoBg" or "ColorPrimaryBg" or "GREY_1" => Brush("#E6F4FF"),
            "ColorInfoBorder" => Brush("#91CAFF"),
            "ColorTextDescription" or "ColorTextSecondary" or "GREY_9" => Brush("#595959"),
            "GREY_2" => Brush("#FAFAFA"),
            "FontSizeHeading3" => 24d,
            "FontSizeSM" => 12d,
            _ => throw new ArgumentException($"No token named {name}.", nameof(name))
        };

        private static IBrush Brush(string hex) => new ImmutableSolidColorBrush(Color.Parse(hex));
    }

    /// <summary>The value of one token; works with a null service provider.</summary>
    public class SharedTokenResourceExtension : MarkupExtension
    {
        public SharedTokenResourceExtension(SharedTokenKind kind) => Kind = kind;

        public SharedTokenKind Kind { get; set; }

        /// <summary>
        /// The value comes once from the fixed table, so it never follows a theme switch, unlike
        /// AtomUI, whose token values change with the active theme.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider) => TokenTable.Get(Kind.ToString());
    }

    public class SharedResourceExtension : MarkupExtension
    {
        public SharedResourceExtension(string key) => Key = key;

        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider) => TokenTable.Get(Key);
    }
}

namespace AtomUI.Theme
{
    /// <summary>The stand-in's styles: every token is also a resource keyed by its SharedTokenKind.</summary>
    public class AtomTheme : Styles
    {
        public AtomTheme()
        {
            foreach (var kind in Enum.GetValues<SharedTokenKind>())
            {
                Resources[kind] = TokenTable.Get(kind.ToString());
            }
        }
    }
}
