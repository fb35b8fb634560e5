/*
 * Hosts the template library view and forwards clicks on category cards to the view model held in
 * DataContext. ViewModel is only a typed view of DataContext, so it reads as null when DataContext
 * holds anything else.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelleRix.Core.Templates;

namespace MelleRix.UI.Templates
{
    /// <summary>
    /// Trung tâm Thư viện Biểu mẫu & Hồ sơ văn bản.
    /// </summary>
    public partial class TemplateLibraryControl : UserControl
    {
        public TemplateLibraryViewModel ViewModel
        {
            get { return this.DataContext as TemplateLibraryViewModel; }
            set { this.DataContext = value; }
        }

        public TemplateLibraryControl()
        {
            InitializeComponent();
        }

        public TemplateLibraryControl(TemplateLibraryViewModel viewModel) : this()
        {
            ViewModel = viewModel;
        }

        private void CategoryCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The clicked element's DataContext must be a TemplateCategoryItem; clicks on other
            // elements, and clicks made before a view model is set, are ignored.
            if (sender is FrameworkElement element && element.DataContext is TemplateCategoryItem category)
            {
                if (ViewModel != null)
                {
                    ViewModel.SelectCategory(category);
                }
            }
        }
    }
}
