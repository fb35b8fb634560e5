/*
 * Hosts the page-numbering options in a window whose DataContext is a PageNumberViewModel. The
 * Apply and Remove buttons set the two outcome flags, invoke the matching callback if one is
 * assigned, and close with DialogResult true. The Close button ends with DialogResult false.
 */
using System;
using System.Windows;
using MelleRix.Core.Models;

namespace MelleRix.UI.Common
{
    public partial class PageNumberDialog : Window
    {
        public PageNumberViewModel ViewModel { get; private set; }
        public bool IsApplied { get; private set; }
        public bool IsRemoveAll { get; private set; }
        public Action<PageNumberRequest> OnApplyPageNumbering { get; set; }
        public Action OnRemovePageNumbers { get; set; }

        public PageNumberDialog()
        {
            InitializeComponent();
            ViewModel = new PageNumberViewModel();
            DataContext = ViewModel;
            IsApplied = false;
            IsRemoveAll = false;
        }

        public PageNumberDialog(PageNumberViewModel vm)
        {
            InitializeComponent();
            // A null view model is replaced with a fresh one, so ViewModel is never null after
            // construction.
            ViewModel = vm ?? new PageNumberViewModel();
            DataContext = ViewModel;
            IsApplied = false;
            IsRemoveAll = false;
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            IsApplied = true;
            IsRemoveAll = false;

            if (OnApplyPageNumbering != null)
                OnApplyPageNumbering(ViewModel.ToRequest());

            // Setting DialogResult requires the window to have been opened with ShowDialog; a
            // window opened with Show throws here.
            DialogResult = true;
            Close();
        }

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            IsApplied = false;
            IsRemoveAll = true;

            if (OnRemovePageNumbers != null)
                OnRemovePageNumbers();

            DialogResult = true;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // IsApplied and IsRemoveAll both stay false, so a caller reading them after ShowDialog
            // sees that neither action was chosen.
            DialogResult = false;
            Close();
        }
    }
}
