/*
 * Builds two identical item templates, nested in the project editor view, that each display an
 * item's Name as text.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace Planner.Client.Views;

public partial class ProjectEditorView : UserControl
{
    private static class TextItemTemplates
    {
        /// <summary>
        /// Both lambdas ignore the item argument; the item reaches the TextBlock through its data
        /// context instead.
        /// </summary>
        public static readonly IDataTemplate First = new FuncDataTemplate<object>((_, _) => BuildText());

        public static readonly IDataTemplate Second = new FuncDataTemplate<object>((_, _) => BuildText());

        /// <summary>
        /// Creates a new TextBlock on every call, so no two items share one control.
        /// </summary>
        private static TextBlock BuildText()
        {
            var textBlock = new TextBlock();
            // The path resolves against the TextBlock's data context, the item being shown.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
            return textBlock;
        }
    }
}
