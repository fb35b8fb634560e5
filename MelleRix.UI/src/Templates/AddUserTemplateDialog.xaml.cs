/*
 * Lets the user pick a Word file, give it a name and description, and import it into the user
 * template library through UserTemplateService.Instance. A path passed to the constructor is used
 * only if the file exists; otherwise the file picker opens once the window has loaded. Picking a
 * file fills in the path and a suggested name, and the name is selected so typing replaces it.
 * Save checks both fields, calls ImportTemplate and, on success, exposes the result in
 * CreatedTemplateItem and closes with DialogResult true.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using MelleRix.Core.Templates;

namespace MelleRix.UI.Templates
{
    /// <summary>
    /// Cửa sổ cho phép người dùng thêm file hồ sơ/biểu mẫu Word hiện có của riêng cá nhân vào thư viện.
    /// </summary>
    public partial class AddUserTemplateDialog : Window
    {
        /// <summary>
        /// Null until Save succeeds; callers read it after ShowDialog returns true.
        /// </summary>
        public UserTemplateItem CreatedTemplateItem { get; private set; }

        public AddUserTemplateDialog(string initialFilePath = null)
        {
            InitializeComponent();

            if (!string.IsNullOrEmpty(initialFilePath) && File.Exists(initialFilePath))
            {
                SetFilePathAndSuggestName(initialFilePath);
            }
            else
            {
                // Waiting for Loaded lets ShowDialog(this) open the picker over a window that is
                // already on screen.
                this.Loaded += (s, e) => PromptBrowseFile();
            }
        }

        private void PromptBrowseFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Chọn tệp văn bản mẫu Word",
                Filter = "Tài liệu Word (*.docx;*.doc;*.dotx)|*.docx;*.doc;*.dotx|Tất cả các tệp (*.*)|*.*",
                CheckFileExists = true
            };

            // ShowDialog returns bool?, so the result is compared with true; cancelling leaves the
            // current path and name as they were.
            if (dialog.ShowDialog(this) == true)
            {
                SetFilePathAndSuggestName(dialog.FileName);
            }
        }

        private void SetFilePathAndSuggestName(string filePath)
        {
            txtFilePath.Text = filePath;
            string suggestedName = UserTemplateService.Instance.SuggestTemplateName(filePath);
            txtTemplateName.Text = suggestedName;
            txtTemplateName.Focus();
            txtTemplateName.SelectAll();
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            PromptBrowseFile();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string filePath = txtFilePath.Text.Trim();
            // The path box can be edited by hand, so the file is checked again here rather than
            // trusting the picker.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                MessageBox.Show(this, "Vui lòng chọn một tệp Word mẫu hợp lệ trên máy tính.", "V-Format", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string templateName = txtTemplateName.Text.Trim();
            if (string.IsNullOrEmpty(templateName))
            {
                MessageBox.Show(this, "Vui lòng nhập tên hiển thị cho biểu mẫu.", "V-Format", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtTemplateName.Focus();
                return;
            }

            string description = txtDescription.Text.Trim();
            string errorMessage;

            var item = UserTemplateService.Instance.ImportTemplate(
                filePath,
                templateName,
                description,
                out errorMessage);

            // ImportTemplate signals failure by returning null and puts the reason in
            // errorMessage, which is shown to the user; the dialog stays open so the input can be
            // corrected.
            if (item == null)
            {
                MessageBox.Show(this, "Không thể thêm biểu mẫu: " + errorMessage, "V-Format", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            CreatedTemplateItem = item;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
