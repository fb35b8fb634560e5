/*
 * The second part of the add-in class: the connection Word makes when it loads the add-in, and
 * the helpers behind the insert, template and task-pane actions. Each helper is a thin join to the
 * engine method that does the work (WordFormatEngine for the rule-pack blocks and standardizing,
 * WordToolEngine for the fixed blocks, callout boxes and templates). Like the callbacks in the
 * first part, every action on a document checks the licence and the active document first, and
 * errors go to the user as a message (none while SuppressDialogs is on).
 */
using System;
using System.Collections.Generic;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using MelleRix.WordEngine;
using MelleRix.Core.Enums;
using MelleRix.Core.Personalization;
using MelleRix.UI.TaskPane;

namespace MelleRix.Addin
{
    public partial class Addin
    {
        // ================= CONNECTION =================

        /// <summary>
        /// Word hands over its application object. The add-in keeps it for every later call and
        /// follows Word's document switches through DocumentChange, so each document gets its own
        /// rule pack back (OnWordDocumentChange). When Word connects the add-in after its own
        /// start-up (the user turned it on), Word sends no OnStartupComplete, so the start-up work
        /// runs here.
        /// </summary>
        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            try
            {
                _wordApp = Application as Microsoft.Office.Interop.Word.Application;
                if (_wordApp != null)
                {
                    _wordApp.DocumentChange += OnWordDocumentChange;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("OnConnection Error: " + ex.Message);
            }

            if (ConnectMode != ext_ConnectMode.ext_cm_Startup)
            {
                OnStartupComplete(ref custom);
            }
        }

        /// <summary>
        /// Stops following Word's events and lets go of Word's objects. The per-document choices
        /// are kept only for the session, so nothing is saved.
        /// </summary>
        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            try
            {
                if (_wordApp != null)
                {
                    _wordApp.DocumentChange -= OnWordDocumentChange;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("OnDisconnection Error: " + ex.Message);
            }

            _ribbon = null;
            _taskPaneControl = null;
            _taskPane = null;
            _ctpFactory = null;
            // Word's objects are COM wrappers in Word and plain objects in a managed host;
            // ComReleaser releases only the former.
            MelleRix.WordEngine.Interop.ComReleaser.Release(ref _wordApp);
        }

        // ================= HEADER (QUỐC HIỆU) =================

        /// <summary>
        /// The header block of the current rule pack, built from the agency selected in the
        /// personalization (the custom agency when that is on, otherwise the selected or first
        /// agency of the current pack's list).
        /// </summary>
        public void Ribbon_InsertQuocHieuAuto(IRibbonControl control)
        {
            InsertAgencyHeaderHelper();
        }

        /// <summary>
        /// Agency button n of each kind inserts the n-th saved agency of that kind. A position
        /// past the saved list takes the same position of the built-in list (the defaults the
        /// personalization starts from), as InsertSavedRecByIndex does for recipients.
        /// </summary>
        private void InsertAdminByIndex(int index)
        {
            InsertAgencyByIndex(index, p => p.AgenciesAdmin, false, false);
        }

        private void InsertPartyByIndex(int index)
        {
            InsertAgencyByIndex(index, p => p.AgenciesParty, true, false);
        }

        private void InsertMilByIndex(int index)
        {
            InsertAgencyByIndex(index, p => p.AgenciesMilitary, false, true);
        }

        private void InsertAgencyHeaderHelper()
        {
            if (!EnsureLicenseActive()) return;
            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            try
            {
                UserPersonalization profile = LoadProfileForCurrentPack();
                AgencyProfile agency = profile.GetSelectedAgency();
                if (agency == null)
                {
                    ShowModernInfo("Chưa có cơ quan ban hành nào. Vui lòng thêm cơ quan trong Cá nhân hóa.");
                    return;
                }
                // InsertAgencyHeader builds the header from the rule engine's active profile, so
                // the current rule pack is made active first.
                _engine.RuleEngine.SetActiveProfile(_selectedRulePack);
                _engine.InsertAgencyHeader(doc, agency);
            }
            catch (Exception ex)
            {
                ShowModernError("Lỗi khi chèn Quốc hiệu - Tiêu đề: " + ex.Message);
            }
        }

