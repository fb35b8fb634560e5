using System.Windows;
using System.Windows.Controls;

namespace MelleRix.UI.TaskPane
{
    /// <summary>
    /// Logic tương tác của bảng chọn tác vụ V-Format.
    /// </summary>
    public partial class TaskPaneView : UserControl
    {
        public TaskPaneView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The parameterless constructor still runs first, so XAML parts exist before the view
        /// model is bound.
        /// </summary>
        public TaskPaneView(TaskPaneViewModel viewModel) : this()
        {
            this.DataContext = viewModel;
        }
    }
}
