using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AtomUI.Controls;

namespace Planner.Client.UI.Backgrounds;

public static class UiTheme
{
    public static IBrush PageBackground { get; } = new ImmutableSolidColorBrush(Color.Parse("#F7F8FA"));
}

/// <summary>
/// The program's line icons, on a 16×16 grid; every view's icon properties take theirs from here.
/// Each read parses anew, so nothing is built before the platform is up.
/// </summary>
public static class UiIcons
{
    public static Geometry Menu => Geometry.Parse("M2,4 H14 M2,8 H14 M2,12 H14");
    public static Geometry SwitchLine => Geometry.Parse("M2,5 H13 M10,2 L13,5 L10,8 M14,11 H3 M6,8 L3,11 L6,14");
    public static Geometry RefreshLine => Geometry.Parse("M13,8 A5,5 0 1 1 11.5,4.5 M11.5,1.5 V4.5 H8.5");
    public static Geometry CloseLargeLine => Geometry.Parse("M3,3 L13,13 M13,3 L3,13");
    public static Geometry AddCircle => Geometry.Parse("M8,1.5 A6.5,6.5 0 1 1 7.99,1.5 Z M8,5 V11 M5,8 H11");
    public static Geometry EditLine => Geometry.Parse("M10.5,2.5 L13.5,5.5 L6,13 H3 V10 Z");
    public static Geometry DeleteLine => Geometry.Parse("M3,4.5 H13 M6,4.5 V2.5 H10 V4.5 M4.5,4.5 L5.5,13.5 H10.5 L11.5,4.5");
    public static Geometry Save => Geometry.Parse("M3,8.5 L6.5,12 L13,4.5");
    public static Geometry Download => Geometry.Parse("M8,2 V11 M4.5,7.5 L8,11 L11.5,7.5 M3,14 H13");
}

/// <summary>A control size in pixels, for markup: {ui:UiSize Small}.</summary>
public sealed class UiSizeExtension(SizeType size) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => size switch
    {
        SizeType.Small => 24d,
        SizeType.Middle => 32d,
        _ => 40d
    };
}

/// <summary>The program's English texts by key; an unknown key reads as itself.</summary>
public sealed class UiLanguageService
{
    private readonly Dictionary<string, string> _texts = new()
    {
        ["tray.teams"] = "Teams",
        ["tray.switchTeam"] = "Switch team",
        ["tray.reload"] = "Reload",
        ["tray.close"] = "Close",
        ["tray.createTask"] = "Create task",
        ["tray.editMode"] = "Edit roles",
        ["tray.deleteMode"] = "Remove members"
    };

    public static UiLanguageService Current { get; } = new();

    public string Get(string key) => _texts.GetValueOrDefault(key, key);
}
