/*
 * A report window that shows the text and asks whether to keep changes. Each button records the
 * choice, sets DialogResult to match and closes the window. KeepChanges starts true, so closing
 * the window any other way reports the changes as kept.
 */
using System.Windows;

namespace MelleRix.UI.Common
{
    public partial class ReportDialog : Window
    {
        public bool KeepChanges { get; private set; }

        // Bí danh tương thích ngược của KeepChanges.
        public bool KeepFormatting { get { return KeepChanges; } }

        public ReportDialog()
        {
            InitializeComponent();
            KeepChanges = true; // Theo mặc định
        }

        public ReportDialog(string text) : this()
        {
            SetReportText(text);
        }

        public void SetReportText(string text)
        {
            txtReport.Text = text;
        }

        private void BtnKeep_Click(object sender, RoutedEventArgs e)
        {
            KeepChanges = true;
            this.DialogResult = true;
            this.Close();
        }

        private void BtnUndo_Click(object sender, RoutedEventArgs e)
        {
            KeepChanges = false;
            this.DialogResult = false;
            this.Close();
        }
    }
}
