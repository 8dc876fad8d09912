/*
 * Code-behind for a tree whose items hold edit text boxes, bound to the devices tree view model.
 * Any of three focus-loss events writes a visible box's text to its binding source, and a
 * mouse-down on the tree clears focus, which sets off that write. When an edit box becomes
 * visible, it takes focus with its text selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using WelriTro_3.ViewModels;

namespace WelriTro_3.Views
{
    public partial class DevicesTree : TreeView
    {

        /// <summary>
        /// Built by the container for navigation; the view model is the shared devices tree.
        /// </summary>
        public DevicesTree(DevicesTreeViewModel viewModel) {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void etb_LostFocus(object sender, RoutedEventArgs e) {
            TextBoxLostFocus(sender as TextBox);
        }

        private void etb_PreviewLostKeyboardFocus(object sender, RoutedEventArgs e) {
            TextBoxLostFocus(sender as TextBox);
        }

        private void etb_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            TextBoxLostFocus(sender as TextBox);
        }

        /// <summary>
        /// Writes the text to the source when focus leaves, and skips a hidden box so nothing is
        /// written from it.
        /// </summary>
        private void TextBoxLostFocus(TextBox textBox) {
            if (textBox.Visibility == Visibility.Visible) {
                var bindingExpression = BindingOperations.GetBindingExpression(textBox, TextBox.TextProperty);
                bindingExpression.UpdateSource();
            }
        }

        /// <summary>
        /// Dropping keyboard focus and logical focus makes an open edit box lose focus, so clicking
        /// the tree commits the edit.
        /// </summary>
        private void TreeView_MouseDown(object  sender, MouseButtonEventArgs e) {
            Keyboard.ClearFocus();
            FocusManager.SetFocusedElement(this, null);
        }

        #region TextBox in TreeView Auto Focus

        private void OnTextBoxVisible(object sender, System.EventArgs e) {
            var textBox = (TextBox)sender;
            if (textBox.IsLoaded && textBox.Visibility == Visibility.Visible && FocusManager.GetFocusedElement(this) != textBox) {
                textBox.Focus();
                textBox.SelectAll();
            }
        }

        /// <summary>
        /// Uses the same test as OnTextBoxVisible, and the focus check keeps a box that already has
        /// focus from having its selection reset.
        /// </summary>
        private void etb_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            var textBox = (TextBox)sender;
            if (textBox.IsLoaded && textBox.Visibility == Visibility.Visible && FocusManager.GetFocusedElement(this) != textBox) {
                textBox.Focus();
                textBox.SelectAll();
            }
        }

        #endregion
    }
}
