/*
 * Backs a license window that shows this machine's hardware ID and saved key and reports
 * activation state. From it the user can activate online, activate offline by typed code or from a
 * file, and move the license to another machine. Activation calls run directly on the calling
 * thread. Transfer checks, refresh, the transfer itself and fetching the purchase URL go through
 * RunInBackground, which runs the work on the thread pool and posts the result back to the
 * dispatcher captured in the constructor. IsProcessing is the shared busy flag: most commands'
 * CanExecute test it, and RunInBackground refuses to start while it is set. Transfer state lives
 * in _transferState and _transferChecked, which are written only from callbacks running on that
 * dispatcher and read by DeviceTransferCommand's CanExecute.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using MelleRix.License;
using MelleRix.License.Hwid;
using MelleRix.License.Models;
using MelleRix.License.Offline;
using MelleRix.UI.Common;

namespace MelleRix.UI.License
{
    /// <summary>
    /// View model for the license window; properties raise change notification through SetProperty,
    /// while CloseAction and OwnerWindow are assigned from outside after construction and may stay
    /// null.
    /// </summary>
    public class LicenseViewModel : ViewModelBase
    {
        private readonly LicenseManager _licenseManager;
        private string _hwid;
        private string _licenseKey;
        private string _offlineCode;
        private string _licenseStatus;
        private string _expirationInfo;
        private string _statusMessage;
        private bool _isSuccess;
        private bool _isProcessing;
        /// <summary>
        /// Captured at construction, so RunInBackground completions run on whichever thread created
        /// this object, which needs to be the thread owning the bound window and dialogs.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        /// <summary>
        /// Last transfer state applied from the server, or set to Unknown after a network error
        /// during a transfer; together with _transferChecked it gates DeviceTransferCommand.
        /// </summary>
        private DeviceTransferState _transferState;
        /// <summary>
        /// False until a transfer status has been applied; the constructor does not load one, so
        /// DeviceTransferCommand stays disabled and TransferStatusText keeps its initial checking
        /// text until LoadTransferStatus or a refresh completes.
        /// </summary>
        private bool _transferChecked;

        /// <summary>
        /// Invoked only when set; ExecuteClose ignores a null value.
        /// </summary>
        public Action CloseAction { get; set; }
        /// <summary>
        /// Owner for the link helper and, through OwnerHandle, for the message dialogs.
        /// </summary>
        public Window OwnerWindow { get; set; }

        /// <summary>
        /// Written by ApplyBuyPrompt after every status evaluation, successful or not.
        /// </summary>
        private bool _showBuyLicensePrompt;
        public bool ShowBuyLicensePrompt
        {
            get => _showBuyLicensePrompt;
            set => SetProperty(ref _showBuyLicensePrompt, value);
        }

        private string _transferStatusText;
        public string TransferStatusText
        {
            get => _transferStatusText;
            set => SetProperty(ref _transferStatusText, value);
        }

        /// <summary>
        /// Set by ApplyTransferStatus only when the credit count is known, purchase is allowed, and
        /// the state is Eligible or NoCredits.
        /// </summary>
        private bool _showBuyTransferButton;
        public bool ShowBuyTransferButton
        {
            get => _showBuyTransferButton;
            set => SetProperty(ref _showBuyTransferButton, value);
        }

        public const string BuyLicensePromptText =
            "Chưa có mã bản quyền? Mua bản quyền V-Format để kích hoạt và sử dụng các tính năng.";

        public ICommand BuyLicenseCommand { get; private set; }

        public ICommand DeviceTransferCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }
        public ICommand BuyTransferCreditCommand { get; private set; }

        public const string TransferConfirmTitle = "Xác nhận đổi máy";
        public const string TransferConfirmMessage =
            "Thao tác này sẽ ngắt bản quyền V-Format trên máy tính hiện tại và sử dụng 01 lượt đổi máy.\n\n" +
            "Sau khi hoàn tất, bạn có thể nhập mã bản quyền trên máy tính mới để tiếp tục sử dụng.\n\n" +
            "Bạn có muốn tiếp tục không?";
        public const string TransferSuccessMessage =
            "Đổi máy thành công. Bản quyền V-Format trên máy tính này đã được ngắt. " +
            "Bạn có thể nhập mã bản quyền trên máy tính mới để tiếp tục sử dụng.";
        /// <summary>
        /// Shown by both ExecuteDeviceTransfer and AskAndTransfer when no credits remain, with a
        /// confirm button that queues ExecuteBuyTransferCredit.
        /// </summary>
        public const string NoCreditsMessage =
            "Bạn đã sử dụng hết lượt đổi máy. Bạn có thể mua thêm với giá 89.000 đồng/lượt để chuyển bản quyền sang máy tính mới.";
        /// <summary>
        /// Also returned by TransferText for every state without its own case.
        /// </summary>
        public const string NetworkTransferMessage =
            "Chưa thể kiểm tra số lượt đổi máy. Vui lòng kết nối Internet và thử lại.";

        public string Hwid
        {
            get => _hwid;
            set => SetProperty(ref _hwid, value);
        }

        public string LicenseKey
        {
            get => _licenseKey;
            set => SetProperty(ref _licenseKey, value);
        }

        public string OfflineCode
        {
            get => _offlineCode;
            set => SetProperty(ref _offlineCode, value);
        }

        public string LicenseStatus
        {
            get => _licenseStatus;
            set => SetProperty(ref _licenseStatus, value);
        }

        public string ExpirationInfo
        {
            get => _expirationInfo;
            set => SetProperty(ref _expirationInfo, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public bool IsSuccess
        {
            get => _isSuccess;
            set => SetProperty(ref _isSuccess, value);
        }

        /// <summary>
        /// Set directly by the activation methods and by RunInBackground; each clears it in a
        /// finally block.
        /// </summary>
        public bool IsProcessing
        {
            get => _isProcessing;
            set => SetProperty(ref _isProcessing, value);
        }

        public ICommand CopyHwidCommand { get; private set; }
        public ICommand ActivateOnlineCommand { get; private set; }
        public ICommand ActivateOfflineCommand { get; private set; }
        public ICommand ImportActivationFileCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }

        /// <summary>
        /// LicenseKey is filled from the saved key before RefreshStatus, so the window opens with
        /// key and status in place; commands are created afterwards, which is harmless because
        /// RefreshStatus only sets properties.
        /// </summary>
        public LicenseViewModel()
        {
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            _licenseManager = new LicenseManager(null);

            // Initialize properties
            Hwid = HwidGenerator.GetMachineHwid();
            TransferStatusText = "Đang kiểm tra số lượt đổi máy...";

            // Load saved license status
            LicenseKey = _licenseManager.GetSavedLicenseKey();
            RefreshStatus();

            // Commands
            CopyHwidCommand = new RelayCommand(ExecuteCopyHwid);
            // An empty key disables the command; a whitespace-only key passes here and is trimmed
            // to an empty string before ActivateOnline receives it.
            ActivateOnlineCommand = new RelayCommand(ExecuteActivateOnline, () => !IsProcessing && !string.IsNullOrEmpty(LicenseKey));
            // Both values must be non-empty; ExecuteActivateOffline checks again after trimming,
            // because a value of spaces passes this test.
            ActivateOfflineCommand = new RelayCommand(ExecuteActivateOffline, () => !IsProcessing && !string.IsNullOrEmpty(OfflineCode) && !string.IsNullOrEmpty(LicenseKey));
            // Needs no key or code, since both are read from the chosen file.
            ImportActivationFileCommand = new RelayCommand(ExecuteImportActivationFile, () => !IsProcessing);
            CloseCommand = new RelayCommand(ExecuteClose);

            BuyLicenseCommand = new RelayCommand(ExecuteBuyLicense);
            // Transfer is only offered once a status has been loaded (_transferChecked). NoCredits
            // and Unknown (a network error) are included so the click can show the buy offer or
            // the retry warning instead of leaving the button dead.
            DeviceTransferCommand = new RelayCommand(ExecuteDeviceTransfer,
                () => !IsProcessing && _transferChecked &&
                      (_transferState == DeviceTransferState.Eligible
                       || _transferState == DeviceTransferState.NoCredits
                       || _transferState == DeviceTransferState.Unknown));
            RefreshCommand = new RelayCommand(ExecuteRefresh, () => !IsProcessing);
            BuyTransferCreditCommand = new RelayCommand(ExecuteBuyTransferCredit, () => !IsProcessing);
        }

        private void ExecuteClose()
        {
            CloseAction?.Invoke();
        }

        /// <summary>
        /// Used by the constructor and after successful activation; the check runs synchronously on
        /// the calling thread.
        /// </summary>
        public void RefreshStatus()
        {
            var state = _licenseManager.CheckLicenseAtStartup();
            if (state.IsSuccess)
            {
                // OfflineActive and GracePeriod count as activated here, next to Active.
                // ApplyLicenseCheck uses IsLicensed instead, so the two paths can disagree for a
                // given result.
                if (state.Status == MelleRix.License.Models.LicenseStatus.Active ||
                    state.Status == MelleRix.License.Models.LicenseStatus.OfflineActive ||
                    state.Status == MelleRix.License.Models.LicenseStatus.GracePeriod)
                {
                    IsSuccess = true;
                    LicenseStatus = "ĐÃ KÍCH HOẠT BẢN QUYỀN THÀNH CÔNG";
                    // Example: DaysLeft 3651 shows the lifetime text, while 3650 or 30 shows the
                    // plan code with that day count.
                    if (state.DaysLeft > 3650)
                        ExpirationInfo = "Bản quyền Vĩnh viễn (Trọn đời)";
                    else
                        ExpirationInfo = string.Format("Gói bản quyền: {0} (Còn {1} ngày)", state.PlanCode, state.DaysLeft);
                }
                else
                {
                    IsSuccess = false;
                    LicenseStatus = "CHƯA KÍCH HOẠT BẢN QUYỀN";
                    // Shows the status message from the check when there is one, otherwise a
                    // default prompt to enter a key.
                    ExpirationInfo = state.Message ?? "Vui lòng nhập Mã bản quyền để kích hoạt sử dụng không giới hạn.";
                }
            }
            else
            {
                IsSuccess = false;
                LicenseStatus = "CHƯA KÍCH HOẠT BẢN QUYỀN";
                ExpirationInfo = state.Message ?? "Vui lòng nhập Mã bản quyền để kích hoạt sử dụng không giới hạn.";
            }

            // Evaluated for every outcome, so a successful licensed result hides the prompt again.
            ApplyBuyPrompt(state);
        }

        /// <summary>
        /// Hidden for a null or licensed result; otherwise shown for Expired status or one of four
        /// status codes. Example: an unlicensed result whose StatusCodeString is null becomes "",
        /// matches no code, and shows the prompt only if Status is Expired.
        /// </summary>
        private void ApplyBuyPrompt(LicenseCheckResult state)
        {
            if (state == null || state.IsLicensed)
            {
                ShowBuyLicensePrompt = false;
                return;
            }

            string code = state.StatusCodeString ?? "";

            // Gợi ý mua khi bản quyền hiện tại không còn dùng được:
            //  - Không có giấy phép
            //  - Mã bản quyền không hợp lệ
            //  - Đã bị chuyển sang máy khác
            //  - Thiết bị đã bị đặt lại
            //  - Bản quyền hết hạn
            ShowBuyLicensePrompt =
                state.Status == MelleRix.License.Models.LicenseStatus.Expired ||
                code == "NO_LICENSE" ||
                code == "KEY_INVALID" ||
                code == "DEVICE_TRANSFERRED" ||
                code == "DEVICE_RESET";
        }

        private void ExecuteBuyLicense()
        {
            MelleRix.UI.Common.ExternalLinkHelper.OpenBuyLicensePage(OwnerWindow);
        }

        /// <summary>
        /// Native handle of OwnerWindow for the dialogs; zero when no owner is set or when the
        /// lookup throws, and the dialogs receive that zero as is.
        /// </summary>
        private IntPtr OwnerHandle
        {
            get
            {
                try
                {
                    // WindowInteropHelper.Handle is zero until the window's native handle has been
                    // created.
                    return OwnerWindow != null
                        ? new System.Windows.Interop.WindowInteropHelper(OwnerWindow).Handle
                        : IntPtr.Zero;
                }
                catch
                {
                    return IntPtr.Zero;
                }
            }
        }

        // Chạy thao tác mạng/ghi file ở luồng nền để không đơ UI, cuối cùng
        // quay về UI thread để cập nhật trạng thái đổi máy.
        private void RunInBackground<T>(string busyText, Func<T> work, Action<T> done)
        {
            // A second call while busy returns silently, without running work or done. Callbacks
            // therefore never start another RunInBackground directly; they queue it with
            // BeginInvoke so it runs after this flag is cleared.
            if (IsProcessing)
            {
                return;
            }

            // Set on the calling thread before the task starts, so CanExecute sees the busy state
            // at once; it is cleared only in the dispatcher callback's finally.
            IsProcessing = true;
            if (!string.IsNullOrEmpty(busyText))
            {
                StatusMessage = busyText;
            }

            // Exceptions from work are caught inside the task and returned as Item2, so t.Result
            // in the continuation does not throw for them.
            Task.Factory.StartNew(
                    () =>
                    {
                        try
                        {
                            return new Tuple<T, Exception>(work(), null);
                        }
                        catch (Exception ex)
                        {
                            return new Tuple<T, Exception>(default(T), ex);
                        }
                    },
                    CancellationToken.None,
                    TaskCreationOptions.None,
                    TaskScheduler.Default)
                .ContinueWith(
                    t =>
                    {
                        // Queues the completion on the captured dispatcher; done and every
                        // property write after the work run on that thread.
                        _dispatcher.BeginInvoke(new Action(delegate
                        {
                            try
                            {
                                var pair = t.Result;
                                // Any exception from work is reduced to one generic server-error
                                // message, done is skipped, and the exception text is not shown.
                                if (pair.Item2 != null)
                                {
                                    StatusMessage = "Đã xảy ra lỗi khi kết nối máy chủ. Vui lòng thử lại.";
                                }
                                else
                                {
                                    // done runs while IsProcessing is still true.
                                    done(pair.Item1);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions thrown by done end here, with their message appended
                                // to the status text.
                                StatusMessage = "Không thể cập nhật trạng thái: " + ex.Message;
                            }
                            finally
                            {
                                // Runs whether work or done failed; InvalidateRequerySuggested
                                // makes WPF re-evaluate CanExecute now that the busy flag is
                                // cleared.
                                IsProcessing = false;
                                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                            }
                        }));
                    },
                    TaskScheduler.Default);
        }

        // Kiểm tra điều kiện đổi máy ở luồng nền để không treo UI khi mạng chậm
        // / server bận.
        public void LoadTransferStatus()
        {
            // No busy text is passed, so StatusMessage keeps its previous value; if another
            // background action is running, the guard drops this call.
            RunInBackground(null,
                () => _licenseManager.GetDeviceTransferStatus(),
                ApplyTransferStatus);
        }

        /// <summary>
        /// Both server calls run on the worker thread, transfer status first, and are applied in
        /// reverse order, license first; a failure in either skips both applies and shows the
        /// generic error.
        /// </summary>
        private void ExecuteRefresh()
        {
            TransferStatusText = "Đang kiểm tra số lượt đổi máy...";
            RunInBackground("Đang làm mới thông tin bản quyền...",
                delegate
                {
                    var transfer = _licenseManager.GetDeviceTransferStatus();
                    var lic = _licenseManager.CheckLicenseAtStartup();
                    return Tuple.Create(lic, transfer);
                },
                delegate(Tuple<LicenseCheckResult, DeviceTransferStatus> r)
                {
                    ApplyLicenseCheck(r.Item1);
                    ApplyTransferStatus(r.Item2);
                    StatusMessage = "Đã làm mới thông tin bản quyền.";
                });
        }

        /// <summary>
        /// Null is treated as not activated, with the default prompt text; otherwise activation
        /// requires both IsSuccess and IsLicensed.
        /// </summary>
        private void ApplyLicenseCheck(LicenseCheckResult state)
        {
            if (state != null && state.IsSuccess && state.IsLicensed)
            {
                IsSuccess = true;
                LicenseStatus = "ĐÃ KÍCH HOẠT BẢN QUYỀN THÀNH CÔNG";
                // Same 3650-day threshold as in RefreshStatus.
                ExpirationInfo = state.DaysLeft > 3650
                    ? "Bản quyền Vĩnh viễn (Trọn đời)"
                    : string.Format("Gói bản quyền: {0} (Còn {1} ngày)", state.PlanCode, state.DaysLeft);
            }
            else
            {
                IsSuccess = false;
                LicenseStatus = "CHƯA KÍCH HOẠT BẢN QUYỀN";
                ExpirationInfo = state?.Message ?? "Vui lòng nhập Mã bản quyền để kích hoạt sử dụng không giới hạn.";
            }

            ApplyBuyPrompt(state);
        }

        private void ApplyTransferStatus(DeviceTransferStatus st)
        {
            // Replaced with a status flagged as a network error, so the rest of the method never
            // dereferences null.
            if (st == null)
            {
                st = new DeviceTransferStatus { IsNetworkError = true };
            }

            // Marked as loaded even for network errors, so an Unknown state still enables
            // DeviceTransferCommand and lets the user retry.
            _transferChecked = true;
            // Transferred and TransferDone are stored as they are. Neither is in the set that
            // DeviceTransferCommand accepts, so after a successful transfer the button stays
            // disabled on this machine, while TransferText still shows the same message for both.
            _transferState = st.State;

            TransferStatusText = TransferText(st);
            ShowBuyTransferButton = st.CreditsKnown && st.CanBuyCredits &&
                                    (st.State == DeviceTransferState.Eligible ||
                                     st.State == DeviceTransferState.NoCredits);
            // Needed because _transferState and _transferChecked are plain fields with no change
            // notification.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        // Thông báo hiển thị theo đúng trạng thái đổi máy.
        public static string TransferText(DeviceTransferStatus st)
        {
            switch (st.State)
            {
                case DeviceTransferState.Eligible:
                    // Example: CreditsRemaining 2 is inserted as the count in the
                    // remaining-credits sentence.
                    return string.Format("Số lượt đổi máy còn lại: {0} lượt.", st.CreditsRemaining);
                case DeviceTransferState.NoCredits:
                    return "Bạn đã sử dụng hết lượt đổi máy.";
                case DeviceTransferState.OfflineLicense:
                    return "Bản quyền kích hoạt offline không hỗ trợ đổi máy.";
                case DeviceTransferState.TimedPlan:
                    return "Tính năng đổi máy chỉ áp dụng cho bản vĩnh viễn kích hoạt online.";
                case DeviceTransferState.NotActivated:
                    return "Kích hoạt bản quyền V-Format trên máy này (Kích Hoạt Online) để xem thông tin đổi máy.";
                case DeviceTransferState.Transferred:
                case DeviceTransferState.TransferDone:
                    return "Bản quyền V-Format trên máy tính này đã được chuyển sang máy khác. " +
                           "Bạn có thể nhập mã bản quyền trên máy tính mới để tiếp tục sử dụng.";
                case DeviceTransferState.Blocked:
                    // Shows the message from the status when it is non-empty, otherwise a generic
                    // contact-support text.
                    return string.IsNullOrEmpty(st.Message)
                        ? "Bản quyền này không thể đổi máy. Vui lòng liên hệ hỗ trợ BRIVINEX."
                        : st.Message;
                default:
                    // Any unlisted state, including Unknown (a network error), falls through to the
                    // network message.
                    return NetworkTransferMessage;
            }
        }

        /// <summary>
        /// Asks the server again instead of trusting _transferState, so the decision uses the
        /// current credit count; the result is applied first so the panel is up to date whichever
        /// branch follows.
        /// </summary>
        private void ExecuteDeviceTransfer()
        {
            TransferStatusText = "Đang kiểm tra với máy chủ...";
            RunInBackground("Đang kiểm tra điều kiện đổi máy...",
                () => _licenseManager.GetDeviceTransferStatus(),
                delegate(DeviceTransferStatus st)
                {
                    ApplyTransferStatus(st);
                    // Clears the busy text that RunInBackground set.
                    StatusMessage = "";

                    switch (st.State)
                    {
                        case DeviceTransferState.Eligible:
                            // Queued rather than called: done runs while IsProcessing is still
                            // true, so AskAndTransfer's RunInBackground would hit the guard and
                            // return. The queued call runs after the finally block has cleared the
                            // flag.
                            _dispatcher.BeginInvoke(new Action(AskAndTransfer));
                            break;

                        case DeviceTransferState.NoCredits:
                            // Chỉ mở trang, KHÔNG đổi máy.
                            if (ModernMessageDialog.ShowConfirm(
                                    NoCreditsMessage, "Đổi máy",
                                    "Mua lượt đổi máy V-Format", "Đóng", OwnerHandle))
                            {
                                // Queued for the same reason as AskAndTransfer above.
                                _dispatcher.BeginInvoke(new Action(ExecuteBuyTransferCredit));
                            }
                            break;

                        case DeviceTransferState.Unknown:
                            ModernMessageDialog.ShowWarning(NetworkTransferMessage, "Đổi máy", OwnerHandle);
                            break;

                        default:
                            // The remaining states only explain, through TransferText, why no
                            // transfer is offered.
                            ModernMessageDialog.ShowInfo(TransferText(st), "Đổi máy", OwnerHandle);
                            break;
                    }
                });
        }

        /// <summary>
        /// Confirmation happens before any server call; declining leaves credits untouched and only
        /// sets StatusMessage.
        /// </summary>
        private void AskAndTransfer()
        {
            // Xác nhận trước khi chạm server; bấm HỦY không trừ lượt.
            if (!ModernMessageDialog.ShowConfirm(TransferConfirmMessage,
                    TransferConfirmTitle, TransferConfirmTitle, "Hủy", OwnerHandle))
            {
                StatusMessage = "Đã hủy. Lượt đổi máy không bị trừ.";
                return;
            }

            // Three outcomes follow: a completed transfer, a network error where the server result
            // is unknown, and any other answer.
            RunInBackground("Đang đổi máy, vui lòng không tắt Word...",
                () => _licenseManager.ExecuteDeviceTransfer(),
                delegate(DeviceTransferStatus st)
                {
                    if (st.State == DeviceTransferState.TransferDone)
                    {
                        ApplyTransferStatus(st);
                        // Re-reads the license from the manager's CurrentStatus so the license
                        // panel reflects the manager's state after the transfer.
                        ApplyLicenseCheck(_licenseManager.CurrentStatus);
                        StatusMessage = "Đổi máy thành công.";
                        ModernMessageDialog.ShowSuccess(TransferSuccessMessage, "Đổi máy", OwnerHandle);
                    }
                    else if (st.IsNetworkError)
                    {
                        // Không biết máy chủ đã thực hiện hay chưa: người dùng cần
                        // làm mới để kiểm tra lại.
                        TransferStatusText = "Chưa nhận được kết quả đổi máy từ máy chủ.";
                        // Set directly instead of through ApplyTransferStatus, so
                        // ShowBuyTransferButton keeps its previous value; Unknown keeps
                        // DeviceTransferCommand enabled, and RunInBackground's finally re-queries
                        // it.
                        _transferChecked = true;
                        _transferState = DeviceTransferState.Unknown;
                        ModernMessageDialog.ShowWarning(
                            "Chưa nhận được kết quả đổi máy từ máy chủ. Vui lòng kết nối Internet rồi bấm \"Làm mới\" để kiểm tra lại. " +
                            "Nếu máy chủ đã thực hiện, bản quyền trên máy này sẽ được ngắt; nếu chưa, lượt đổi máy không bị trừ.",
                            "Đổi máy", OwnerHandle);
                    }
                    else
                    {
                        ApplyTransferStatus(st);

                        // Same buy offer as in ExecuteDeviceTransfer, here for a server that
                        // answers the transfer request itself with NoCredits.
                        if (st.State == DeviceTransferState.NoCredits)
                        {
                            if (ModernMessageDialog.ShowConfirm(NoCreditsMessage, "Đổi máy",
                                    "Mua lượt đổi máy V-Format", "Đóng", OwnerHandle))
                            {
                                _dispatcher.BeginInvoke(new Action(ExecuteBuyTransferCredit));
                            }
                        }
                        else
                        {
                            // Adds the state's own text after the prefix; for example, a Blocked
                            // status carrying a server message shows that message.
                            ModernMessageDialog.ShowWarning("Chưa đổi được máy. " + TransferText(st), "Đổi máy", OwnerHandle);
                        }
                    }
                });
        }

        /// <summary>
        /// The URL is fetched on the worker thread; if that call throws, the generic server error
        /// is shown and nothing is opened.
        /// </summary>
        private void ExecuteBuyTransferCredit()
        {
            // Lấy URL mua lượt ở luồng nền rồi mới mở trình duyệt, tránh đơ UI.
            RunInBackground("Đang mở trang mua lượt đổi máy...",
                () => _licenseManager.GetTransferPurchaseUrl(),
                delegate(string url)
                {
                    StatusMessage = "";
                    // The second argument is the text TryOpen receives for when the page cannot be
                    // opened.
                    MelleRix.UI.Common.ExternalLinkHelper.TryOpen(
                        url,
                        "Không thể mở trang mua lượt đổi máy. Bạn có thể sao chép liên kết bên dưới và mở bằng trình duyệt.",
                        OwnerWindow);
                });
        }

        /// <summary>
        /// Clipboard.SetText throws for a null string or when the clipboard cannot be opened;
        /// either case becomes a status message.
        /// </summary>
        private void ExecuteCopyHwid()
        {
            try
            {
                Clipboard.SetText(Hwid);
                StatusMessage = "Đã sao chép Mã máy (HWID) vào bộ nhớ tạm!";
            }
            catch (Exception ex)
            {
                StatusMessage = "Không thể sao chép: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs synchronously on the calling thread rather than through RunInBackground.
        /// </summary>
        private void ExecuteActivateOnline()
        {
            IsProcessing = true;
            StatusMessage = "Đang kết nối máy chủ Brivinex để kích hoạt...";

            try
            {
                string key = LicenseKey?.Trim() ?? "";
                var result = _licenseManager.ActivateOnline(key);
                if (result.IsSuccess)
                {
                    IsSuccess = true;
                    StatusMessage = result.Message;
                    // Re-runs the full local status check, which also updates the buy prompt.
                    RefreshStatus();
                }
                else
                {
                    IsSuccess = false;
                    StatusMessage = "Kích hoạt thất bại: " + result.Message;
                }
            }
            catch (Exception ex)
            {
                IsSuccess = false;
                StatusMessage = "Lỗi kết nối: " + ex.Message;
            }
            finally
            {
                IsProcessing = false;
            }

            // Sau khi kích hoạt online thành công, kéo thông tin đổi máy để
            // hiển thị đúng số lượt.
            if (IsSuccess)
            {
                // Called after the finally block has cleared IsProcessing; inside the try,
                // RunInBackground's guard would drop it.
                LoadTransferStatus();
            }
        }

        private void ExecuteImportActivationFile()
        {
            // Single .vflic file only; CheckFileExists makes the dialog reject names that do not
            // exist.
            var dialog = new OpenFileDialog
            {
                Title = "Nạp tệp kích hoạt V-Format",
                Filter = "Tệp kích hoạt V-Format (*.vflic)|*.vflic",
                CheckFileExists = true,
                Multiselect = false
            };

            // Cancelling returns before IsProcessing or StatusMessage is touched.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            IsProcessing = true;
            StatusMessage = "Đang kiểm tra tệp kích hoạt trên máy này...";

            try
            {
                // Load receives this machine's Hwid; any exception from loading or activating is
                // shown through the catch below.
                var file = OfflineActivationFile.Load(dialog.FileName, Hwid);
                var result = _licenseManager.ActivateOffline(file.LicenseKey, file.OfflineCode);

                if (result.IsSuccess)
                {
                    // Key and code from the file replace the bound fields only on success, so a
                    // failed import leaves typed values unchanged.
                    LicenseKey = file.LicenseKey;
                    OfflineCode = file.OfflineCode;
                    // RefreshStatus does not write StatusMessage, so the success text set next is
                    // what remains.
                    RefreshStatus();
                    StatusMessage = "Đã nạp tệp kích hoạt thành công. " + result.Message;
                }
                else
                {
                    StatusMessage = "Không thể kích hoạt: " + result.Message;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Không thể nạp tệp kích hoạt: " + ex.Message;
            }
            finally
            {
                IsProcessing = false;
            }
        }

        private void ExecuteActivateOffline()
        {
            IsProcessing = true;
            StatusMessage = "Đang kiểm tra mã kích hoạt ngoại tuyến...";

            try
            {
                string key = LicenseKey?.Trim() ?? "";
                string code = OfflineCode?.Trim() ?? "";

                // Rechecked after trimming because CanExecute sees untrimmed text; the return
                // inside try still runs the finally and clears IsProcessing.
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(code))
                {
                    IsSuccess = false;
                    StatusMessage = "Vui lòng nhập cả Mã bản quyền (Key) và Mã kích hoạt ngoại tuyến!";
                    return;
                }

                var result = _licenseManager.ActivateOffline(key, code);
                if (result.IsSuccess)
                {
                    IsSuccess = true;
                    StatusMessage = result.Message;
                    // Refreshes the status panel and buy prompt; unlike online activation, no
                    // transfer status is loaded afterwards.
                    RefreshStatus();
                }
                else
                {
                    IsSuccess = false;
                    StatusMessage = "Kích hoạt thất bại: " + result.Message;
                }
            }
            catch (Exception ex)
            {
                IsSuccess = false;
                StatusMessage = "Lỗi ngoại tuyến: " + ex.Message;
            }
            finally
            {
                IsProcessing = false;
            }
        }
    }
}