        private void InsertAgencyByIndex(int index, Func<UserPersonalization, List<AgencyProfile>> listOf, bool isParty, bool isMilitary)
        {
            if (!EnsureLicenseActive()) return;
            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            try
            {
                List<AgencyProfile> saved = listOf(_profileRepo.LoadPersonalization());
                List<AgencyProfile> builtIn = listOf(UserPersonalization.CreateDefault());
                AgencyProfile? agency = (saved != null && index < saved.Count) ? saved[index]
                    : (index < builtIn.Count ? builtIn[index] : null);
                if (agency == null) return;

                // The number and date lines keep their blanks for the user to fill in, in the
                // forms the header builder uses: "Số: .../PREFIX", or "Số     -PREFIX" for a party
                // header. Without a prefix or a place, InsertCustomHeader writes its own blanks.
                string? prefix = string.IsNullOrEmpty(agency.CodePrefix) ? null : agency.CodePrefix;
                string? docNum = prefix == null ? null : (isParty ? "Số     -" + prefix : "Số: .../" + prefix);
                string? location = string.IsNullOrEmpty(agency.Location) ? null : agency.Location;
                string? locationDate = location == null ? null : location + ", ngày ... tháng ... năm 20...";

                Selection? sel = _wordApp?.Selection;
                if (sel != null)
                {
                    WordToolEngine.InsertCustomHeader(sel, agency.ParentAgency, agency.AgencyName, docNum, locationDate, isParty, isMilitary);
                }
            }
            catch (Exception ex)
            {
                ShowModernError("Lỗi khi chèn tiêu đề cơ quan: " + ex.Message);
            }
        }

        // ================= TITLE =================

        /// <summary>
        /// The document-type name and its subject line, laid out for the current rule pack (size,
        /// separator line, the youth-union lower case) at the cursor. An official letter's "V/v"
        /// and "Kính gửi" pair goes to the dispatch subject block instead (under the number in the
        /// header table, then after the table).
        /// </summary>
        private void InsertDocTitleHelper(string title, string subject)
        {
            if (!EnsureLicenseActive()) return;
            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            try
            {
                if (title.StartsWith("V/v", StringComparison.Ordinal))
                    _engine.InsertDispatchSubjectBlock(doc, _wordApp.Selection, _selectedRulePack);
                else
                    _engine.InsertTitleBlock(doc, _wordApp.Selection, _selectedRulePack, title, subject);
            }
            catch (Exception ex)
            {
                ShowModernError("Lỗi khi chèn tên loại văn bản: " + ex.Message);
            }
        }

        // ================= SIGNATURE =================

        /// <summary>
        /// The signer block of the current rule pack, with the signer and the recipient list
        /// selected in the personalization.
        /// </summary>
        public void Ribbon_InsertSigAuto(IRibbonControl control)
        {
            InsertSignerBlockHelper();
        }

        private void InsertSignerBlockHelper()
        {
            if (!EnsureLicenseActive()) return;
            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            try
            {
                UserPersonalization profile = LoadProfileForCurrentPack();
                SignerProfile signer = profile.GetSelectedSigner();
                if (signer == null)
                {
                    ShowModernInfo("Chưa có người ký nào. Vui lòng thêm người ký trong Cá nhân hóa.");
                    return;
                }
                RecipientProfile recipient = profile.GetSelectedRecipient();
                _engine.RuleEngine.SetActiveProfile(_selectedRulePack);
                _engine.InsertSignerBlock(doc, signer, recipient);
            }
            catch (Exception ex)
            {
                ShowModernError("Lỗi khi chèn khối chữ ký: " + ex.Message);
            }
        }

        /// <summary>
        /// Saved signature button n inserts the n-th signer of the signer list chosen in the
        /// personalization, with that signer's own recipient list.
        /// </summary>
        private void InsertSavedSigByIndex(int index)
        {
            if (!EnsureLicenseActive()) return;
            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            UserPersonalization profile = _profileRepo.LoadPersonalization();
            List<SignerProfile> saved = profile.GetSignersByStandard(profile.SignerStandard);
            if (saved == null || index >= saved.Count)
            {
                ShowModernInfo(string.Format("Chưa lưu mẫu chữ ký số {0}. Vui lòng thêm người ký trong Cá nhân hóa.", index + 1));
                return;
            }

            SignerProfile signer = saved[index];
            string recipients = signer.ComposeRecipientText();
            if (string.IsNullOrEmpty(recipients))
            {
                recipients = "- Như trên;\n- Lưu: VT.";
            }
            InsertSignatureTable(recipients, signer.ComposeSignTitle(signer.Position ?? ""), signer.DisplaySignerName ?? "");
        }

