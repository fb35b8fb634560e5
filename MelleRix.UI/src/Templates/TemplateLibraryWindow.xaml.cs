/*
 * Wraps the library control in its own window. The constructor creates a TemplateLibraryViewModel,
 * routes its open requests to the window's OpenTemplateCallback and its close requests to Close,
 * then hands it to the control. The second constructor can also preselect a category by name.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelleRix.Core.Templates;

namespace MelleRix.UI.Templates
{
    /// <summary>
    /// Cửa sổ độc lập Thư viện Biểu mẫu & Hồ sơ văn bản.
    /// </summary>
    public partial class TemplateLibraryWindow : Window
    {
        public TemplateLibraryViewModel ViewModel { get; private set; }
        public Action<TemplateItem> OpenTemplateCallback { get; set; }

        public TemplateLibraryWindow()
        {
            InitializeComponent();
            ViewModel = new TemplateLibraryViewModel();
            ViewModel.OpenTemplateCallback = (item) =>
            {
                // The window's callback is read each time an item is opened, so callers can set it
                // after construction.
                OpenTemplateCallback?.Invoke(item);
            };
            ViewModel.RequestCloseCallback = () => Close();
            libraryControl.ViewModel = ViewModel;
        }

        public TemplateLibraryWindow(string initialCategoryName) : this()
        {
            if (!string.IsNullOrEmpty(initialCategoryName))
            {
                // Names are matched ignoring case; an empty or unknown name leaves the view
                // model's default selection in place.
                var category = ViewModel.Categories.FirstOrDefault(c => string.Equals(c.Name, initialCategoryName, StringComparison.OrdinalIgnoreCase));
                if (category != null)
                {
                    ViewModel.SelectCategory(category);
                }
            }
        }
    }
}
