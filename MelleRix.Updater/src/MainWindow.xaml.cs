/*
 * Runs one window that either installs an update package into the install directory or repairs the
 * Word integration, depending on the command line. Window_Loaded fills the fields from the
 * arguments, may hand the work to an elevated copy of the process, and then starts the repair path
 * or the update path. Both paths do their work on a thread-pool thread and push text and progress
 * to the window through Dispatcher.Invoke. The flags _isUpdating, _waitingForWord, _downloading
 * and _cancelRequested are shared between that worker, the Closing handler and the button
 * handlers. An update takes a lock, waits for Word to exit, and recovers any interrupted
 * transaction. It then downloads, checks SHA-256, backs up, marks the transaction pending,
 * extracts, and either completes or rolls back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MelleRix.Updater.Services;

namespace MelleRix.Updater
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set from --pid. It stays 0 when the value is missing or not a number, because
        /// int.TryParse writes 0 on failure.
        /// </summary>
        private int _wordPid;
        /// <summary>
        /// Starts as UpdateService.ResolveInstallDirectory() and is replaced by --target. Every
        /// service call in both the update and repair paths works on this directory.
        /// </summary>
        private string _targetDir;
        private string _downloadUrl;
        /// <summary>
        /// Used only when the file actually exists. Otherwise the update falls back to downloading
        /// from _downloadUrl.
        /// </summary>
        private string _packagePath;
        /// <summary>
        /// Required. An update with a blank value stops with a SecurityException before any file is
        /// touched. The value is also passed on to ExtractAndOverwrite.
        /// </summary>
        private string _expectedSha256;
        /// <summary>
        /// Shown in the success message. When blank, it is read back from the installed
        /// version.json after the update.
        /// </summary>
        private string _targetVersion;
        /// <summary>
        /// Not forwarded when the process relaunches itself elevated, so the elevated copy never
        /// restarts Word.
        /// </summary>
        private bool _restartWord = false;
        /// <summary>
        /// When set, the window closes itself 800 ms after a repair, a recovery or an update
        /// finishes. This runs only after _isUpdating has been cleared, so the Closing handler does
        /// not veto it.
        /// </summary>
        private bool _autoClose = false;
        /// <summary>
        /// Hides the window and implies _autoClose. An update failure makes the window visible
        /// again so the error can be seen.
        /// </summary>
        private bool _silent = false;
        private bool _isCompleted = false;
        /// <summary>
        /// While true, the Closing handler vetoes every close, including Close() calls made by this
        /// code, and BtnRepair_Click does nothing. Each path clears it on the UI thread when it
        /// ends.
        /// </summary>
        private bool _isUpdating = false;
        private bool _isRepairMode = false;
        // Đặt khi đã ở trong tiến trình nâng quyền và phần của tài khoản đã được khắc phục ở bước trước.
        private bool _userScopeDone;
        // Đúng trong lúc chờ Word đóng.
        private volatile bool _waitingForWord = false;
        // Đúng trong lúc tải gói cập nhật.
        private volatile bool _downloading = false;
        // Yêu cầu hủy chỉ được ghi nhận khi đang chờ Word hoặc đang tải gói.
        private volatile bool _cancelRequested = false;

        // Bánh răng quay suốt mọi pha "đang bận" để người dùng biết quá trình chưa hề treo.
        private void SetLoading(bool loading)
        {
            // Reuses the rotation already on the icon, or installs a new one when RenderTransform
            // is empty or holds another kind of transform.
            RotateTransform t = loadingIcon.RenderTransform as RotateTransform;
            if (t == null)
            {
                loadingIcon.RenderTransform = t = new RotateTransform();
            }
            // Passing null to BeginAnimation removes the running spin. One full turn takes 1.2 s
            // and repeats until it is stopped.
            t.BeginAnimation(RotateTransform.AngleProperty,
                loading
                    ? (AnimationTimeline)new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2))
                        { RepeatBehavior = RepeatBehavior.Forever }
                    : null);
            // Turning loading on leaves IsIndeterminate alone, because the update path sets it
            // separately only while waiting for Word.
            if (!loading)
            {
                progressBar.IsIndeterminate = false;
            }
        }

        /// <summary>
        /// Only acts during the wait for Word. A failure to send the request is shown in txtError
        /// and does not end the wait.
        /// </summary>
        private void BtnCloseWordAgain_Click(object sender, RoutedEventArgs e)
        {
            if (!_waitingForWord)
            {
                return;
            }
            try
            {
                UpdateService.RequestWordCloseAgain();
            }
            catch (Exception ex)
            {
                txtError.Text = "Chưa gửi được yêu cầu đóng Word: " + ex.Message;
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            // Hooked here so OnWindowClosing can veto closing while work is in progress.
            Closing += OnWindowClosing;
        }

        /// <summary>
        /// Closing is always cancelled while a run is active. It becomes a cancel request only
        /// during the Word wait or the download, which are the only phases that poll
        /// _cancelRequested; in any other phase the close is simply ignored.
        /// </summary>
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            if (!_isUpdating)
            {
                return;
            }
            args.Cancel = true;
            if (_waitingForWord || _downloading)
            {
                _cancelRequested = true;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Arguments must be parsed first, because the elevation decision depends on
            // _targetDir, the package fields and _isRepairMode.
            ParseCommandLineArgs();

            // True means this instance must stop: either an elevated copy was started and this
            // window closed, or a message was shown instead.
            if (TryRelaunchElevated())
            {
                return;
            }

            if (_silent)
            {
                // Hidden only after the elevation check, so messages from TryRelaunchElevated can
                // still make the window visible.
                this.Visibility = Visibility.Hidden;
                this.ShowInTaskbar = false;
            }

            if (_isRepairMode)
            {
                StartRepairProcess();
            }
            else
            {
                StartUpdateProcess();
            }
        }

        /// <summary>
        /// Index 0 is the executable path and is skipped. Options that take a value consume the
        /// next argument with ++i, and only if one exists, so a trailing "--url" with nothing after
        /// it is ignored. Matching ignores case, unknown arguments are skipped, and a repeated
        /// option overwrites the earlier value.
        /// </summary>
        private void ParseCommandLineArgs()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Set before the loop so that a --target argument overrides it.
            _targetDir = UpdateService.ResolveInstallDirectory();

            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].Equals("--repair", StringComparison.OrdinalIgnoreCase))
                {
                    _isRepairMode = true;
                }
                else if (args[i].Equals("--user-scope-done", StringComparison.OrdinalIgnoreCase))
                {
                    _userScopeDone = true;
                }
                else if (args[i].Equals("--pid", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    int.TryParse(args[++i], out _wordPid);
                }
                else if (args[i].Equals("--target", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    _targetDir = args[++i];
                }
                else if (args[i].Equals("--url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    _downloadUrl = args[++i];
                }
                else if (args[i].Equals("--package", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    _packagePath = args[++i];
                }
                else if (args[i].Equals("--sha256", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    _expectedSha256 = args[++i];
                }
                else if (args[i].Equals("--restart-word", StringComparison.OrdinalIgnoreCase))
                {
                    _restartWord = true;
                }
                else if (args[i].Equals("--version", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    _targetVersion = args[++i];
                }
                else if (args[i].Equals("--auto-close", StringComparison.OrdinalIgnoreCase))
                {
                    _autoClose = true;
                }
                else if (args[i].Equals("--silent", StringComparison.OrdinalIgnoreCase))
                {
                    _silent = true;
                    // Silent mode always implies auto-close.
                    _autoClose = true;
                }
            }
        }

        /// <summary>
        /// Chỉ những thao tác buộc phải ghi vào thư mục cài đặt dùng chung trong Program
        /// Files (đăng ký lại DLL, sửa ribbon.xml) mới cần quyền nâng cao.
        /// </summary>
        private bool TryRelaunchElevated()
        {
            // An administrator process can do everything itself, so there is nothing to relaunch.
            if (RepairService.IsAdministrator())
            {
                return false;
            }

            // Only an update that will actually change files can need elevation. That means a URL,
            // a package path, or an interrupted transaction waiting to be recovered.
            bool hasPackageChange = !string.IsNullOrEmpty(_downloadUrl)
                || !string.IsNullOrEmpty(_packagePath);

            if (!hasPackageChange)
            {
                try
                {
                    hasPackageChange = UpdateService.HasPendingTransaction(_targetDir);
                }
                catch (Exception)
                {
                    // A failure while checking for a pending transaction is treated as "no
                    // change", so this process continues without elevating.
                    hasPackageChange = false;
                }
            }

            // Repair defers to RepairService. An update needs admin only when the target directory
            // exists and is not writable; a missing directory never triggers elevation.
            bool needsAdmin = _isRepairMode
                ? RepairService.RequiresAdministrator(_targetDir)
                : hasPackageChange
                    && Directory.Exists(_targetDir)
                    && !UpdateService.CanWriteInstallLocation(_targetDir);
            if (!needsAdmin)
            {
                return false;
            }

            // Phần của tài khoản hiện tại được khắc phục trước, không cần quyền quản trị;
            // sau đó mới nâng quyền cho phần còn lại (_userScopeDone báo cho tiến trình nâng quyền).
            if (_isRepairMode)
            {
                // RunUserScopeRepair returns null on success and an error text otherwise. An
                // exception is turned into the same kind of text.
                string userFixError;
                try
                {
                    userFixError = RepairService.RunUserScopeRepair(_targetDir);
                }
                catch (Exception ex)
                {
                    userFixError = "Chưa khôi phục được phần của tài khoản này: " + ex.Message;
                }
                if (userFixError != null)
                {
                    // Không biết trạng thái thật -> nói đúng, không mời UAC vòng vo.
                    this.Visibility = Visibility.Visible;
                    txtStatus.Text = "Chưa thể khắc phục";
                    txtDetail.Text = userFixError;
                    repairHelp.Visibility = Visibility.Collapsed;
                    btnAction.Content = "Đóng";
                    btnAction.IsEnabled = true;
                    // Returns true without elevating, so the caller starts no repair and the
                    // message stays on screen.
                    return true;
                }
            }

            // Rebuilds the command line for the elevated copy. --restart-word and
            // --user-scope-done are dropped and every other argument is re-quoted. For example,
            // "--url X --restart-word" with target C:\Program Files\App becomes --url X --target
            // "C:\Program Files\App".
            StringBuilder args = new StringBuilder();
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            bool hasTarget = false;
            for (int i = 1; i < commandLineArgs.Length; i++)
            {
                if (commandLineArgs[i].Equals("--restart-word", StringComparison.OrdinalIgnoreCase)
                    || commandLineArgs[i].Equals("--user-scope-done", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (commandLineArgs[i].Equals("--target", StringComparison.OrdinalIgnoreCase))
                {
                    hasTarget = true;
                }
                args.Append(QuoteArgument(commandLineArgs[i])).Append(' ');
            }
            if (!hasTarget)
            {
                // Appends the directory this process resolved, so the elevated copy works on the
                // same install even when no --target was given.
                args.Append("--target ").Append(QuoteArgument(_targetDir)).Append(' ');
            }
            if (_isRepairMode)
            {
                // --repair may be absent when repair was started from BtnRepair_Click rather than
                // from the command line.
                if (!HasArgument(commandLineArgs, "--repair"))
                {
                    args.Append("--repair ");
                }
                // Tells the elevated copy that the per-account part is already done.
                args.Append("--user-scope-done");
            }

            try
            {
                // With UseShellExecute and the "runas" verb, the shell shows the elevation prompt.
                // Process.Start throws Win32Exception when that prompt is declined or the start
                // fails.
                ProcessStartInfo elevated = new ProcessStartInfo(
                    Process.GetCurrentProcess().MainModule.FileName,
                    args.ToString().Trim());
                elevated.UseShellExecute = true;
                elevated.Verb = "runas";
                Process.Start(elevated);
                // The elevated copy takes over, so this window closes right away.
                Close();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Made visible because silent mode or an earlier step may have left the window
                // hidden.
                this.Visibility = Visibility.Visible;
                txtStatus.Text = "Cần quyền quản trị";
                txtDetail.Text = _isRepairMode
                    ? "Đã khôi phục phần cài đặt Word của tài khoản này. V-Format được cài trong "
                        + _targetDir + " (cho mọi tài khoản trên máy) nên phần đăng ký còn lại cần"
                        + " quyền quản trị và chưa được thực hiện."
                    : "V-Format được cài trong " + _targetDir + " (cho mọi tài khoản trên máy) nên"
                        + " cần quyền quản trị để cập nhật. Chưa thay đổi gì. Nếu máy không có quyền"
                        + " này, hãy tải và chạy bộ cài V-Format mới nhất: bộ cài tự cài riêng cho tài"
                        + " khoản của bạn, không cần quyền quản trị.";
                btnRepair.Visibility = Visibility.Collapsed;
                repairHelp.Visibility = Visibility.Collapsed;
                btnAction.Content = "Đóng";
                btnAction.IsEnabled = true;
            }
            // Both outcomes return true, so the caller never also runs the work in this
            // non-elevated process.
            return true;
        }

        /// <summary>
        /// Starts at 1 to skip the executable path, matching ParseCommandLineArgs.
        /// </summary>
        private static bool HasArgument(string[] args, string name)
        {
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Quotes one argument so that Windows command-line splitting returns it unchanged.
        /// Backslashes are literal unless they come right before a quote, so those are doubled.
        /// Trailing backslashes are doubled so they do not escape the closing quote.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // An empty value becomes "" so the argument is not dropped, which would shift the
                // option/value pairs.
                return "\"\"";
            }
            // Values with no space, tab or quote need no quoting and are passed through as is.
            if (value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return value;
            }

            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value)
            {
                // Backslashes are counted rather than written, because how many to emit depends on
                // the character that follows them.
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                {
                    // For a backslash run followed by a quote, each backslash is doubled and one
                    // more escapes the quote. For example, a\"b becomes "a\\\"b".
                    quoted.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    quoted.Append('\\', backslashes);
                }
                quoted.Append(ch);
                backslashes = 0;
            }
            // For example, C:\Program Files\App\ becomes "C:\Program Files\App\\" so the final
            // quote still closes the argument.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Ignored during an active run. When elevation is needed, the repair is handed to
        /// TryRelaunchElevated. The in-process repair runs only when that method reports there is
        /// nothing to relaunch.
        /// </summary>
        private void BtnRepair_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating)
            {
                return;
            }
            if (!RepairService.IsAdministrator() && RepairService.RequiresAdministrator(_targetDir))
            {
                _isRepairMode = true;
                if (TryRelaunchElevated())
                {
                    return;
                }
            }
            StartRepairProcess();
        }

        private void StartRepairProcess()
        {
            // Set before any UI work so that closing is vetoed from this point on.
            _isUpdating = true;
            _cancelRequested = false;
            // Header, buttons and a starting progress of 10% are set before the worker thread
            // begins.
            this.Dispatcher.Invoke(() =>
            {
                txtHeaderTitle.Text = "KHẮC PHỤC SỰ CỐ V-FORMAT 2.3.1";
                txtHeaderSubtitle.Text = "Tự động kiểm tra và khôi phục thanh công cụ Word";
                SetLoading(true);
                btnRepair.Visibility = Visibility.Collapsed;
                repairHelp.Visibility = Visibility.Collapsed;
                btnAction.IsEnabled = false;
                progressBar.Visibility = Visibility.Visible;
                txtStatus.Text = "Đang bắt đầu chẩn đoán và khắc phục...";
                progressBar.Value = 10;
                txtPercent.Text = "10%";
                txtDetail.Text = "Vui lòng chờ...";
                txtError.Text = "";
            });

            // RunFullRepair runs off the UI thread so the window keeps redrawing. Its status
            // callback drives the progress bar through UpdateUI.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                int currentStep = 1;
                string summary;
                bool ok;
                try
                {
                    ok = RepairService.RunFullRepair(_targetDir, status =>
                    {
                        currentStep++;
                        // currentStep starts at 1 and is incremented before use, so the first
                        // status shows 24%, then 36%, 48% and so on. From the seventh status on, 8
                        // × 12 = 96 is capped to 90, leaving 100 for ShowRepairResult.
                        int pct = Math.Min(90, currentStep * 12);
                        UpdateUI("Đang cấu hình lại hệ thống...", pct, status);
                    }, _userScopeDone, out summary);
                }
                catch (Exception ex)
                {
                    ok = false;
                    // An exception is reported like a failed repair, with its message as the
                    // summary.
                    summary = "Khắc phục chưa hoàn tất: " + ex.Message;
                }
                // Checked on the worker thread and passed in, so ShowRepairResult only has to
                // choose labels.
                bool canOpenWord = UpdateService.CanLaunchWordFromThisProcess();
                this.Dispatcher.Invoke(() => ShowRepairResult(ok, summary, canOpenWord));
                if (_autoClose)
                {
                    // The sleep runs on the worker, after ShowRepairResult has cleared
                    // _isUpdating, so this Close is not vetoed.
                    Thread.Sleep(800);
                    this.Dispatcher.Invoke(() => Close());
                }
            });
        }

        /// <summary>
        /// Must run on the UI thread. The button label doubles as state: the "Mở Word" label makes
        /// BtnAction_Click start Word and close, while any other label just closes.
        /// </summary>
        private void ShowRepairResult(bool ok, string summary, bool canOpenWord)
        {
            _isUpdating = false;
            SetLoading(false);
            _isCompleted = true;
            progressBar.Value = 100;
            txtPercent.Text = "100%";
            if (ok)
            {
                txtStatus.Text = "Khắc phục thành công!";
                txtDetail.Text = summary + (canOpenWord
                    ? "\nHãy bấm 'Mở Word' và kiểm tra thẻ V-FORMAT để xác nhận."
                    : "\nHãy bấm 'Đóng', rồi tự mở Word từ menu Start và kiểm tra thẻ V-FORMAT.");
                btnAction.Content = canOpenWord ? "Mở Word" : "Đóng";
                btnAction.Background = new SolidColorBrush(Color.FromRgb(37, 99, 235));
                btnAction.Foreground = Brushes.White;
            }
            else
            {
                txtStatus.Text = "Chưa khắc phục xong";
                txtDetail.Text = summary;
                btnAction.Content = "Đóng";
            }
            btnAction.IsEnabled = true;
        }

        /// <summary>
        /// Called from Window_Loaded and again from BtnAction_Click on retry. The
        /// pending-transaction check lets an interrupted update be finished even when no new
        /// package is given.
        /// </summary>
        private void StartUpdateProcess()
        {
            _cancelRequested = false;

            // Không khóa cập nhật bằng lần đọc WINWORD.EXE đầu tiên. Giao tác
            // dưới đây sẽ chờ mọi Word, mở lại hộp hỏi "Đóng tất cả" nếu cần, và
            // chỉ sau đó mới sao chép hoặc di chuyển tệp.

            // Không có gói nào để cài: chỉ hiện hướng dẫn mở Word.
            if (string.IsNullOrEmpty(_downloadUrl)
                && string.IsNullOrEmpty(_packagePath)
                && !UpdateService.HasPendingTransaction(_targetDir))
            {
                // Nothing is being installed, so _isUpdating stays false and the window can close
                // freely.
                _isUpdating = false;
                this.Dispatcher.Invoke(() =>
                {
                    txtStatus.Text = "Tiện ích tích hợp Microsoft Word";
                    txtPercent.Text = "";
                    progressBar.Visibility = Visibility.Collapsed;
                    txtDetail.Text = "V-Format 2.3.1 hoạt động trực tiếp bên trong Microsoft Word.\n"
                        + "Để sử dụng hoặc cập nhật, vui lòng mở Word và chọn thẻ \"V-Format\".";
                    // The label chosen here selects what BtnAction_Click does.
                    btnAction.Content = UpdateService.CanLaunchWordFromThisProcess() ? "Mở Word" : "Đóng";
                    if (!UpdateService.CanLaunchWordFromThisProcess())
                    {
                        txtDetail.Text += "\nHãy đóng cửa sổ này rồi tự mở Word từ menu Start.";
                    }
                    btnAction.IsEnabled = true;
                    repairHelp.Visibility = Visibility.Visible;
                });
                return;
            }

            // Set on the UI thread before the worker starts, so a close attempt is vetoed right
            // away.
            _isUpdating = true;
            _isCompleted = false;
            btnRepair.IsEnabled = false;
            repairHelp.Visibility = Visibility.Collapsed;

            // Tệp chỉ được thay sau khi SHA-256 khớp.
            SetLoading(true);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The same backup folder is used by BackupFiles, ExtractAndOverwrite and Rollback,
                // and is shown to the user when recovery fails.
                string backupDir = Path.Combine(UpdateService.GetTransactionDirectory(_targetDir), "backup");
                IDisposable updateLock = null;
                string tempPath = null;
                // True only from MarkTransactionPending until CompleteTransaction. A failure
                // inside that window triggers a rollback from the backup.
                bool installed = false;
                // True while the backup is the only good copy. A failure then shows the backup
                // path and offers "Đóng" instead of a retry.
                bool preserveBackup = false;

                try
                {
                    try
                    {
                        // Acquired before waiting for Word and released in the outer finally. This
                        // holds on every exit, including the early return after recovery.
                        updateLock = UpdateService.AcquireUpdateLock(_targetDir);

                        // Enables cancelling and the close-Word-again button, and makes UpdateUI
                        // show waiting text instead of a percentage.
                        _waitingForWord = true;
                        this.Dispatcher.Invoke(() =>
                        {
                            progressBar.IsIndeterminate = true;
                            btnCloseWordAgain.Visibility = Visibility.Visible;
                        });
                        bool wordClosed;
                        try
                        {
                            // The cancel predicate is polled by the service, so a close or a
                            // cancel click during the wait ends it.
                            wordClosed = UpdateService.WaitForAllWordExit(status =>
                                UpdateUI("Đang chờ Word đóng để tiếp tục...", 15, status),
                                () => _cancelRequested,
                                120,
                                _targetDir);
                        }
                        finally
                        {
                            // Reset in a finally so the UI leaves the waiting state even if the
                            // wait throws.
                            _waitingForWord = false;
                            this.Dispatcher.Invoke(() =>
                            {
                                progressBar.IsIndeterminate = false;
                                btnCloseWordAgain.Visibility = Visibility.Collapsed;
                            });
                        }

                        this.Dispatcher.Invoke(() => { btnAction.IsEnabled = false; });
                        // A false result becomes a TimeoutException. The general catch reports it
                        // with a "Thử lại" label, because nothing has been installed yet.
                        if (!wordClosed)
                        {
                            throw new TimeoutException(
                                "Word chưa thoát sau 2 phút. Hãy lưu tài liệu, kiểm tra hộp"
                                + " hỏi lưu và đóng mọi cửa sổ Word, rồi bấm Thử lại. Nếu Word"
                                + " còn chạy nền, hãy khởi động lại máy sau khi đã lưu công việc.");
                        }
                        this.Dispatcher.Invoke(() => { btnAction.IsEnabled = false; });

                        if (UpdateService.HasPendingTransaction(_targetDir))
                        {
                            UpdateUI("Đang phục hồi cập nhật bị gián đoạn...", 20,
                                     "Giữ nguyên bản sao lưu cho đến khi phục hồi hoàn tất.");
                            // Set around recovery so that, if it throws, the failure message
                            // points to the backup and no retry is offered.
                            preserveBackup = true;
                            UpdateService.RecoverPendingTransaction(_targetDir);
                            preserveBackup = false;
                            // With no new package, recovery was the whole job. The return still
                            // runs the outer finally, which releases the lock.
                            if (string.IsNullOrEmpty(_downloadUrl) && string.IsNullOrEmpty(_packagePath))
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    _isUpdating = false;
                                    _isCompleted = true;
                                    txtStatus.Text = "Đã phục hồi cập nhật bị gián đoạn.";
                                    txtDetail.Text = "Bạn có thể mở Word và kiểm tra cập nhật lại.";
                                    btnAction.Content = UpdateService.CanLaunchWordFromThisProcess() ? "Mở Word" : "Đóng";
                                    if (!UpdateService.CanLaunchWordFromThisProcess())
                                    {
                                        txtDetail.Text += "\nHãy đóng cửa sổ này rồi tự mở Word từ menu Start.";
                                    }
                                    btnAction.IsEnabled = true;
                                });
                                if (_autoClose)
                                {
                                    Thread.Sleep(800);
                                    this.Dispatcher.Invoke(() => Close());
                                }
                                return;
                            }
                        }

                        string packagePath = _packagePath;
                        // A given package path is used only if the file exists; otherwise the URL
                        // is required.
                        if (string.IsNullOrEmpty(packagePath) || !File.Exists(packagePath))
                        {
                            if (string.IsNullOrEmpty(_downloadUrl))
                            {
                                throw new Exception("Không tìm thấy đường dẫn gói cập nhật hoặc địa chỉ tải về.");
                            }

                            // A unique name in the temp folder, deleted in the outer finally
                            // whether the update succeeds or fails.
                            tempPath = Path.Combine(Path.GetTempPath(), "MelleRix_Update_" + Guid.NewGuid().ToString("N") + ".zip");
                            UpdateUI("Đang kết nối máy chủ tải bản cập nhật...", 25, "Đang tải: " + _downloadUrl);

                            // Marks the download phase, the second phase in which cancelling is
                            // honoured. The action button is enabled so it can be used to cancel.
                            _downloading = true;
                            this.Dispatcher.Invoke(() => btnAction.IsEnabled = true);
                            try
                            {
                                UpdateService.DownloadPackage(_downloadUrl, tempPath, (pct, received, total) =>
                                {
                                    double mbReceived = received / 1048576.0;
                                    double mbTotal = total / 1048576.0;
                                    string detailStr = total > 0
                                        ? $"{mbReceived:F1} MB / {mbTotal:F1} MB"
                                        : $"Đã tải {mbReceived:F1} MB...";
                                    // Download progress is mapped onto 25–70%. For example, pct 50
                                    // gives 25 + (int)22.5 = 47, and pct 100 gives 70.
                                    int displayPct = 25 + (int)(pct * 0.45);
                                    UpdateUI("Đang tải bản cập nhật mới...", displayPct, detailStr);
                                }, () => _cancelRequested, 600, 60);
                            }
                            finally
                            {
                                _downloading = false;
                                this.Dispatcher.Invoke(() => btnAction.IsEnabled = false);
                            }
                            packagePath = tempPath;
                        }

                        // Checked after the package is obtained but before any backup or write, so
                        // a missing or wrong hash leaves the install untouched.
                        if (string.IsNullOrWhiteSpace(_expectedSha256))
                        {
                            throw new System.Security.SecurityException(
                                "Bản cập nhật không có mã xác thực SHA-256. Quá trình đã"
                                + " dừng để bảo vệ máy tính.");
                        }
                        UpdateUI("Đang kiểm tra tính toàn vẹn SHA-256...", 71, "Xác thực gói cập nhật an toàn...");
                        if (!UpdateService.VerifyChecksum(packagePath, _expectedSha256))
                        {
                            throw new System.Security.SecurityException("Mã băm SHA-256 của gói cập nhật không khớp với máy chủ! Tệp tin có thể đã bị can thiệp hoặc lỗi đường truyền.");
                        }
                        // The last point at which cancelling leaves the install unchanged. From
                        // here on no phase sets _cancelRequested.
                        if (_cancelRequested)
                        {
                            throw new OperationCanceledException();
                        }

                        UpdateUI("Đang sao lưu tệp phiên bản hiện tại...", 72, "Sao lưu an toàn...");
                        // Runs before the transaction is marked pending, so a rollback always has
                        // a complete copy to restore.
                        UpdateService.BackupFiles(_targetDir, backupDir);
                        // Sao lưu riêng 2 tệp mẫu của người dùng trong %APPDATA%\MelleRix trước khi cài đặt.
                        try
                        {
                            string appData = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelleRix");
                            if (Directory.Exists(appData))
                            {
                                // Each copy overwrites the previous one, so only the most recent
                                // pre-update copy of each file is kept.
                                foreach (string f in new[] { "mellerix_presets.json", "user_presets.json" })
                                {
                                    string src = Path.Combine(appData, f);
                                    if (File.Exists(src))
                                    {
                                        // The copies sit next to the originals in
                                        // %APPDATA%\MelleRix, and any failure is ignored so it
                                        // never blocks the update.
                                        File.Copy(src, src + ".pre_update_bak", true);
                                    }
                                }
                            }
                        }
                        catch { }

                        UpdateUI("Đang cài đặt phiên bản mới...", 80, "Đang trích xuất dữ liệu...");
                        // Marked pending before extraction so an interrupted install is found by
                        // HasPendingTransaction on the next run. installed is set right after so a
                        // failure here is rolled back.
                        UpdateService.MarkTransactionPending(_targetDir);
                        installed = true;
                        string pkg = packagePath;
                        string target = _targetDir;
                        string expectedHash = _expectedSha256;
                        UpdateService.ExtractAndOverwrite(pkg, target, expectedHash, status =>
                        {
                            UpdateUI("Đang ghi đè các tập tin mới...", 90, status);
                        }, backupDir);
                        // Cleared before the optional Word restart, so a later problem cannot roll
                        // back a finished install. Errors from RestartWord are ignored.
                        UpdateService.CompleteTransaction(_targetDir);
                        installed = false;

                        if (_restartWord)
                        {
                            UpdateUI("Đang khởi động lại Microsoft Word...", 98, "Hoàn tất!");
                            Thread.Sleep(800);
                            try { UpdateService.RestartWord(); } catch { }
                        }

                        this.Dispatcher.Invoke(() =>
                        {
                            _isCompleted = true;
                            _isUpdating = false;
                            txtStatus.Text = "Cập nhật thành công phiên bản mới!";
                            txtPercent.Text = "100%";
                            progressBar.Value = 100;
                            // Hiện đúng tên phiên bản đã cập nhật: lấy từ --version, không có thì
                            // đọc lại từ version.json vừa ghi xong.
                            if (string.IsNullOrWhiteSpace(_targetVersion))
                            {
                                try
                                {
                                    string verFile = Path.Combine(_targetDir, "version.json");
                                    if (File.Exists(verFile))
                                    {
                                        string versionJson = File.ReadAllText(verFile);
                                        // Takes the first "version" string value in the file. For
                                        // example, {"version": " 1.2 "} yields 1.2 after Trim.
                                        var mm = System.Text.RegularExpressions.Regex.Match(versionJson,
                                            "\"version\"\\s*:\\s*\"([^\"]+)\"");
                                        if (mm.Success) _targetVersion = mm.Groups[1].Value.Trim();
                                    }
                                }
                                catch { }
                            }
                            // When no version is known, the suffix is empty and the message shows
                            // no number.
                            string verSuffix = string.IsNullOrWhiteSpace(_targetVersion) ? "" : " " + _targetVersion.Trim();
                            txtDetail.Text = $"V-Format{verSuffix} đã được cập nhật hoàn tất.";
                            btnAction.Content = "Đóng";
                            btnAction.IsEnabled = true;
                        });

                        if (_autoClose)
                        {
                            // Runs after _isUpdating was cleared on the UI thread, so the Closing
                            // handler lets it through.
                            Thread.Sleep(800);
                            this.Dispatcher.Invoke(() => Close());
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            _isUpdating = false;
                            txtStatus.Text = "Đã hủy cập nhật.";
                            txtDetail.Text = "Chưa thay đổi tệp cài đặt. Bấm Thử lại để tiếp tục khi đã sẵn sàng.";
                            txtError.Text = "";
                            // This label makes BtnAction_Click call StartUpdateProcess again.
                            btnAction.Content = "Thử lại";
                            btnAction.IsEnabled = true;
                        });
                    }
                    catch (Exception ex)
                    {
                        // The default text depends on whether a recovery of an earlier transaction
                        // was under way when the failure happened.
                        string recoveryDetail = preserveBackup
                            ? "Chưa phục hồi được lần cập nhật trước. Bản sao lưu: " + backupDir
                            : "Chưa thực hiện cài đặt bản cập nhật.";
                        if (installed)
                        {
                            try
                            {
                                // The rollback restores from the backup. CompleteTransaction then
                                // clears the pending mark. If the rollback throws, the mark stays,
                                // so a later run still sees a pending transaction.
                                UpdateService.Rollback(backupDir, _targetDir);
                                UpdateService.CompleteTransaction(_targetDir);
                                recoveryDetail = "Đã khôi phục các tệp phiên bản trước.";
                            }
                            catch (Exception rollbackEx)
                            {
                                preserveBackup = true;
                                recoveryDetail = "Khôi phục chưa hoàn tất. Bản sao lưu: " + backupDir
                                    + "\n" + rollbackEx.Message;
                            }
                        }
                        this.Dispatcher.Invoke(() =>
                        {
                            _isUpdating = false;
                            if (_silent)
                            {
                                // A silent run that fails shows its window so the error is not
                                // lost.
                                this.Visibility = Visibility.Visible;
                                this.ShowInTaskbar = true;
                            }
                            txtStatus.Text = "Quá trình cập nhật thất bại!";
                            txtError.Text = "Lỗi: " + ex.Message;
                            txtDetail.Text = recoveryDetail;
                            // Retry is offered only when the backup is not the last good copy.
                            btnAction.Content = preserveBackup ? "Đóng" : "Thử lại";
                            btnAction.IsEnabled = true;
                        });
                    }
                }
                finally
                {
                    // Runs on every exit from the worker: success, cancel, failure or the early
                    // return. The temp package is removed and the lock released.
                    if (!string.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
                    {
                        try { File.Delete(tempPath); } catch { }
                    }
                    if (updateLock != null)
                    {
                        updateLock.Dispose();
                    }
                    this.Dispatcher.Invoke(() =>
                    {
                        SetLoading(false);
                        // The repair button is usable again once the update no longer holds the
                        // install.
                        btnRepair.IsEnabled = true;
                        repairHelp.Visibility = Visibility.Visible;
                    });
                }
            });
        }

        /// <summary>
        /// Safe to call from the worker. Dispatcher.Invoke is synchronous, so the worker waits
        /// until the window has been updated.
        /// </summary>
        private void UpdateUI(string status, int percent, string detail)
        {
            this.Dispatcher.Invoke(() =>
            {
                txtStatus.Text = status;
                progressBar.Value = percent;
                // Reads _waitingForWord when the UI runs, so calls made during the wait show
                // waiting text instead of 15%.
                txtPercent.Text = _waitingForWord ? "Đang chờ" : $"{percent}%";
                txtDetail.Text = detail;
            });
        }

        /// <summary>
        /// Acts on the button label, in order. A retry label while idle restarts the update. The
        /// open-Word label starts Word and closes. During a run it asks for confirmation before
        /// cancelling. Otherwise it closes.
        /// </summary>
        private void BtnAction_Click(object sender, RoutedEventArgs e)
        {
            if (!_isUpdating && btnAction.Content != null && btnAction.Content.ToString() == "Thử lại")
            {
                // The flag and error are cleared and the label set to "Hủy bỏ" before restarting,
                // so the same button now acts as cancel.
                _cancelRequested = false;
                txtError.Text = "";
                btnAction.Content = "Hủy bỏ";
                StartUpdateProcess();
                return;
            }

            if (btnAction.Content != null && btnAction.Content.ToString() == "Mở Word")
            {
                try
                {
                    // Word is started only when this process is allowed to; start errors are
                    // ignored and the window closes either way.
                    if (UpdateService.CanLaunchWordFromThisProcess())
                    {
                        Process.Start("winword.exe");
                    }
                }
                catch { }
                Close();
                return;
            }

            if (_isUpdating)
            {
                MessageBoxResult res = MessageBox.Show("Quá trình cập nhật đang diễn ra. Bạn có chắc chắn muốn hủy không?", "Xác nhận", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res == MessageBoxResult.Yes)
                {
                    // Confirming only records the request in the Word-wait and download phases. In
                    // other update phases the run continues.
                    if (_waitingForWord || _downloading)
                    {
                        _cancelRequested = true;
                    }
                    else if (_isRepairMode)
                    {
                        Close();
                    }
                }
            }
            else
            {
                Close();
            }
        }
    }
}
