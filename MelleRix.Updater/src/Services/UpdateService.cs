/*
 * Prepares, applies and undoes add-in updates beside a running Word installation. Word windows in
 * the current session are asked to close, and their processes are polled until they exit or the
 * installed files are no longer held. A state directory next to the install folder holds a lock
 * file, "pending" and "committed" markers, a backup folder and an append-only journal, all written
 * with flushes to disk. The package is downloaded over HTTPS with total and stall deadlines,
 * checked against a SHA-256 value, and extracted entry by entry after a path check of the whole
 * archive. A later run rolls back from the journal when a pending update was never committed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using MelleRix.Core.Common;
namespace MelleRix.Updater.Services
{
    public static class UpdateService
    {
        /// <summary>
        /// Win32 WM_CLOSE message value. Posting it asks a window to close as if its close button
        /// was pressed, so Word may still show a save prompt instead of exiting.
        /// </summary>
        private const uint WmClose = 0x0010;
        /// <summary>
        /// Signature of the EnumWindows callback: returning true continues enumeration, false stops
        /// it early.
        /// </summary>
        private delegate bool EnumWindowCallback(IntPtr window, IntPtr parameter);
        /// <summary>
        /// Enumerates every top-level window on the current desktop and calls the callback once per
        /// window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowCallback callback, IntPtr parameter);
        /// <summary>
        /// Writes the owning process id to the out parameter. Process-id checks here compare that
        /// value with a .NET Process.Id.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(
            IntPtr window,
            out uint processId);
        /// <summary>
        /// Unicode so the StringBuilder receives wide characters; the length passed is the buffer
        /// capacity, and longer class names are truncated to it.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(
            IntPtr window,
            StringBuilder name,
            int length);
        /// <summary>
        /// Queues a message without waiting for it to be handled, so a Word window blocked in a
        /// dialog cannot stall the updater.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PostMessage(
            IntPtr window,
            uint message,
            IntPtr wParam,
            IntPtr lParam);
        /// <summary>
        /// True only when the window has the visible style; a background Word process with hidden
        /// windows gives false for all of them.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);
        /// <summary>
        /// Scans all top-level windows and posts WM_CLOSE to each one owned by processId whose
        /// class name is OpusApp, ignoring the results. It does not wait for the windows to close;
        /// callers poll separately for the process to exit.
        /// </summary>
        private static void RequestWordWindowsClose(int processId)
        {
            EnumWindows((window, parameter) =>
            {
                uint ownerProcessId;
                GetWindowThreadProcessId(window, out ownerProcessId);
                // The out value is unsigned while Process.Id is int, hence the cast before
                // comparing.
                if ((int)ownerProcessId != processId)
                {
                    // Returning true keeps enumerating, so every window of the target process is
                    // reached, not just the first.
                    return true;
                }
                StringBuilder className = new StringBuilder(256);
                GetClassName(window, className, className.Capacity);
                if (className.ToString().Equals(
                    "OpusApp",
                    StringComparison.OrdinalIgnoreCase))
                {
                    PostMessage(
                        window,
                        WmClose,
                        IntPtr.Zero,
                        IntPtr.Zero);
                }
                return true;
            }, IntPtr.Zero);
        }
        /// <summary>
        /// Posts the close request again to every WINWORD process in this updater's session.
        /// Processes in other logon sessions are left alone. Each call re-posts to all matching
        /// windows, so it can be called repeatedly while Word is still showing prompts.
        /// </summary>
        public static void RequestWordCloseAgain()
        {
            int currentSession;
            using (Process current = Process.GetCurrentProcess())
            {
                currentSession = current.SessionId;
            }

            // GetProcessesByName returns fresh Process objects on each call; the using block
            // disposes each one whether or not it is skipped.
            foreach (Process word in Process.GetProcessesByName("WINWORD"))
            {
                using (word)
                {
                    try
                    {
                        // Reading SessionId of a process that has just exited throws
                        // InvalidOperationException, which the catch below absorbs.
                        if (word.SessionId != currentSession)
                        {
                            continue;
                        }
                        RequestWordWindowsClose(word.Id);
                    }
                    catch (InvalidOperationException)
                    {
                        // Word already exited while the search was in progress.
                    }
                }
            }
        }
        /// <summary>
        /// Returns true when the process owns at least one visible OpusApp window. Invisible
        /// windows are skipped before their class name is read.
        /// </summary>
        private static bool HasVisibleWordWindow(int processId)
        {
            bool found = false;
            EnumWindows((window, parameter) =>
            {
                uint ownerProcessId;
                GetWindowThreadProcessId(window, out ownerProcessId);
                if ((int)ownerProcessId == processId && IsWindowVisible(window))
                {
                    StringBuilder className = new StringBuilder(256);
                    GetClassName(window, className, className.Capacity);
                    if (className.ToString().Equals(
                        "OpusApp",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                    }
                }
                // Returning !found stops EnumWindows at the first match. The false return value of
                // EnumWindows that results is ignored, because found already holds the answer.
                return !found;
            }, IntPtr.Zero);
            return found;
        }
        /// <summary>
        /// Checks whether any non-dynamic assembly in this AppDomain was loaded from the given
        /// file. Full paths are compared case-insensitively, so "C:\x\A.dll" and "c:\X\a.dll"
        /// match.
        /// </summary>
        private static bool IsLoadedByThisProcess(string path)
        {
            string full = Path.GetFullPath(path);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Dynamic assemblies and those with no Location have no file on disk to compare,
                // so they are skipped.
                if (assembly.IsDynamic || string.IsNullOrEmpty(assembly.Location)) continue;
                if (string.Equals(Path.GetFullPath(assembly.Location), full, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true when each of the six listed files is either absent or can be opened
        /// exclusively for read and write. Files this updater has loaded itself are skipped, since
        /// its own handles would otherwise block the open. The first IOException or
        /// UnauthorizedAccessException returns false. A file opened read-only by another program,
        /// or a read-only file attribute, also counts as held.
        /// </summary>
        internal static bool IsInstallPayloadReleased(string targetDir)
        {
            string[] requiredFiles =
            {
                "MelleRix.Addin.dll",
                "MelleRix.Core.dll",
                "MelleRix.WordEngine.dll",
                "MelleRix.License.dll",
                "MelleRix.UI.dll",
                "MelleRix.Updater.exe"
            };
            foreach (string name in requiredFiles)
            {
                string filePath = Path.Combine(targetDir, name);
                // Files mapped by this updater process itself are not held by Word.
                if (File.Exists(filePath) && !IsLoadedByThisProcess(filePath))
                {
                    try
                    {
                        // FileShare.None fails if any other handle to the file is open. The stream
                        // is disposed at once and nothing is written.
                        using (new FileStream(
                            filePath,
                            FileMode.Open,
                            FileAccess.ReadWrite,
                            FileShare.None))
                        {
                            // If this exclusive open is denied, some process
                            // still holds the installed file.
                        }
                    }
                    catch (IOException)
                    {
                        return false;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Waits until no live WINWORD process remains in this session, or, when targetDir is
        /// given, until none has a visible Word window and the install files are released. That
        /// lets an update go on while Word lingers in the background without holding files. Each
        /// poll posts a close once to each newly seen process, so requestClose is a no-op returning
        /// true. Returns false on timeout, 120 seconds by default, and throws
        /// OperationCanceledException on cancellation.
        /// </summary>
        public static bool WaitForAllWordExit(
            Action<string> onStatus,
            Func<bool> isCancelled,
            int timeoutSeconds = 120,
            string targetDir = null)
        {
            int session;
            using (Process current = Process.GetCurrentProcess())
            {
                session = current.SessionId;
            }
            // Lives across polls in the closure, so each process id gets one close request for the
            // whole wait instead of one every 500 ms.
            HashSet<int> requested = new HashSet<int>();
            return WaitForWordExit(() =>
            {
                bool sessionHasWord = false;
                bool visibleWindow = false;
                foreach (Process word in Process.GetProcessesByName("WINWORD"))
                {
                    using (word)
                    {
                        try
                        {
                            // Processes from other sessions, and ones that exited after the
                            // snapshot, count neither as present nor as having windows.
                            if (word.SessionId != session || word.HasExited) continue;
                            sessionHasWord = true;
                            // |= keeps the flag true once any process in the session shows a
                            // visible Word window during this poll.
                            visibleWindow |= HasVisibleWordWindow(word.Id);
                            // Ask each newly seen Word process to close once.
                            if (requested.Add(word.Id)) RequestWordWindowsClose(word.Id);
                        }
                        catch (InvalidOperationException)
                        {
                            // The process exited between discovery and polling.
                        }
                    }
                }
                // Example: one hidden Word process remains, targetDir is set, and all six files
                // open exclusively. sessionHasWord is true, but the second clause is true, so the
                // wait ends successfully.
                return !sessionHasWord || (targetDir != null && !visibleWindow && IsInstallPayloadReleased(targetDir));
            },
            () => true,
            () => Thread.Sleep(500),
            timeoutSeconds,
            onStatus,
            isCancelled);
        }

        /// <summary>
        /// Derives the state directory as a sibling of the install folder. For example,
        /// "C:\Apps\Tool\" becomes "C:\Apps\Tool.update-state". A drive root is rejected: "C:\"
        /// trims to "C:", which equals its trimmed root, and it would otherwise yield
        /// "C:.update-state".
        /// </summary>
        public static string GetTransactionDirectory(string targetDir)
        {
            string fullTarget = Path.GetFullPath(targetDir).TrimEnd('\\', '/');
            if (string.Equals(fullTarget, Path.GetPathRoot(fullTarget).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                throw new IOException("Thư mục cài đặt không hợp lệ.");
            return fullTarget + ".update-state";
        }

        /// <summary>
        /// Walks from the path up to its root. Any existing item with the ReparsePoint attribute
        /// throws SecurityException. Items that do not exist yet are skipped, so this can be called
        /// before creating a path. It checks the path only at the moment of the call.
        /// </summary>
        private static void RejectLinks(string path)
        {
            // Reject the requested item and each existing ancestor. NTFS
            // junctions and symlinks can therefore not redirect the updater's
            // transaction, package, backup, or replaced files.
            string fullPath = Path.GetFullPath(path);
            // GetDirectoryName returns null at the root, which ends the loop.
            while (!string.IsNullOrEmpty(fullPath))
            {
                if (Directory.Exists(fullPath) || File.Exists(fullPath))
                {
                    var attributes = File.GetAttributes(fullPath);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new SecurityException(
                            "Không cập nhật qua liên kết thư mục/tệp.");
                }
                fullPath = Path.GetDirectoryName(fullPath);
            }
        }

        /// <summary>
        /// Returns the open lock file itself; disposing it releases the lock. The targetDir and
        /// stateDir checks run before the directory is created, and the lock path is checked after.
        /// FileMode.OpenOrCreate reuses a leftover lock file, whose content is never read. A second
        /// updater's exclusive open then fails and gets the rewrapped message.
        /// </summary>
        public static IDisposable AcquireUpdateLock(string targetDir)
        {
            string stateDir = GetTransactionDirectory(targetDir);
            RejectLinks(targetDir);
            RejectLinks(stateDir);
            Directory.CreateDirectory(stateDir);
            string lockPath = Path.Combine(stateDir, "update.lock");
            RejectLinks(lockPath);
            try
            {
                return new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException ex)
            {
                // Every IOException from the open, not only a sharing violation, is reported with
                // the "another update is running" message; the original is kept as the inner
                // exception.
                throw new IOException(
                    "Một tiến trình cập nhật khác đang chạy. Hãy chờ rồi thử lại.",
                    ex);
            }
        }

        /// <summary>
        /// Only the existence of the marker is checked; its content is never read.
        /// </summary>
        public static bool HasPendingTransaction(string targetDir)
        {
            return File.Exists(Path.Combine(GetTransactionDirectory(targetDir), "pending"));
        }

        /// <summary>
        /// Creates or appends, then calls Flush(true), which asks the OS to write its buffers to
        /// disk before returning. A marker or journal line written here therefore survives a crash
        /// right after the call. FileShare.Read lets other readers open the file meanwhile.
        /// </summary>
        private static void WriteDurable(
            string path,
            string value,
            bool append)
        {
            RejectLinks(path);
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            using (FileStream stream = new FileStream(
                path,
                append ? FileMode.Append : FileMode.Create,
                FileAccess.Write,
                FileShare.Read))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        /// <summary>
        /// The order matters. The old committed marker is removed and the journal truncated before
        /// "pending" is written last. Whenever "pending" exists, "committed" is therefore absent
        /// until CompleteTransaction runs, and recovery rolls back. An existing pending marker
        /// refuses a new transaction, so an earlier failed update must be recovered first.
        /// </summary>
        public static void MarkTransactionPending(string targetDir)
        {
            string stateDir = GetTransactionDirectory(targetDir);
            RejectLinks(stateDir);
            if (HasPendingTransaction(targetDir))
                throw new IOException("Còn cập nhật chưa phục hồi.");
            // File.Delete does not throw when the file is missing, so a first run with no earlier
            // markers passes.
            File.Delete(Path.Combine(stateDir, "committed"));
            WriteDurable(Path.Combine(stateDir, "backup.journal"), "", false);
            WriteDurable(Path.Combine(stateDir, "pending"), "pending", false);
        }

        /// <summary>
        /// "committed" is made durable before "pending" is removed. A crash between the two leaves
        /// both files, which RecoverPendingTransaction treats as a finished update and only clears
        /// "pending".
        /// </summary>
        public static void CompleteTransaction(string targetDir)
        {
            string stateDir = GetTransactionDirectory(targetDir);
            // Once the commit marker is durable, the candidate payload is the
            // one accepted by this installer process.
            WriteDurable(Path.Combine(stateDir, "committed"), "complete", false);
            File.Delete(Path.Combine(stateDir, "pending"));
        }

        /// <summary>
        /// Returns false when nothing is pending. Otherwise it rolls back from stateDir\backup
        /// unless the committed marker holds exactly "complete", then clears "pending" and returns
        /// true. If Rollback throws, or the backup folder does not exist, the exception escapes
        /// before the delete, so "pending" stays and recovery runs again next time.
        /// </summary>
        public static bool RecoverPendingTransaction(string targetDir)
        {
            string stateDir = GetTransactionDirectory(targetDir);
            RejectLinks(stateDir);
            RejectLinks(targetDir);
            if (!HasPendingTransaction(targetDir)) return false;
            string committed = Path.Combine(stateDir, "committed");
            if (!File.Exists(committed) ||
                File.ReadAllText(committed) != "complete")
            {
                Rollback(Path.Combine(stateDir, "backup"), targetDir);
            }
            File.Delete(Path.Combine(stateDir, "pending"));
            return true;
        }

        /// <summary>
        /// Lazily yields every file under the directory: a folder's own files first, then each
        /// subfolder recursively. Each yielded file and each visited directory is checked for links
        /// first. Because it is an iterator, the checks only happen as far as the caller
        /// enumerates.
        /// </summary>
        private static IEnumerable<string> SafeFiles(string directory)
        {
            RejectLinks(directory);
            foreach (string file in Directory.GetFiles(directory))
            {
                RejectLinks(file);
                yield return file;
            }
            foreach (string child in Directory.GetDirectories(directory))
            {
                foreach (string file in SafeFiles(child))
                {
                    yield return file;
                }
            }
        }
        /// <summary>
        /// Per-user install location, e.g. %LOCALAPPDATA%\Programs\MelleRix.
        /// </summary>
        public static string GetDefaultInstallDirectory()
        {
            string local = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, "Programs", "MelleRix");
        }

        /// <summary>
        /// Prefers the folder this executable runs from when it holds the add-in dll. Otherwise it
        /// uses the machine-wide directory reported by ComRegistrationInfo, and finally the
        /// per-user default. Any exception while checking the running folder just moves on to the
        /// next choice.
        /// </summary>
        public static string ResolveInstallDirectory()
        {
            try
            {
                string current = Path.GetFullPath(
                    AppDomain.CurrentDomain.BaseDirectory)
                    .TrimEnd('\\', '/');
                if (File.Exists(Path.Combine(current, "MelleRix.Addin.dll")))
                {
                    return current;
                }
            }
            catch
            {
            }

            string machine = ComRegistrationInfo.GetMachineInstallDirectory();
            if (!string.IsNullOrEmpty(machine)) return machine;
            return GetDefaultInstallDirectory();
        }

        /// <summary>
        /// Probes write access by creating a uniquely named file, deleted on close, in the target
        /// folder and then its parent, each only if it exists. The parent matters because the
        /// transaction directory is created next to the target. With neither folder present,
        /// nothing is probed and true is returned. Access or security errors return false; any
        /// other IOException is treated as writable.
        /// </summary>
        public static bool CanWriteInstallLocation(string targetDir)
        {
            try
            {
                string full = Path.GetFullPath(targetDir).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                string parent = Path.GetDirectoryName(full);
                string[] ancestors = { full, parent };
                foreach (string candidate in ancestors)
                {
                    if (string.IsNullOrEmpty(candidate) ||
                        !Directory.Exists(candidate))
                    {
                        continue;
                    }
                    string probe = Path.Combine(
                        candidate,
                        ".mellerix-write-test-" + Guid.NewGuid().ToString("N"));
                    // CreateNew with a random name cannot reuse an existing file. DeleteOnClose
                    // removes the probe when the empty using block disposes the stream.
                    using (new FileStream(
                        probe,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        1,
                        FileOptions.DeleteOnClose))
                    {
                    }
                }
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (SecurityException)
            {
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }
        /// <summary>
        /// Closes one specific Word process. A pid of zero or less, a process that is already gone,
        /// or one that has exited returns true. A process not named WINWORD gets no message and
        /// returns false. Otherwise its OpusApp windows are asked to close once, and the process is
        /// polled every 500 ms for up to timeoutSeconds. Cancellation is rethrown, and any other
        /// failure is reported through onStatus and returns false.
        /// </summary>
        public static bool CloseAndReleaseWord(
            int pid,
            int timeoutSeconds = 15,
            Action<string> onStatus = null,
            Func<bool> isCancelled = null)
        {
            if (pid <= 0)
                return true;
            try
            {
                Func<bool> hasExited = null;
                using (Process proc = Process.GetProcessById(pid))
                {
                    if (proc.HasExited)
                        return true;
                    if (!string.Equals(
                        proc.ProcessName,
                        "WINWORD",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        if (onStatus != null) onStatus("Tiến trình được chỉ định không phải Microsoft Word; không thực hiện đóng.");
                        return false;
                    }

                    // Refresh discards cached process information before each HasExited check. The
                    // closure captures proc, so it is valid only while the using block is open,
                    // which covers the whole WaitForWordExit call.
                    hasExited = () =>
                    {
                        proc.Refresh();
                        return proc.HasExited;
                    };

                    return WaitForWordExit(
                        hasExited,
                        () =>
                        {
                            // Sent once, before polling starts; WaitForWordExit never calls
                            // requestClose again and ignores its result.
                            RequestWordWindowsClose(pid);
                            return true;
                        },
                        () => System.Threading.Thread.Sleep(500),
                        timeoutSeconds,
                        onStatus,
                        isCancelled);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ArgumentException)
            {
                // Process ID no longer exists, meaning it's closed!
                return true;
            }
            catch (Exception ex)
            {
                if (onStatus != null) onStatus("Lỗi đóng Word: " + ex.Message);
                return false;
            }
        }

        // Deterministic core of CloseAndReleaseWord: poll until the process
        // exits, requesting one graceful close up front.
        internal static bool WaitForWordExit(
            Func<bool> hasExited,
            Func<bool> requestClose,
            Action waitTick,
            int timeoutSeconds,
            Action<string> onStatus,
            Func<bool> isCancelled)
        {
            // Cancellation is checked before anything else, on every loop pass, and again after
            // exit, so a cancel during the final tick wins over success. timeoutSeconds of zero or
            // less waits without limit.
            if (isCancelled != null && isCancelled())
                throw new OperationCanceledException();
            if (hasExited())
                return true;
            if (onStatus != null)
                onStatus(
                    "Hãy lưu tài liệu và đóng tất cả cửa sổ Word. "
                    + "Cập nhật sẽ tự tiếp tục khi Word đã thoát.");
            requestClose();
            // The elapsed time takes the larger of the tick count times 500 and the stopwatch. A
            // waitTick that returns at once still advances 500 ms per pass, and a slow tick is
            // measured by real time. Example with timeoutSeconds 2: checks at 0, 500, 1000 and
            // 1500 continue, and at 2000 the method returns false.
            Stopwatch timer = Stopwatch.StartNew();
            long elapsedMilliseconds = 0;
            long announcedSecond = 0;
            while (!hasExited())
            {
                if (isCancelled != null && isCancelled())
                    throw new OperationCanceledException();
                if (timeoutSeconds > 0 &&
                    elapsedMilliseconds >= timeoutSeconds * 1000L)
                {
                    return false;
                }
                waitTick();
                elapsedMilliseconds = Math.Max(
                    elapsedMilliseconds + 500,
                    timer.ElapsedMilliseconds);
                // A status message is sent once per whole second reached. After the first tick,
                // 500 ms gives second 0 and no message; at 1000 ms second 1 is announced.
                long currentSecond = elapsedMilliseconds / 1000L;
                if (onStatus != null && currentSecond > announcedSecond)
                {
                    announcedSecond = currentSecond;
                    onStatus(WordWaitStatus(currentSecond));
                }
            }
            if (isCancelled != null && isCancelled())
                throw new OperationCanceledException();
            return true;
        }

        /// <summary>
        /// Builds the periodic wait message. Below 30 seconds it is a plain reminder with the
        /// count; from 30 seconds on it adds hints about a save prompt and Word running in the
        /// background. For example, 29 gives the short text and 30 the long one.
        /// </summary>
        internal static string WordWaitStatus(long seconds)
        {
            if (seconds >= 30)
                return "Đã chờ " + seconds + " giây. Kiểm tra hộp hỏi lưu "
                    + "tài liệu trong Word; nếu đã đóng, bấm Yêu cầu đóng lại. "
                    + "Word có thể còn chạy nền.";
            return "Hãy lưu tài liệu và đóng tất cả cửa sổ Word. Đã chờ "
                + seconds + " giây.";
        }

        /// <summary>
        /// Downloads the package file to destinationZip. The URL must be absolute HTTPS on the one
        /// allowed host, on port 443, with no user info and no fragment. The progress handler
        /// records when the byte count last grew, which drives stall detection. Completion is
        /// signalled through an event that is waited on with deadlines. Cancellation is reported
        /// before any download error.
        /// </summary>
        public static void DownloadPackage(
            string url,
            string destinationZip,
            Action<int, long, long> onProgress = null,
            Func<bool> isCancelled = null,
            int timeoutSeconds = 600,
            int stallSeconds = 60)
        {
            // Both limits must be positive; zero or negative values are rejected before any
            // network or file work.
            if (timeoutSeconds <= 0 || stallSeconds <= 0)
                throw new ArgumentOutOfRangeException("timeoutSeconds");
            if (isCancelled != null && isCancelled())
                throw new OperationCanceledException();
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri update)
                || update.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(update.UserInfo)
                || !update.Host.Equals(
                    "brivinex.com",
                    StringComparison.OrdinalIgnoreCase)
                || update.Port != 443
                || !string.IsNullOrEmpty(update.Fragment))
            {
                throw new SecurityException(
                    "Gói cập nhật chỉ được tải từ máy chủ HTTPS chính thức "
                    + "brivinex.com trên cổng 443.");
            }
            // A process-wide ServicePointManager setting, so it also applies to other connections
            // this process makes later.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string dir = Path.GetDirectoryName(destinationZip);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            using (WebClient client = new HttpsDownloadClient())
            {
                client.Headers.Add(HttpRequestHeader.UserAgent,
                    "V-Format/2.3.1 Updater");
                Stopwatch timer = Stopwatch.StartNew();
                long lastProgress = 0;
                long lastBytes = 0;
                // Progress events can arrive on another thread, hence the Interlocked reads and
                // writes. The timestamp moves only when the byte count grows, so repeated events
                // with the same count do not reset the stall clock.
                client.DownloadProgressChanged += (sender, progress) =>
                {
                    if (progress.BytesReceived >
                        Interlocked.Read(ref lastBytes))
                    {
                        Interlocked.Exchange(
                            ref lastBytes,
                            progress.BytesReceived);
                        Interlocked.Exchange(
                            ref lastProgress,
                            timer.ElapsedMilliseconds);
                    }
                    if (onProgress != null)
                        onProgress(
                            progress.ProgressPercentage,
                            progress.BytesReceived,
                            progress.TotalBytesToReceive);
                };
                using (ManualResetEvent waitEvent = new ManualResetEvent(false))
                {
                    Exception downloadError = null;
                    bool cancelled = false;
                    bool awaiting = true;
                    object completionSync = new object();
                    // Setting and reading the result under completionSync, together with the
                    // awaiting flag, means a completion that arrives after the method has left,
                    // for example after a timeout cancel, returns without touching the disposed
                    // event.
                    client.DownloadFileCompleted += (sender, completed) =>
                    {
                        lock (completionSync)
                        {
                            if (!awaiting) return;
                            downloadError = completed.Error;
                            cancelled = completed.Cancelled;
                            waitEvent.Set();
                        }
                    };
                    try
                    {
                        // Returns at once; the transfer runs in the background and ends by raising
                        // DownloadFileCompleted.
                        client.DownloadFileAsync(update, destinationZip);
                        // Wake often to enforce the deadline, yet also observe
                        // a real completion immediately rather than waiting for
                        // the next polling interval.
                        WaitForDownloadCompletion(
                            waitEvent.WaitOne,
                            () => timer.ElapsedMilliseconds,
                            () => Interlocked.Read(ref lastProgress),
                            client.CancelAsync,
                            isCancelled,
                            timeoutSeconds * 1000L,
                            stallSeconds * 1000L);
                        // A cancelled completion, or the caller asking to cancel, becomes
                        // OperationCanceledException even if an error was also recorded.
                        if (cancelled || (isCancelled != null && isCancelled()))
                            throw new OperationCanceledException();
                        if (downloadError != null)
                            throw downloadError;
                    }
                    finally
                    {
                        // Cleared in finally, under the same lock, before the event and client are
                        // disposed.
                        lock (completionSync) awaiting = false;
                    }
                }
            }
        }

        /// <summary>
        /// Waits in 250 ms slices until wait reports the completion signal. After each slice,
        /// cancellation is checked first, then the total and stall limits. Example: with a 60000 ms
        /// stall limit, last progress at 10000 ms and 70000 ms elapsed, a TimeoutException is
        /// raised. With no progress event at all, the stall is measured from the start.
        /// </summary>
        internal static void WaitForDownloadCompletion(
            Func<int, bool> wait,
            Func<long> elapsed,
            Func<long> lastProgress,
            Action cancel,
            Func<bool> isCancelled,
            long totalLimit,
            long stallLimit)
        {
            while (!wait(250))
            {
                Exception timeoutOrCancel = null;
                if (isCancelled != null && isCancelled())
                {
                    timeoutOrCancel = new OperationCanceledException();
                }
                else if (elapsed() >= totalLimit
                    || elapsed() - lastProgress() >= stallLimit)
                {
                    timeoutOrCancel = new TimeoutException(
                        "Tải cập nhật quá thời gian chờ. Vui lòng kiểm tra "
                        + "mạng và thử lại.");
                }
                if (timeoutOrCancel != null)
                {
                    // The transfer is cancelled, and up to 5 seconds are given for its completion
                    // to arrive, before the exception leaves. The caller's using blocks then
                    // dispose the client after it has stopped.
                    cancel();
                    wait(5000);
                    throw timeoutOrCancel;
                }
            }
        }

        /// <summary>
        /// A missing file returns false instead of throwing.
        /// </summary>
        public static bool VerifyChecksum(string filePath, string expectedSha256)
        {
            if (!File.Exists(filePath)) return false;
            using (FileStream stream = File.OpenRead(filePath))
            {
                return VerifyChecksum(stream, expectedSha256);
            }
        }
        /// <summary>
        /// The expected value must be exactly 64 hex digits after trimming; anything else returns
        /// false without hashing. The stream is hashed from its current position to its end, so
        /// callers must position it first.
        /// </summary>
        private static bool VerifyChecksum(Stream stream, string expectedSha256)
        {
            if (string.IsNullOrWhiteSpace(expectedSha256) ||
                !Regex.IsMatch(
                    expectedSha256.Trim(),
                    "^[0-9a-fA-F]{64}$"))
            {
                return false;
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(stream);
                // BitConverter gives dash-separated upper-case pairs, "AB-CD-…". Removing the
                // dashes gives the 64-character form, which is compared case-insensitively.
                string computed = BitConverter.ToString(hash).Replace("-", "");
                return string.Equals(
                    computed,
                    expectedSha256.Trim(),
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Replaces backupDir with a copy of every file under targetDir, keeping relative paths,
        /// and verifies each copy's hash against its source. The empty foreach forces SafeFiles to
        /// visit the whole old backup, so a link inside it aborts before the recursive delete. A
        /// missing targetDir leaves an empty backup.
        /// </summary>
        public static void BackupFiles(string targetDir, string backupDir)
        {
            if (Directory.Exists(backupDir))
            {
                RejectLinks(backupDir);
                foreach (string _ in SafeFiles(backupDir)) { }
                Directory.Delete(backupDir, true);
            }
            Directory.CreateDirectory(backupDir);
            if (!Directory.Exists(targetDir)) return;
            foreach (string file in SafeFiles(targetDir))
            {
                // Example: targetDir "C:\A\App" and file "C:\A\App\x\y.dll" give "x\y.dll".
                // TrimStart also covers a targetDir passed with a trailing separator.
                string relative = file.Substring(targetDir.Length)
                    .TrimStart(Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar);
                string destination = Path.Combine(backupDir, relative);
                string destinationParent = Path.GetDirectoryName(destination);
                if (!Directory.Exists(destinationParent))
                    Directory.CreateDirectory(destinationParent);
                // Overwrite is allowed, though the folder was just recreated empty.
                File.Copy(file, destination, true);
                using (FileStream source = File.OpenRead(file))
                using (SHA256 sha256 = SHA256.Create())
                {
                    if (!VerifyChecksum(
                        destination,
                        BitConverter.ToString(
                            sha256.ComputeHash(source)).Replace("-", "")))
                    {
                        throw new IOException(
                            "Không xác minh được bản sao lưu: " + relative);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the package. It is opened once, its hash is verified, and the same handle is
        /// rewound for ZipArchive. Every entry path is validated before any write, so one bad entry
        /// rejects the whole package. Each entry is then rechecked and either skipped as a
        /// preserved user file or the running updater, or journaled, extracted and verified by
        /// hashing the entry again.
        /// </summary>
        public static void ExtractAndOverwrite(
            string zipPath,
            string targetDir,
            string expectedSha256,
            Action<string> onStatus = null,
            string backupDir = null)
        {
            if (!File.Exists(zipPath))
                throw new FileNotFoundException(
                    "Không tìm thấy gói cập nhật: " + zipPath);

            // Re-read through the already open handle so the bytes inspected by
            // ZipArchive are the same bytes whose hash we verify (no TOCTOU).
            using (FileStream packageStream = new FileStream(
                zipPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            {
                if (!VerifyChecksum(packageStream, expectedSha256))
                    throw new SecurityException(
                        "Gói cập nhật đã thay đổi hoặc mã SHA-256 không hợp lệ. "
                        + "Không ghi đè tệp cài đặt.");
                // VerifyChecksum read the stream to its end; the archive reader needs it back at
                // the start.
                packageStream.Position = 0;

                using (ZipArchive archive = new ZipArchive(
                    packageStream,
                    ZipArchiveMode.Read))
                {
                    // Validation runs before targetDir is even created, so a rejected package
                    // changes nothing on disk.
                    ValidateArchivePaths(archive, targetDir);
                    if (!Directory.Exists(targetDir))
                    {
                        Directory.CreateDirectory(targetDir);
                    }
                    int totalEntries = archive.Entries.Count;
                    int processedEntries = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        processedEntries++;
                        string destinationPath = Path.Combine(
                            targetDir,
                            entry.FullName);
                        string fullDestinationPath = Path.GetFullPath(destinationPath);
                        string normalizedTargetDir = Path.GetFullPath(targetDir)
                            .TrimEnd(
                                Path.DirectorySeparatorChar,
                                Path.AltDirectorySeparatorChar);

                        // Each entry is checked for containment again at write time. The extra
                        // separator stops a sibling such as "MelleRix2" from passing as inside
                        // "MelleRix".
                        if (!fullDestinationPath.StartsWith(normalizedTargetDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                            !fullDestinationPath.Equals(normalizedTargetDir, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new SecurityException(
                                "Phát hiện tệp tin vi phạm an toàn đường dẫn nén "
                                + "(Zip Slip Traversal): " + entry.FullName);
                        }

                        // Entries whose FullName ends in a separator have an empty Name and are
                        // directory entries; they only create folders.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            // Directory entry
                            if (!Directory.Exists(fullDestinationPath))
                            {
                                Directory.CreateDirectory(fullDestinationPath);
                            }
                            continue;
                        }

                        // 1. Preserve per-user customization and UI presets
                        if (entry.Name.Equals(
                                "user_presets.json",
                                StringComparison.OrdinalIgnoreCase) ||
                            entry.Name.Equals(
                                "mellerix_presets.json",
                                StringComparison.OrdinalIgnoreCase) ||
                            entry.Name.Equals(
                                "vi_user.dic",
                                StringComparison.OrdinalIgnoreCase) ||
                            entry.Name.EndsWith(
                                ".lic",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            if (onStatus != null)
                                onStatus("Bảo toàn cấu hình cá nhân hóa & từ điển người dùng: " + entry.Name);
                            continue;
                        }

                        // 2. Skip active Updater executable overlap (cannot overwrite while running)
                        string currentExe = null;
                        // Reading MainModule can fail, for example when access is denied.
                        // currentExe then stays null and no entry is skipped as the running
                        // updater. The lookup repeats for every entry.
                        try
                        {
                            currentExe = Process.GetCurrentProcess()
                                .MainModule.FileName;
                        }
                        catch
                        {
                        }
                        if (!string.IsNullOrEmpty(currentExe) &&
                            fullDestinationPath.Equals(
                                Path.GetFullPath(currentExe),
                                StringComparison.OrdinalIgnoreCase))
                        {
                            if (onStatus != null)
                                onStatus(
                                    "Bỏ qua updater đang chạy; tệp này sẽ được "
                                    + "cập nhật qua bộ cài đầy đủ.");
                            continue;
                        }

                        // 3. Extract & Overwrite
                        string entryDir = Path.GetDirectoryName(
                            fullDestinationPath);
                        if (!Directory.Exists(entryDir))
                        {
                            Directory.CreateDirectory(entryDir);
                        }

                        if (onStatus != null)
                            onStatus(string.Format(
                                "Đang trích xuất: {0} ({1}/{2})...",
                                entry.Name,
                                processedEntries,
                                totalEntries));
                        // The journal line is flushed before the file is overwritten. A crash
                        // during extraction still leaves the entry listed, so Rollback restores or
                        // deletes it. With stateDir\backup as backupDir, the journal is
                        // stateDir\backup.journal, the file MarkTransactionPending truncates. A
                        // missing backup folder stops before any overwrite.
                        if (backupDir != null)
                        {
                            if (!Directory.Exists(backupDir))
                                throw new IOException(
                                    "Thiếu bản sao lưu cập nhật.");
                            WriteDurable(
                                backupDir + ".journal",
                                entry.FullName + Environment.NewLine,
                                true);
                        }
                        entry.ExtractToFile(
                            fullDestinationPath,
                            true);
                        // The entry is decompressed a second time and hashed, then compared with
                        // the hash of the written file, so a short or altered write is caught.
                        using (Stream extracted = entry.Open())
                        using (SHA256 sha256 = SHA256.Create())
                        {
                            if (!VerifyChecksum(
                                fullDestinationPath,
                                BitConverter.ToString(
                                    sha256.ComputeHash(extracted))
                                    .Replace("-", "")))
                            {
                                throw new IOException(
                                    "Không xác minh được tệp đã cài: "
                                    + entry.Name);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rejects the archive on the first bad entry. That covers rooted paths, any colon (drive
        /// letters or alternate data streams), NUL characters, "." and ".." components, and
        /// components ending in a dot or space. It also covers destinations outside the target or
        /// equal to another entry's, compared case-insensitively. Existing ancestors of each
        /// destination are checked for reparse points.
        /// </summary>
        private static void ValidateArchivePaths(
            ZipArchive archive,
            string targetDir)
        {
            string normalizedTargetDir = Path.GetFullPath(targetDir)
                .TrimEnd(Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            HashSet<string> outputPaths = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);

            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Zip names may use either slash; converting to backslashes lets the split and
                // checks treat both the same way.
                string normalized = entry.FullName.Replace('/', '\\');
                if (Path.IsPathRooted(normalized)
                    || normalized.IndexOf(':') >= 0
                    || normalized.IndexOf('\0') >= 0)
                {
                    throw new SecurityException(
                        "Đường dẫn gói cập nhật không hợp lệ: " + entry.FullName);
                }

                foreach (string component in normalized.Split('\\'))
                {
                    // Windows drops trailing dots and spaces from names, so "a." or "a " would
                    // write to "a" under a different spelling.
                    if (component == "." || component == ".."
                        || component.EndsWith(".") || component.EndsWith(" "))
                    {
                        throw new SecurityException(
                            "Đường dẫn gói cập nhật không hợp lệ: " + entry.FullName);
                    }
                }

                string destination = Path.GetFullPath(
                    Path.Combine(targetDir, normalized));
                // The trailing separator on normalizedTargetDir keeps "C:\P\App2\x" from passing
                // as inside "C:\P\App". Duplicates are rejected so a later entry cannot silently
                // overwrite an earlier one.
                if (!destination.StartsWith(
                        normalizedTargetDir,
                        StringComparison.OrdinalIgnoreCase)
                    || !outputPaths.Add(destination))
                {
                    throw new SecurityException(
                        "Đường dẫn ngoài thư mục cài đặt hoặc trùng lặp: "
                        + entry.FullName);
                }

                // Existing path ancestors must also be non-reparse paths.
                string current = destination;
                // Walks up to the drive root, so links anywhere on the existing path, including
                // above targetDir, are caught.
                while (!string.IsNullOrEmpty(current))
                {
                    if (File.Exists(current) || Directory.Exists(current))
                    {
                        var attributes = File.GetAttributes(current);
                        if ((attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            throw new SecurityException(
                                "Không ghi cập nhật qua liên kết thư mục/tệp: "
                                + entry.FullName);
                        }
                    }
                    current = Path.GetDirectoryName(current);
                }
            }
        }

        /// <summary>
        /// Restores the target from backupDir. With a journal, only journaled paths are touched:
        /// each one with a backup copy is copied back and verified, and each without one is deleted
        /// from the target as new in the failed update. Without a journal, every backed-up file is
        /// restored and nothing is deleted. The backup folder itself is left in place.
        /// </summary>
        public static void Rollback(string backupDir, string targetDir)
        {
            if (!Directory.Exists(backupDir))
                throw new DirectoryNotFoundException(
                    "Không tìm thấy bản sao lưu cập nhật.");

            var failures = new List<Exception>();
            // Restore explicitly by journal, including removing files that the
            // failed update introduced; never copy the backup over an arbitrary
            // selected directory.
            string journal = backupDir + ".journal";
            HashSet<string> relativePaths = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            // An empty journal, written by MarkTransactionPending before any entry was extracted,
            // yields no paths, so nothing in the target changes.
            if (File.Exists(journal))
            {
                // The HashSet collapses repeated lines, so an entry journaled twice is restored
                // once.
                foreach (string changed in File.ReadAllLines(journal))
                {
                    if (!string.IsNullOrWhiteSpace(changed))
                        relativePaths.Add(changed);
                }
            }
            else
            {
                // This fallback lists every file under backupDir as a relative path, e.g.
                // "lib\a.dll".
                foreach (string backup in Directory.GetFiles(
                    backupDir,
                    "*",
                    SearchOption.AllDirectories))
                {
                    relativePaths.Add(backup.Substring(backupDir.Length)
                        .TrimStart(Path.DirectorySeparatorChar,
                            Path.AltDirectorySeparatorChar));
                }
            }
            string normalizedTargetRoot = Path.GetFullPath(targetDir)
                .TrimEnd(Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            foreach (string relative in relativePaths)
            {
                try
                {
                    string destination = Path.GetFullPath(
                        Path.Combine(targetDir, relative));
                    string backup = Path.GetFullPath(
                        Path.Combine(backupDir, relative));
                    // Both roots end in a separator, so a path that resolves into a sibling folder
                    // with the same prefix fails the check.
                    string normalizedBackupRoot = Path.GetFullPath(backupDir)
                        .TrimEnd(Path.DirectorySeparatorChar,
                            Path.AltDirectorySeparatorChar)
                        + Path.DirectorySeparatorChar;
                    if (!destination.StartsWith(
                            normalizedTargetRoot,
                            StringComparison.OrdinalIgnoreCase)
                        || !backup.StartsWith(
                            normalizedBackupRoot,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SecurityException(
                            "Nhật ký khôi phục có đường dẫn không hợp lệ.");
                    }
                    // Check both ends of the operation for links so a final
                    // filesystem replacement cannot redirect the file copy.
                    foreach (string candidate in new[] { destination, backup })
                    {
                        string current = candidate;
                        while (!string.IsNullOrEmpty(current))
                        {
                            if (File.Exists(current)
                                || Directory.Exists(current))
                            {
                                var attributes = File.GetAttributes(current);
                                if ((attributes
                                    & FileAttributes.ReparsePoint) != 0)
                                {
                                    throw new SecurityException(
                                        "Không khôi phục qua liên kết thư mục/tệp: "
                                        + relative);
                                }
                            }
                            current = Path.GetDirectoryName(current);
                        }
                    }
                    // No backup copy means the file did not exist before the update, so removing
                    // it returns the target to its earlier state.
                    if (File.Exists(backup))
                    {
                        Directory.CreateDirectory(
                            Path.GetDirectoryName(destination));
                        File.Copy(backup, destination, true);
                        using (FileStream input = File.OpenRead(backup))
                        using (SHA256 sha256 = SHA256.Create())
                        {
                            string expected = BitConverter.ToString(
                                    sha256.ComputeHash(input))
                                .Replace("-", "");
                            if (!VerifyChecksum(destination, expected))
                            {
                                throw new IOException(
                                    "Không xác minh được tệp khôi phục: "
                                    + relative);
                            }
                        }
                    }
                    else if (File.Exists(destination))
                    {
                        File.Delete(destination);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one path is recorded and the loop goes on, so the other files
                    // are still restored.
                    failures.Add(ex);
                }
            }
            if (failures.Count > 0)
            {
                // Do not continue and then completely remove a still-populated
                // backup: its remaining copied files are the operator's only
                // recovery source if the current directory is partly restored.
                throw new AggregateException(
                    "Khôi phục chưa hoàn tất; giữ bản sao lưu để xử lý.",
                    failures);
            }
        }

        /// <summary>
        /// True when this process has no administrator token, or when
        /// WordRunsWithAdministratorToken reports true. An elevated updater otherwise does not
        /// start Word.
        /// </summary>
        public static bool CanLaunchWordFromThisProcess()
        {
            return !ComRegistrationInfo.IsAdministratorToken()
                || ComRegistrationInfo.WordRunsWithAdministratorToken();
        }

        /// <summary>
        /// Starts winword.exe by name through the shell. Any failure, including a missing Word, is
        /// swallowed, so callers get no signal of whether Word started.
        /// </summary>
        public static void RestartWord()
        {
            try
            {
                if (!CanLaunchWordFromThisProcess())
                {
                    return;
                }
                Process.Start("winword.exe");
            }
            catch
            {
                // Silently skip if Word is missing
            }
        }

        /// <summary>
        /// WebClient subclass that configures every request it creates. A non-HTTPS address throws
        /// before any request is built, automatic redirects are turned off, and connection and
        /// read/write timeouts are set to 60 seconds.
        /// </summary>
        private sealed class HttpsDownloadClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                if (address.Scheme != Uri.UriSchemeHttps)
                    throw new SecurityException(
                        "Không cho phép tải cập nhật qua kết nối không mã hóa.");
                // The cast holds because an https address produces an HttpWebRequest.
                HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
                request.AllowAutoRedirect = false;
                request.Timeout = 60000;
                request.ReadWriteTimeout = 60000;
                return request;
            }
        }
    }
}
