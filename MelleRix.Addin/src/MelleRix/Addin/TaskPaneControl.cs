/*
 * Hosts the add-in's WPF task-pane view inside a COM-visible Windows Forms control. The
 * constructor only sets size and colour. Initialize must be called afterwards: it stores the Word
 * application, makes sure a WPF Application exists, builds the view model with callbacks that read
 * Word's active document and selection on demand, and places the view in an ElementHost that fills
 * the control.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Microsoft.Office.Interop.Word;
using Application = System.Windows.Application;
using UserControl = System.Windows.Forms.UserControl;
using DockStyle = System.Windows.Forms.DockStyle;
using MelleRix.UI.TaskPane;

namespace MelleRix.Addin
{
    /// <summary>
    /// The Guid and ProgId must stay equal to ControlClsid and ControlProgId in AddinRegistrar,
    /// which writes the registry entries for this class.
    /// </summary>
    [Guid("6B68585D-7BF3-4C0E-9214-B9FD286E9CD5")]
    [ProgId("MelleRix.Addin.TaskPaneControl")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class TaskPaneControl : UserControl
    {
        private ElementHost _elementHost;
        private TaskPaneView _taskPaneView;
        private TaskPaneViewModel _viewModel;
        private Microsoft.Office.Interop.Word.Application _wordApp;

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
        /// Initializes the WPF UI and connects it to the Word Application instance.
        /// </summary>
        public void Initialize(Microsoft.Office.Interop.Word.Application wordApp, Action onOpenPersonalization, Action onOpenLicense)
        {
            _wordApp = wordApp;

            // A WPF Application is created only when none exists, and OnExplicitShutdown keeps it
            // from shutting down when its windows close.
            if (Application.Current == null)
            {
                var app = new Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
            }

            _viewModel = new TaskPaneViewModel
            {
                GetActiveDocument = () => 
                {
                    // Each call reads Word's current state, and any exception yields null, so the
                    // view model must handle a null document or selection.
                    try { return _wordApp?.ActiveDocument; }
                    catch { return null; }
                },
                GetActiveSelection = () =>
                {
                    try { return _wordApp?.Selection; }
                    catch { return null; }
                },
                OpenPersonalizationDialogAction = onOpenPersonalization,
                OpenLicenseDialogAction = onOpenLicense
            };

            _taskPaneView = new TaskPaneView { DataContext = _viewModel };

            _elementHost = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _taskPaneView
            };

            this.Controls.Clear();
            this.Controls.Add(_elementHost);
        }

        public TaskPaneViewModel ViewModel => _viewModel;
        public TaskPaneView View => _taskPaneView;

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