        /// <summary>
        /// A fixed signature: the recipient list, the signing title lines and a placeholder name,
        /// in the two-column table of InsertCustomSignature.
        /// </summary>
        private void InsertStandardSigHelper(string recipients, string signerTitle, string signerName)
        {
            if (!EnsureLicenseActive()) return;
            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            InsertSignatureTable(recipients, signerTitle, signerName);
        }

        private void InsertSignatureTable(string recipients, string signerTitle, string signerName)
        {
            try
            {
                Selection? sel = _wordApp?.Selection;
                if (sel != null)
                {
                    WordToolEngine.InsertCustomSignature(sel, recipients, signerTitle, signerName);
                }
            }
            catch (Exception ex)
            {
                ShowModernError("Lỗi khi chèn chữ ký: " + ex.Message);
            }
        }

        // ================= MARKS (ĐỘ KHẨN, ĐỘ MẬT) =================

        /// <summary>
        /// A framed mark at the cursor; red marks are the urgency and secrecy ones.
        /// </summary>
        private void InsertCalloutHelper(string text, bool isRed, float widthMm, float heightMm)
        {
            if (!EnsureLicenseActive()) return;
            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            try
            {
                WordToolEngine.InsertCalloutBox(_wordApp, text, isRed, widthMm, heightMm);
            }
            catch (Exception ex)
            {
                ShowModernError("Lỗi khi chèn dấu chỉ mức độ: " + ex.Message);
            }
        }

        // ================= TEMPLATES =================

        /// <summary>
        /// Opens a copy of a template (a file name looked up in the template folders, or a full
        /// path) as a new document; when that fails the engine's reason is shown.
        /// </summary>
        private void OpenTemplateHelper(string templateFileName)
        {
            if (!EnsureLicenseActive()) return;
            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            try
            {
                string? error;
                if (!WordToolEngine.OpenTemplate(_wordApp, templateFileName, out error))
                {
                    ShowModernError(error ?? ("Không mở được biểu mẫu " + templateFileName + "."));
                }
            }
            catch (Exception ex)
            {
                ShowModernError("Lỗi khi mở biểu mẫu: " + ex.Message);
            }
        }

        // ================= TASK PANE ACTIONS =================

        /// <summary>
        /// Joins the pane's buttons to the add-in: standardizing the document or the selection
        /// with the current rule pack and print layout, the header and signer blocks (the same
        /// helpers as the ribbon's automatic buttons) and the first-run wizard, whose banner shows
        /// until the wizard has run once.
        /// </summary>
        private void WireTaskPaneActions(TaskPaneViewModel viewModel)
        {
            viewModel.StandardizeAllAction = (options) => StandardizeDocumentHelper(options);
            viewModel.StandardizeSelectionAction = () => StandardizeSelectionHelper();
            viewModel.InsertHeaderAction = () => InsertAgencyHeaderHelper();
            viewModel.InsertSignerAction = () => InsertSignerBlockHelper();
            viewModel.OpenFirstRunAction = () => ShowFirstRunWizard();
            viewModel.ShowFirstRunBanner = !MelleRix.UI.FirstRun.FirstRunWizard.IsFirstRunDone();
        }

        private void StandardizeDocumentHelper(StandardizeOptions options)
        {
            if (!EnsureLicenseActive()) return;
            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            FormattingResult result = _engine.StandardizeDocument(doc, _selectedRulePack, _selectedPrintLayout, false, options);
            ReportFormattingResult(result);
        }

        private void StandardizeSelectionHelper()
        {
            if (!EnsureLicenseActive()) return;
            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            FormattingResult result = _engine.StandardizeSelection(_wordApp.Selection, _selectedRulePack);
            ReportFormattingResult(result);
        }

        /// <summary>
        /// The engine's own summary goes to the pane's status line and to a message.
        /// </summary>
        private void ReportFormattingResult(FormattingResult result)
        {
            if (result == null) return;
            string message = string.IsNullOrEmpty(result.Message) ? "Đã chuẩn hóa văn bản." : result.Message;
            if (_taskPaneControl != null && _taskPaneControl.ViewModel != null)
            {
                _taskPaneControl.ViewModel.StatusMessage = message;
            }
            if (result.Success)
            {
                ShowModernSuccess(message);
            }
            else
            {
                ShowModernWarning(message);
            }
        }

        // ================= TASK PANE DIALOGS =================

