using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MelleRix.UI.Common
{
    /// <summary>Lớp cơ sở cho ViewModel: phát sự kiện <see cref="INotifyPropertyChanged"/>.</summary>
    /// <remarks>Dùng <see cref="SetProperty{T}"/> để gán giá trị và tự thông báo khi thay đổi.</remarks>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>Sự kiện khi một thuộc tính thay đổi.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Phát sự kiện <see cref="PropertyChanged"/> cho thuộc tính chỉ định.</summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Gán giá trị nếu khác với hiện tại và thông báo thay đổi.
        /// </summary>
        /// <typeparam name="T">Kiểu của thuộc tính.</typeparam>
        /// <param name="storage">Biến lưu trữ nội bộ.</param>
        /// <param name="value">Giá trị mới.</param>
        /// <param name="propertyName">Tên thuộc tính (tự điền qua <see cref="CallerMemberNameAttribute"/>).</param>
        /// <returns><c>true</c> nếu giá trị thực sự thay đổi; ngược lại <c>false</c>.</returns>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses object.Equals, so value types get boxed and reference types compare with their
            // own Equals override; an equal value raises no event.
            if (Equals(storage, value)) return false;
            storage = value;
            // The event fires only after the field is assigned, so handlers read the new value.
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
