/*
 * Hosts a PersonalizationViewModel as the DataContext and gives it two hooks: closing the window
 * and asking a yes/no question. On closing with unsaved changes, the window offers to save,
 * discard or cancel. Lost-focus handlers ask the view model to normalize two text fields.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MelleRix.UI.Personalization
{
    public partial class PersonalizationDialog : Window
    {
        /// <summary>
        /// Có hỏi xác nhận khi đóng mà còn chưa lưu hay không.
        /// Mặc định BẬT.
        /// </summary>
        public bool AskBeforeClose { get; set; }

        public PersonalizationViewModel ViewModel
        {
            get { return this.DataContext as PersonalizationViewModel; }
        }

        public PersonalizationDialog()
        {
            InitializeComponent();
            AskBeforeClose = true;
            // A default view model is always attached first; the overloaded constructor replaces
            // it, and a null argument keeps the default.
            Attach(new PersonalizationViewModel(null));
            this.Closing += OnClosing;
        }

        public PersonalizationDialog(PersonalizationViewModel vm) : this()
        {
            if (vm != null)
                Attach(vm);
        }

        private void Attach(PersonalizationViewModel vm)
        {
            // Closing through the view model still raises Closing, so the unsaved-changes prompt
            // applies.
            vm.CloseAction = delegate { Close(); };
            vm.ConfirmAction = delegate(string message)
            {
                // No is the default button, so pressing Enter declines.
                return MessageBox.Show(this, message, "V-Format",
                           MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                       == MessageBoxResult.Yes;
            };
            this.DataContext = vm;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            PersonalizationViewModel vm = ViewModel;
            // Returns without a prompt when asking is turned off, no view model is attached or
            // nothing is unsaved.
            if (!AskBeforeClose || vm == null || !vm.HasUnsavedChanges)
                return;

            MessageBoxResult ask = MessageBox.Show(this,
                "Bạn đã sửa thông tin nhưng chưa lưu.\n\n" +
                "Bấm Có để lưu rồi đóng, Không để bỏ thay đổi, Hủy để quay lại.",
                "V-Format", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Yes);

            if (ask == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }
            if (ask == MessageBoxResult.Yes)
            {
                // If the save does not leave IsSaved true, closing is cancelled so the edits stay
                // open; answering No closes and drops them.
                vm.SaveCommand.Execute(null);
                if (!vm.IsSaved)
                    e.Cancel = true;
            }
        }

        private void IndentTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Runs when the box loses focus, so the value is normalized after editing rather than
            // on each keystroke.
            if (ViewModel != null)
                ViewModel.NormalizeIndentText();
        }

        private void SpacingAfterTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
                ViewModel.NormalizeSpacingAfterText();
        }
    }
}