        /// <summary>
        /// The spell checker for the active document, with the profile of the current rule pack.
        /// It stays open beside the document (not modal), so the user can move through the
        /// findings while editing.
        /// </summary>
        public void ShowSpellCheckDialog()
        {
            if (!EnsureLicenseActive()) return;
            Document? doc;
            if (!EnsureActiveDocument(out doc)) return;

            try
            {
                EnsureWpfApplication();
                MelleRix.UI.SpellCheck.SpellCheckWindow window = new MelleRix.UI.SpellCheck.SpellCheckWindow(_wordApp, doc, _selectedRulePack);
                System.IntPtr parentHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (parentHandle != System.IntPtr.Zero)
                {
                    var win32 = new System.Windows.Interop.WindowInteropHelper(window);
                    win32.Owner = parentHandle;
                }
                window.Show();
            }
            catch (Exception ex)
            {
                ShowModernError("Không thể mở cửa sổ Kiểm tra chính tả: " + ex.Message);
            }
        }

        /// <summary>
        /// The template library. A template chosen there opens through the same path as the
        /// ribbon's template buttons (OpenTemplateHelper), with the file the library resolves.
        /// </summary>
        public void ShowTemplateLibraryDialog()
        {
            try
            {
                EnsureWpfApplication();
                MelleRix.UI.Templates.TemplateLibraryWindow window = new MelleRix.UI.Templates.TemplateLibraryWindow();
                window.OpenTemplateCallback = (item) =>
                {
                    if (item == null) return;
                    string? path = new MelleRix.Core.Templates.TemplateLibraryService().GetTemplateFullPath(item);
                    OpenTemplateHelper(string.IsNullOrEmpty(path) ? item.File : path!);
                };
                System.IntPtr parentHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (parentHandle != System.IntPtr.Zero)
                {
                    var win32 = new System.Windows.Interop.WindowInteropHelper(window);
                    win32.Owner = parentHandle;
                }
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                ShowModernError("Không thể mở Thư viện biểu mẫu: " + ex.Message);
            }
        }

        /// <summary>
        /// The first-run wizard. The rule pack chosen at its end becomes the hand choice for the
        /// active document, through the pane (whose change handler records it and refreshes the
        /// ribbon); the banner goes once the wizard has run or been skipped.
        /// </summary>
        private void ShowFirstRunWizard()
        {
            try
            {
                EnsureWpfApplication();
                MelleRix.UI.FirstRun.FirstRunWizard wizard = new MelleRix.UI.FirstRun.FirstRunWizard();
                wizard.FinishedCallback = (pack) =>
                {
                    if (_taskPaneControl != null && _taskPaneControl.ViewModel != null)
                    {
                        _taskPaneControl.ViewModel.SelectedRulePack = pack;
                    }
                };
                System.IntPtr parentHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (parentHandle != System.IntPtr.Zero)
                {
                    var win32 = new System.Windows.Interop.WindowInteropHelper(wizard);
                    win32.Owner = parentHandle;
                }
                wizard.ShowDialog();

                if (_taskPaneControl != null && _taskPaneControl.ViewModel != null)
                {
                    _taskPaneControl.ViewModel.ShowFirstRunBanner = !MelleRix.UI.FirstRun.FirstRunWizard.IsFirstRunDone();
                }
            }
            catch (Exception ex)
            {
                ShowModernError("Không thể mở trình hướng dẫn: " + ex.Message);
            }
        }

        /// <summary>
        /// The result of Ribbon_DetectDocument. It sits in its own method so that the callback
        /// itself holds no WPF type: a host without WPF (the stand-in Word under Mono) can then
        /// run the callback with dialogs suppressed.
        /// </summary>
        private void ShowDetectResultDialog(RulePackType detected, string? detectedAgency, string? detectedNumber)
        {
            EnsureWpfApplication();
            MelleRix.UI.Common.RegulationDetectDialog.ShowDetectResult(detected, detectedAgency, detectedNumber, GetWordHwnd());
        }

        // ================= HELPERS =================

        /// <summary>
        /// The saved personalization, read with the current rule pack as its active pack, so the
        /// selected agency and signer come from that pack's lists (a custom one still wins when
        /// it is on). Nothing is saved back.
        /// </summary>
        private UserPersonalization LoadProfileForCurrentPack()
        {
            UserPersonalization profile = _profileRepo.LoadPersonalization();
            profile.ActiveRulePack = _selectedRulePack;
            return profile;
        }
    }
}
