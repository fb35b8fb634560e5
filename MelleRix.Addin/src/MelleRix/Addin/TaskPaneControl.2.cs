/*
 * Provides a WinForms user control exposed to COM as the body of a Word task pane, filled with a
 * WPF TaskPaneView through an ElementHost. The constructor only sets the size and colour.
 * Initialize must run afterwards to store the Word application, build the view model with its
 * callbacks, attach the view and start the license refresh. Until Initialize runs, ViewModel and
 * View return null.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Windows.Forms.Integration;
using Word = Microsoft.Office.Interop.Word;
using MelleRix.UI.TaskPane;
using System.Windows;

namespace MelleRix.Addin
{
    /// <summary>
    /// COM-visible WinForms UserControl để host bên trong CustomTaskPane.
    /// Wraps WPF TaskPaneView via ElementHost.
    /// </summary>
    [ComVisible(true)]
    [Guid("6B68585D-7BF3-4C0E-9214-B9FD286E9CD5")] // GUID cố định cho CTP control
    [ProgId("MelleRix.Addin.TaskPaneControl")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class TaskPaneControl : UserControl
    {
        private ElementHost _elementHost;
        private TaskPaneView _taskPaneView;
        private TaskPaneViewModel _viewModel;
        private Word.Application _wordApp;

        public TaskPaneControl()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Name = "TaskPaneControl";
            this.Size = new System.Drawing.Size(360, 800);
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ResumeLayout(false);
        }

        /// <summary>
        /// The document and selection getters read _wordApp on every call, so they follow whatever
        /// Word currently has active. Any COM exception, for example when no document is open,
        /// becomes null.
        /// </summary>
        public void Initialize(Word.Application wordApp,
            Action onOpenPersonalization, Action onOpenLicense, Action onOpenSpellCheck = null, Action onOpenTemplateLibrary = null)
        {
            _wordApp = wordApp;

            // Ensure WPF Application exists
            Addin.EnsureWpfApplication();

            // Create ViewModel
            _viewModel = new TaskPaneViewModel
            {
                GetActiveDocument = () =>
                {
                    try { return _wordApp != null ? _wordApp.ActiveDocument : null; }
                    catch { return null; }
                },
                GetActiveSelection = () =>
                {
                    try { return _wordApp != null ? _wordApp.Selection : null; }
                    catch { return null; }
                },
                OpenPersonalizationDialogAction = onOpenPersonalization,
                OpenLicenseDialogAction = onOpenLicense,
                OpenSpellCheckDialogAction = onOpenSpellCheck,
                OpenTemplateLibraryDialogAction = onOpenTemplateLibrary
            };

            // Create WPF View
            _taskPaneView = new TaskPaneView
            {
                DataContext = _viewModel
            };

            // Host WPF in WinForms via ElementHost
            _elementHost = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _taskPaneView
            };

            // Clearing first means a second call to Initialize leaves only the new host in the
            // control.
            this.Controls.Clear();
            this.Controls.Add(_elementHost);

            // Khởi tạo trạng thái License panel
            _viewModel.RefreshLicenseStatusInBackground();
        }

        public TaskPaneViewModel ViewModel => _viewModel;
        public TaskPaneView View => _taskPaneView;

        /// <summary>
        /// Only the ElementHost is disposed here, and only on the disposing path; everything else
        /// is left to the base UserControl.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _elementHost != null)
            {
                _elementHost.Dispose();
                _elementHost = null;
            }
            base.Dispose(disposing);
        }
    }
}
