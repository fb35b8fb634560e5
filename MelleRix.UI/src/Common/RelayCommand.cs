using System;
using System.Windows.Input;

namespace MelleRix.UI.Common
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        /// <summary>
        /// Uses CommandManager.RequerySuggested, which WPF raises on input and focus changes, so
        /// CanExecute is re-queried without each command raising its own event.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>Tạo lệnh với tham số tùy ý.</summary>
        /// <remarks>Dùng khi lệnh cần nhận <c>CommandParameter</c> lúc thực thi.</remarks>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>Tạo lệnh không cần tham số.</summary>
        /// <remarks>Lambda truyền vào sẽ bị bỏ qua tham số khi thực thi.</remarks>
        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : this(execute == null ? (Action<object>)null : _ => execute(), canExecute == null ? (Predicate<object>)null : _ => canExecute()) { }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            // This re-queries every command that uses CommandManager, not only this one.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
