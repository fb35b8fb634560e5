/*
 * Backs the task pane: it holds the rule-pack and print-layout choice lists, four standardization
 * toggles, and the status, progress and license-badge text for binding, and it turns each button
 * into a command that calls a delegate the host assigns after construction. The four standardize
 * and insert commands share RunRibbonAction, which refuses to start while IsProcessing is set and
 * turns exceptions into StatusMessage text. License state comes from LicenseManager either
 * synchronously or on a pool thread. Both paths end in ApplyLicenseStatus, and the background path
 * reaches it through the dispatcher captured when the object is built.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using MelleRix.Core.Enums;
using MelleRix.License;
using MelleRix.License.Models;
using MelleRix.UI.Common;
using MelleRix.WordEngine;

namespace MelleRix.UI.TaskPane
{
    /// <summary>
    /// Pairs a RulePackType with its display text; ToString returns Title, so a list that shows
    /// items without a template displays the title.
    /// </summary>
    public class RulePackOption
    {
        public RulePackType Type { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public override string ToString() => Title;
    }

    /// <summary>
    /// Same shape as RulePackOption, for a PrintLayoutMode.
    /// </summary>
    public class PrintLayoutOption
    {
        public PrintLayoutMode Type { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public override string ToString() => Title;
    }

    /// <summary>
    /// ViewModel cho bảng điều khiển TaskPane V-Format.
    /// </summary>
    public class TaskPaneViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts at the same value that InitRulePackOptions assigns again during construction.
        /// </summary>
        private RulePackType _selectedRulePack = RulePackType.ND30_2020;
        private PrintLayoutMode _selectedPrintLayout = PrintLayoutMode.SingleSided;
        private bool _isProcessing;
        private string _statusMessage = "Sẵn sàng chuẩn hóa văn bản.";
        private int _progressValue;
        private string _licenseStatusBadge = "Đang kiểm tra...";
        private bool _isLicenseValid;
        private bool _showFirstRunBanner;
        private string _personalizationSummary;
        /// <summary>
        /// CurrentDispatcher belongs to the thread that runs the constructor, so the object has to
        /// be created on the UI thread for QueueLicenseStatus to deliver results there.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _uiDispatcher =
            System.Windows.Threading.Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Used only by the synchronous RefreshLicenseStatus; the background check builds its own
        /// LicenseManager instead.
        /// </summary>
        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// Holds 1 while a background check is in flight and 0 otherwise; it changes only through
        /// Interlocked, so two callers cannot both start a check.
        /// </summary>
        private int _licenseCheckRunning;

        public TaskPaneViewModel()
        {
            _licenseManager = new LicenseManager();
            // These run before any caller can assign the delegate properties, so the
            // SelectedRulePack and SelectedPrintLayout assignments inside them reach no change
            // callback.
            InitRulePackOptions();
            InitPrintLayoutOptions();
            InitCommands();
        }

        #region Delegates giao tiếp
        /// <summary>
        /// Each delegate is null until the host sets it; every call site either uses ?. or checks
        /// for null first, so an unset delegate makes its button do nothing or report that the
        /// feature is not ready.
        /// </summary>
        public Func<object> GetActiveDocument { get; set; }
        public Func<object> GetActiveSelection { get; set; }
        public Action OpenPersonalizationDialogAction { get; set; }
        public Action OpenLicenseDialogAction { get; set; }
        public Action<PrintLayoutMode> OnPrintLayoutChangedAction { get; set; }
        public Action<RulePackType> OnRulePackChangedAction { get; set; }
        public Action<StandardizeOptions> StandardizeAllAction { get; set; }
        public Action StandardizeSelectionAction { get; set; }
        public Action InsertHeaderAction { get; set; }
        public Action InsertSignerAction { get; set; }
        #endregion

        #region Danh sách lựa chọn
        public List<RulePackOption> RulePackOptions { get; private set; }
        public List<PrintLayoutOption> PrintLayoutOptions { get; private set; }

        public RulePackType SelectedRulePack
        {
            get => _selectedRulePack;
            set
            {
                // The host is told about a new rule pack only when SetProperty returns true.
                if (SetProperty(ref _selectedRulePack, value))
                {
                    OnRulePackChangedAction?.Invoke(value);
                }
            }
        }

        public PrintLayoutMode SelectedPrintLayout
        {
            get => _selectedPrintLayout;
            set
            {
                if (SetProperty(ref _selectedPrintLayout, value))
                {
                    OnPrintLayoutChangedAction?.Invoke(value);
                }
            }
        }
        #endregion

        #region Trạng thái hệ thống
        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                if (SetProperty(ref _isProcessing, value))
                {
                    // CanExecuteActions is computed from _isProcessing and has no setter of its
                    // own, so its change notification has to be raised here to keep bindings on it
                    // current.
                    OnPropertyChanged(nameof(CanExecuteActions));
                }
            }
        }

        /// <summary>
        /// Also serves as the can-execute predicate for the four standardize and insert commands
        /// built in InitCommands.
        /// </summary>
        public bool CanExecuteActions => !_isProcessing;

        public int ProgressValue
        {
            get => _progressValue;
            set => SetProperty(ref _progressValue, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public bool ShowFirstRunBanner
        {
            get => _showFirstRunBanner;
            set
            {
                if (SetProperty(ref _showFirstRunBanner, value))
                {
                    // FirstRunBannerVisibility is derived from this flag, so it needs its own
                    // notification, the same as CanExecuteActions.
                    OnPropertyChanged(nameof(FirstRunBannerVisibility));
                }
            }
        }

        /// <summary>
        /// Collapsed rather than Hidden, so the banner takes no layout space when it is off.
        /// </summary>
        public Visibility FirstRunBannerVisibility => _showFirstRunBanner
            ? Visibility.Visible
            : Visibility.Collapsed;

        public Action OpenFirstRunAction { get; set; }
        public ICommand OpenFirstRunCommand { get; private set; }

        public string PersonalizationSummary
        {
            get => _personalizationSummary;
            set => SetProperty(ref _personalizationSummary, value);
        }

        public string LicenseStatusBadge
        {
            get => _licenseStatusBadge;
            set => SetProperty(ref _licenseStatusBadge, value);
        }

        public bool IsLicenseValid
        {
            get => _isLicenseValid;
            set => SetProperty(ref _isLicenseValid, value);
        }
        #endregion

        #region Tùy chọn chuẩn hóa

        // 4 nhóm mục chuẩn hóa (mặc định bật tất cả)
        private bool _optPageSetup = true;
        /// <summary>
        /// BuildStandardizeOptions reads this each time Standardize All runs, so the checkbox state
        /// at click time is what gets sent.
        /// </summary>
        public bool OptPageSetup { get => _optPageSetup; set => SetProperty(ref _optPageSetup, value); }

        private bool _optTypography = true;
        public bool OptTypography { get => _optTypography; set => SetProperty(ref _optTypography, value); }

        private bool _optTables = true;
        public bool OptTables { get => _optTables; set => SetProperty(ref _optTables, value); }

        private bool _optPageNumbers = true;
        public bool OptPageNumbers { get => _optPageNumbers; set => SetProperty(ref _optPageNumbers, value); }

        /// <summary>Gom tùy chọn từ 4 checkbox thành StandardizeOptions.</summary>
        public StandardizeOptions BuildStandardizeOptions() => new StandardizeOptions
        {
            PageSetup   = OptPageSetup,
            Typography  = OptTypography,
            Tables      = OptTables,
            PageNumbers = OptPageNumbers,
        };
        #endregion

        #region Lệnh ICommand
        public ICommand StandardizeAllCommand { get; private set; }
        public ICommand StandardizeSelectionCommand { get; private set; }
        public ICommand InsertHeaderCommand { get; private set; }
        public ICommand InsertSignerCommand { get; private set; }
        public ICommand OpenPersonalizationCommand { get; private set; }
        public ICommand OpenLicenseCommand { get; private set; }
        public ICommand OpenSpellCheckCommand { get; private set; }
        public ICommand OpenTemplateLibraryCommand { get; private set; }
        /// <summary>
        /// Like the other Open commands, the spell-check and template-library commands take no
        /// predicate, so they stay enabled while IsProcessing is set.
        /// </summary>
        public Action OpenSpellCheckDialogAction { get; set; }
        public Action OpenTemplateLibraryDialogAction { get; set; }
        #endregion

        #region Khởi tạo dữ liệu
        private void InitRulePackOptions()
        {
            // The Title and Subtitle strings are display text only; nothing in this class reads
            // them back.
            RulePackOptions = new List<RulePackOption>
            {
                new RulePackOption 
                { 
                    Type = RulePackType.ND30_2020, 
                    Title = "Nghị định 30/2020/NĐ-CP (Hành chính)", 
                    Subtitle = "Font Times New Roman 14pt, giãn dòng 1.15, lề 20-20-30-15mm" 
                },
                new RulePackOption 
                { 
                    Type = RulePackType.HD05_VPTW, 
                    Title = "Hướng dẫn 05-HD/VPTW (Đảng bộ)", 
                    Subtitle = "Font 14pt, giãn dòng Exactly 20pt, trích yếu 5 gạch" 
                },
                new RulePackOption
                {
                    Type = RulePackType.TT68_2023_BQP,
                    Title = "Thông tư 68/2023/TT-BQP (Quân đội)",
                    Subtitle = "Chuẩn Bộ Quốc phòng, Cấp bậc quân hàm, Độ khẩn/mật"
                },
                new RulePackOption
                {
                    Type = RulePackType.HD29_TWDTN,
                    Title = "Hướng dẫn 29-HD/TWĐTN-VP (Đoàn TNCS Hồ Chí Minh)",
                    Subtitle = "Tiêu đề ĐOÀN TNCS HỒ CHÍ MINH, dấu ***, tên loại 16pt, lề 20-20-30-20mm"
                },
                new RulePackOption
                {
                    Type = RulePackType.CAND_TT26_BCA,
                    Title = "Thông tư 26/2019/TT-BCA (Công an nhân dân - CAND)",
                    Subtitle = "Trình bày theo NĐ 30, Quyết định theo Mẫu 01/02, cấp bậc hàm trước họ tên người ký"
                },
                new RulePackOption
                {
                    Type = RulePackType.CONGDOAN_QD933_TLD,
                    Title = "Quyết định 933/QĐ-TLĐ (Công đoàn Việt Nam)",
                    Subtitle = "Có Quốc hiệu, tên công đoàn cấp trên và công đoàn ban hành, căn cứ chữ đứng, TM. Ban Chấp hành"
                }
            };
            // At construction OnRulePackChangedAction is still null, so this selection does not
            // notify the host.
            SelectedRulePack = RulePackType.ND30_2020;
        }

        private void InitPrintLayoutOptions()
        {
            PrintLayoutOptions = new List<PrintLayoutOption>
            {
                new PrintLayoutOption 
                { 
                    Type = PrintLayoutMode.SingleSided, 
                    Title = "Gửi file (1 mặt - Lề đơn)", 
                    Subtitle = "Lề cố định mọi trang (Trái 30, Phải 15/20mm). Chuẩn gửi mạng, xem trên máy." 
                },
                new PrintLayoutOption 
                { 
                    Type = PrintLayoutMode.TwoSidedMirror, 
                    Title = "In 2 mặt (Đối xứng)", 
                    Subtitle = "Mirror Margins: Lề gáy so le mặt trước - mặt sau theo HĐ 05/TT 68/NĐ 30." 
                }
            };
            // As with the rule pack, this selection does not notify the host, because
            // OnPrintLayoutChangedAction is not yet assigned.
            SelectedPrintLayout = PrintLayoutMode.SingleSided;
        }

        private void InitCommands()
        {
            // Only these four commands are gated by CanExecuteActions; the dialog-opening commands
            // below have no predicate.
            StandardizeAllCommand = new RelayCommand(ExecuteStandardizeAll, () => CanExecuteActions);
            StandardizeSelectionCommand = new RelayCommand(ExecuteStandardizeSelection, () => CanExecuteActions);
            InsertHeaderCommand = new RelayCommand(ExecuteInsertHeader, () => CanExecuteActions);
            InsertSignerCommand = new RelayCommand(ExecuteInsertSigner, () => CanExecuteActions);
            OpenPersonalizationCommand = new RelayCommand(ExecuteOpenPersonalization);
            OpenLicenseCommand = new RelayCommand(ExecuteOpenLicense);
            OpenSpellCheckCommand = new RelayCommand(ExecuteOpenSpellCheck);
            OpenTemplateLibraryCommand = new RelayCommand(ExecuteOpenTemplateLibrary);
            // OpenFirstRunAction is read when the command runs, not when the command is built, so
            // the host can assign it later.
            OpenFirstRunCommand = new RelayCommand(() => OpenFirstRunAction?.Invoke());
        }
        #endregion

        #region Thực thi lệnh
        private void ExecuteOpenSpellCheck()
        {
            OpenSpellCheckDialogAction?.Invoke();
        }

        private void ExecuteOpenTemplateLibrary()
        {
            OpenTemplateLibraryDialogAction?.Invoke();
        }

        private void ExecuteOpenPersonalization()
        {
            OpenPersonalizationDialogAction?.Invoke();
        }

        private void ExecuteOpenLicense()
        {
            OpenLicenseDialogAction?.Invoke();
        }

        /// <summary>
        /// Checks on the calling thread and blocks until CheckLicenseAtStartup returns; any
        /// exception is treated like a missing result, which shows the trial badge.
        /// </summary>
        public void RefreshLicenseStatus()
        {
            try
            {
                ApplyLicenseStatus(_licenseManager.CheckLicenseAtStartup());
            }
            catch
            {
                ApplyLicenseStatus(null);
            }
        }

        /// <summary>
        /// Kiểm tra license trên luồng nền,
        /// không chặn luồng Word. Đổ kết quả về UI qua Dispatcher.
        /// </summary>
        public void RefreshLicenseStatusInBackground()
        {
            // Exchange sets the flag and returns its old value; an old value of 1 means another
            // check is still running, so this call returns without starting a second one.
            if (Interlocked.Exchange(ref _licenseCheckRunning, 1) == 1)
            {
                return; // Đang có lần kiểm tra khác chạy — bỏ qua.
            }

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                LicenseCheckResult result = null;
                try
                {
                    // A fresh LicenseManager is created here instead of using _licenseManager, so
                    // the pool thread shares no instance with the synchronous path.
                    result = new LicenseManager().CheckLicenseAtStartup();
                }
                catch
                {
                    result = null;
                }
                // Exceptions are caught inside the task, so it normally ends RanToCompletion with
                // either a result or null.
                return result;
            }, CancellationToken.None, System.Threading.Tasks.TaskCreationOptions.None, System.Threading.Tasks.TaskScheduler.Default).ContinueWith(t =>
            {
                // No continuation option filters on status, so a faulted or cancelled task still
                // reaches this point; it is reported as null, which ApplyLicenseStatus shows as
                // the trial badge.
                LicenseCheckResult res = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
                    ? t.Result
                    : null;
                // This still runs on a pool thread; QueueLicenseStatus moves the update onto the
                // UI dispatcher and clears the in-flight flag.
                QueueLicenseStatus(res);
            }, CancellationToken.None, System.Threading.Tasks.TaskContinuationOptions.None, System.Threading.Tasks.TaskScheduler.Default);
        }

        private void QueueLicenseStatus(LicenseCheckResult state)
        {
            try
            {
                // When the dispatcher has begun or finished shutting down, the result is dropped
                // instead of queued; the finally block still clears the flag.
                if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
                {
                    return;
                }
                // BeginInvoke only queues the delegate, so the badge and IsLicenseValid are set
                // later on the UI thread and never on the pool thread.
                _uiDispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        ApplyLicenseStatus(state);
                    }
                    catch (Exception innerEx)
                    {
                        // Errors raised while applying the status are only traced, so they do not
                        // escape into the dispatcher loop.
                        System.Diagnostics.Trace.WriteLine("License UI update: " + innerEx);
                    }
                }));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("License dispatcher: " + ex);
            }
            finally
            {
                // This runs on every exit path. The flag is cleared as soon as the update is
                // queued, not after it runs, so a new check may start before the previous result
                // appears in the pane.
                Interlocked.Exchange(ref _licenseCheckRunning, 0);
            }
        }

        /// <summary>
        /// A null state always means trial and not licensed; a result counts as licensed only if it
        /// succeeded and is Active, GracePeriod or OfflineActive.
        /// </summary>
        public void ApplyLicenseStatus(MelleRix.License.Models.LicenseCheckResult state)
        {
            if (state == null)
            {
                LicenseStatusBadge = "Bản dùng thử";
                IsLicenseValid = false;
                return;
            }

            // Both parts must hold: IsSuccess true with GracePeriod gives true, while IsSuccess
            // false with Active gives false.
            IsLicenseValid = state.IsSuccess && (
                state.Status == MelleRix.License.Models.LicenseStatus.Active ||
                state.Status == MelleRix.License.Models.LicenseStatus.GracePeriod ||
                state.Status == MelleRix.License.Models.LicenseStatus.OfflineActive);

            if (!IsLicenseValid)
            {
                LicenseStatusBadge = "Chưa kích hoạt / Hết hạn";
            }
            else
            {
                // GracePeriod is checked first, so a grace-period result shows its day count even
                // when DaysLeft is above 3650.
                if (state.Status == MelleRix.License.Models.LicenseStatus.GracePeriod)
                {
                    LicenseStatusBadge = $"Bản quyền Pro (ngoại tuyến, còn {state.DaysLeft} ngày)";
                }
                else if (state.DaysLeft > 3650)
                {
                    // Reached for a valid non-grace result with DaysLeft above 3650: a value of
                    // 3651 gives the permanent text, while 3650 falls through to the badge with
                    // the day count.
                    LicenseStatusBadge = "Bản quyền Pro Vĩnh viễn";
                }
                else
                {
                    LicenseStatusBadge = $"Bản quyền Pro ({state.DaysLeft} ngày)";
                }
            }
        }

        /// <summary>
        /// Runs the synchronous check first, so the answer reflects LicenseManager now rather than
        /// a badge left over from an earlier background check; on failure it sets StatusMessage,
        /// opens the license dialog through the host delegate and returns false.
        /// </summary>
        public bool EnsureLicenseValid()
        {
            RefreshLicenseStatus();

            if (!IsLicenseValid)
            {
                StatusMessage = "Vui lòng kích hoạt bản quyền V-Format để sử dụng tính năng này!";
                ExecuteOpenLicense();
                return false;
            }
            return true;
        }

        private void ExecuteStandardizeAll()
        {
            var opts = BuildStandardizeOptions();
            // opts comes from the four toggles; when it reports IsEmpty, the run is refused with a
            // hint in StatusMessage and no host delegate is called.
            if (opts.IsEmpty)
            {
                StatusMessage = "Hãy chọn ít nhất một mục trong \"Các mục chuẩn hóa\".";
                return;
            }
            // The wrapping lambda is never null, so the second argument is what lets
            // RunRibbonAction report "not ready" when StandardizeAllAction is unset.
            RunRibbonAction(() => StandardizeAllAction(opts), StandardizeAllAction != null);
        }

        private void ExecuteStandardizeSelection()
        {
            RunRibbonAction(StandardizeSelectionAction, StandardizeSelectionAction != null);
        }

        private void ExecuteInsertHeader()
        {
            RunRibbonAction(InsertHeaderAction, InsertHeaderAction != null);
        }

        private void ExecuteInsertSigner()
        {
            RunRibbonAction(InsertSignerAction, InsertSignerAction != null);
        }

        /// <summary>
        /// Runs a host action synchronously on the calling thread, with IsProcessing set for the
        /// duration of the call.
        /// </summary>
        private void RunRibbonAction(Action action, bool available)
        {
            // available covers actions that are wrapped in a lambda, and the null check covers
            // actions that are passed directly.
            if (!available || action == null)
            {
                StatusMessage = "Chức năng chưa sẵn sàng. Vui lòng mở lại Word.";
                return;
            }
            // A second request arriving while an action is still running returns without any
            // message.
            if (IsProcessing)
            {
                return;
            }
            IsProcessing = true;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; the user sees only its Message, after the error
                // prefix.
                StatusMessage = "Lỗi: " + ex.Message;
            }
            finally
            {
                // Because this is in finally, the four commands become executable again even when
                // the action throws.
                IsProcessing = false;
            }
        }
        #endregion
    }
}
