/*
 * Builds the item controls the view's layout asks for by passing each option, swatch or row to a
 * shared template, ignoring the name scope argument. Milestone rows are built with a provider that
 * exposes this view as the root object, so the delete confirm in a row is handled by this view and
 * runs that row's delete command.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Planner.Client.ViewModels;

namespace Planner.Client.Views;

public partial class ProjectEditorView : UserControl
{
    public ProjectEditorView()
    {
        InitializeComponent();
    }

    // The builders the layout calls, joined to the templates that already build them.
    private Control BuildStatusOptionItem(ProjectStatusOption option, INameScope scope) => ColorLabelTemplate.Build(option)!;

    private Control BuildHealthOptionItem(ProjectHealthOption option, INameScope scope) => ColorLabelTemplate.Build(option)!;

    private Control BuildLeadOptionItem(LeadOption option, INameScope scope) => NameTemplate.Build(option)!;

    private Panel BuildSwatchPanel() => SwatchPanelTemplate.Build()!;

    private Control BuildSwatchItem(ColorSwatchViewModel swatch, INameScope scope) => SwatchTemplate.Build(swatch)!;

    private Control BuildMilestoneStatusItem(MilestoneStatusOption option, INameScope scope) => TextItemTemplates.First.Build(option)!;

    /// <summary>The row's delete confirm reaches OnDeleteMilestoneConfirmed through the root object, this view.</summary>
    private Control BuildMilestoneRow(MilestoneRowViewModel row, INameScope scope) => (Control)XamlClosure_8.Build_6(new RootProvider(this));

    private partial class XamlClosure_8
    {
        /// <summary>
        /// Ignores the given provider and builds the second text template with no data.
        /// </summary>
        public static object Build_7(IServiceProvider serviceProvider) => TextItemTemplates.Second.Build(null)!;
    }

    private sealed class RootProvider(object root) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => root;

        public object IntermediateRootObject => root;

        /// <summary>
        /// Only IRootObjectProvider is answered, with this instance; every other service type
        /// yields null.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    private void OnDeleteMilestoneConfirmed(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the sender is a control bound to a milestone row.
        if (sender is Control el
            && el.DataContext is MilestoneRowViewModel row)
        {
            row.DeleteCommand.Execute(null);
        }
    }
}
