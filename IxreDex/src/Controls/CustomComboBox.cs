/*
 * A WPF ComboBox that exposes its template's editable text box and, when it is editable, drops
 * selection changes that add no item.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace IxreDex.Controls
{
    [ExcludeFromCodeCoverage]
    public class CustomComboBox : ComboBox
    {
        private const string EditableTextBoxTemplateName = "PART_EditableTextBox";
        /// <summary>
        /// Null when the applied template has no part with this name, for example before the
        /// template is applied.
        /// </summary>
        public TextBox EditableTextBox => (TextBox)GetTemplateChild(EditableTextBoxTemplateName);

        protected override void OnSelectionChanged(SelectionChangedEventArgs eventArgs)
        {
            // In editable mode, a change that only removes items skips the base call, so
            // SelectionChanged is not raised for it; either way the event is marked handled.
            if (!IsEditable || eventArgs.AddedItems.Count > 0)
            {
                base.OnSelectionChanged(eventArgs);
            }
            eventArgs.Handled = true;
        }
    }
}
