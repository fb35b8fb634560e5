/*
 * Keeps a per-thread progress and cancellation session for long Word jobs. Begin pushes a Context
 * onto a thread-static chain linked through Previous and returns a Scope whose Dispose pops it.
 * Expect, Step, Report and ThrowIfCancelled act only on the innermost context and do nothing
 * outside a session. Step and Report work out a percentage and hand it to Pump, which first checks
 * for cancellation, keeps the highest percent seen so far, and at most every 100 ms peeks the
 * message queue and calls the report callback. Once a context is cancelled it stays cancelled, so
 * every later call on it throws.
 */
using System;
using System.Runtime.InteropServices;

namespace MelleRix.WordEngine.Interop
{
    /// <summary>
    /// Ngoại lệ được ném ra khi người dùng yêu cầu dừng hoạt động chỉnh sửa.
    /// </summary>
    public class OperationCancelledByUserException : OperationCanceledException
    {
        /// <summary>
        /// Because this derives from OperationCanceledException, handlers that catch the base type
        /// also catch a user stop.
        /// </summary>
        public OperationCancelledByUserException()
            : base("Đã dừng theo yêu cầu của người dùng.")
        {
        }
    }

    /// <summary>
    /// Cơ chế báo cáo tiến độ và hỗ trợ "Cancel" (huỷ bỏ) hoạt động nặng của Word.
    /// Mọi thao tác thay đổi tài liệu Word dài (vài giây trở lên) phải gọi Step() để:
    ///  - Cập nhật thanh tiến độ trên tab luôn hiển thị;
    ///  - Được gọi bởi các bộ xử lý điều phối để theo dõi nút "Dừng".
    /// </summary>
    public static class OperationProgress
    {
        /// <summary>
        /// This is the minimum gap, measured as a difference of Environment.TickCount values,
        /// between two report callbacks or message-queue peeks.
        /// </summary>
        private const int ReportIntervalMs = 100;

        /// <summary>
        /// ThreadStatic gives each thread its own session chain, so a session begun on one thread
        /// is not seen from other threads, and Step called on another thread does nothing.
        /// </summary>
        [ThreadStatic]
        private static Context _current;

        #region Áp dụng Win32 API để xử lý giao diện không bị treo (PeekMessage)

        // Xài PeekMessage để kiểm tra hàng đợi message của Windows mà không lấy message ra.
        [DllImport("user32.dll")]
        private static extern bool PeekMessage(out NativeMessage msg, IntPtr hWnd, uint filterMin, uint filterMax, uint removeMsg);

        #endregion

        /// <summary>
        /// True khi đang ở trong một phiên OperationProgress.Begin().
        /// </summary>
        public static bool IsActive => _current != null;

        /// <summary>
        /// True nếu phiên tiến độ hiện tại bị dừng (bị người dùng Cancel).
        /// </summary>
        public static bool WasCancelled => _current != null && _current.Cancelled;

        /// <summary>
        /// Mở một phiên Tiến độ & Huỷ bỏ.
        /// Vòng lặp hành động bên trong phải gọi Step() định kỳ để:
        ///  - Cập nhật thanh tiến độ ở Ribbon;
        ///  - Kiểm tra xem nút Hủy có được nhấn không.
        /// </summary>
        public static IDisposable Begin(Action<int, string> report, Func<bool> isCancelRequested)
        {
            // Previous keeps the enclosing session, so nested Begin calls bring the outer session
            // back when the inner scope is disposed.
            var ctx = new Context
            {
                Report = report,
                IsCancelRequested = isCancelRequested,
                LastTick = Environment.TickCount - ReportIntervalMs, // Hiển thị tiến độ đầu tiên ngay lập tức
                Previous = _current
            };
            _current = ctx;
            return new Scope(ctx);
        }

        /// <summary>
        /// Khai báo số bước dự kiến cho phiên tiến độ hiện tại để báo cáo % chính xác hơn.
        /// </summary>
        public static void Expect(int steps)
        {
            var ctx = _current;
            if (ctx == null) return;

            // A negative count is clamped to 0, which makes Step fall back to the absolute or
            // curve mode. Steps is reset so that counting starts over against the new total.
            ctx.Expected = Math.Max(0, steps);
            ctx.Steps = 0;
        }

        /// <summary>
        /// Đánh dấu hoàn thành 1 bước công việc. Tự động cập nhật % thanh tiến độ.
        /// Cũng kiểm tra nút Cancel; báo cáo tiến độ tối đa mỗi ReportIntervalMs.
        /// </summary>
        public static void Step(string message = null)
        {
            var ctx = _current;
            if (ctx == null) return;

            ctx.Steps++;

            int percent;
            // Step has three modes. If a total was declared it uses steps over that total. If
            // Report has been called it reuses the last percent. Otherwise it follows a curve that
            // gives 47% after 40 steps and 71% after 120, approaching 95% without ever reaching
            // it.
            if (ctx.Expected > 0)
            {
                // This is capped at 99 so the bar never shows complete while work is still
                // running: 50 of 200 steps gives 25, and 250 of 200 gives 99.
                percent = Math.Min(99, ctx.Steps * 100 / ctx.Expected);
            }
            else if (ctx.HasAbsolute)
            {
                // After any Report call, Step without a declared total reuses the best percent
                // reached so far instead of estimating a new one.
                percent = ctx.LastPercent;
            }
            else
            {
                // Không có số bước dự kiến: tiến dần đến 95% với đường cong giảm dần,
                // đảm bảo thanh tiến độ chạy liên tục
                percent = (int)(95.0 * ctx.Steps / (ctx.Steps + 40.0));
            }

            Pump(ctx, percent, message);
        }

        /// <summary>
        /// Báo cáo tiến độ theo % tính từ current/total.
        /// </summary>
        public static void Report(int current, int total, string message)
        {
            var ctx = _current;
            if (ctx == null) return;

            // Setting HasAbsolute makes later Step calls without Expect hold this percent instead
            // of following the curve.
            ctx.HasAbsolute = true;
            // For example, 3 of 8 rounds 37.5 to 38. A total of zero or less treats current itself
            // as the percent, and Pump then clamps it to the range 0 to 100.
            int percent = total > 0 ? (int)Math.Round(100.0 * current / total) : current;
            Pump(ctx, percent, message);
        }

        /// <summary>
        /// Kiểm tra xem có bị ngắt (Cancel) không khi ở bước nào đó trong quá trình chuẩn hóa.
        /// Có thể gọi rải rác ra ngoài hàm xử lý.
        /// </summary>
        public static void ThrowIfCancelled()
        {
            var ctx = _current;
            if (ctx == null) return;

            CheckCancel(ctx);
        }

        private static void Pump(Context ctx, int percent, string message)
        {
            // Cancellation is checked on every call, before the throttle, so a stop request is
            // acted on even between two reports.
            CheckCancel(ctx);

            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            // LastPercent only ever rises, so a lower value from Report never moves the bar
            // backwards.
            if (percent > ctx.LastPercent) ctx.LastPercent = percent;
            if (!string.IsNullOrEmpty(message)) ctx.LastMessage = message;

            int now = Environment.TickCount;
            // A call that comes within 100 ms of the last report only records state, and a later
            // call reports the latest values. Progress recorded in the final 100 ms may therefore
            // never be reported.
            if (now - ctx.LastTick < ReportIntervalMs) return;

            ctx.LastTick = now;
            KeepThreadResponsive();

            if (ctx.Report != null)
            {
                try
                {
                    // Exceptions from the callback are swallowed so that a failure in the UI
                    // cannot stop the document work.
                    ctx.Report(ctx.LastPercent, ctx.LastMessage);
                }
                catch
                {
                }
            }
        }

        private static void CheckCancel(Context ctx)
        {
            // Once Cancelled is set, the callback is not queried again. An exception thrown by the
            // callback counts as no request.
            if (!ctx.Cancelled && ctx.IsCancelRequested != null)
            {
                bool requested = false;
                try
                {
                    requested = ctx.IsCancelRequested();
                }
                catch
                {
                }

                if (requested)
                {
                    ctx.Cancelled = true;
                }
            }

            if (ctx.Cancelled)
            {
                // This is thrown from Step, Report or ThrowIfCancelled and unwinds the caller's
                // work loop. The caller must dispose the scope, for example with using, for the
                // context to be popped.
                throw new OperationCancelledByUserException();
            }
        }

        /// <summary>
        /// Gọi PeekMessage không lấy message ra khỏi hàng đợi (PM_NOREMOVE)
        /// để giữ cho luồng phản hồi trong khi đang xử lý tài liệu Word.
        /// </summary>
        private static void KeepThreadResponsive()
        {
            try
            {
                NativeMessage msg;
                // The remove flag passed is 0, the same value as PM_NOREMOVE, so the message is
                // only peeked and stays in the queue. Nothing is dispatched.
                PeekMessage(out msg, IntPtr.Zero, 0, 0, 0);
            }
            catch
            {
            }
        }

        private const uint PM_NOREMOVE = 0;

        private sealed class Context
        {
            public Action<int, string> Report;
            public Func<bool> IsCancelRequested;
            /// <summary>
            /// Counts calls to Step since Begin or since the last call to Expect.
            /// </summary>
            public int Steps;
            public int Expected;
            public int LastTick;
            public int LastPercent;
            public string LastMessage;
            public bool Cancelled;
            public bool HasAbsolute;
            public Context Previous;
        }

        private sealed class Scope : IDisposable
        {
            private Context _ctx;

            public Scope(Context ctx)
            {
                _ctx = ctx;
            }

            public void Dispose()
            {
                if (_ctx == null) return;

                // The context is popped only when it is the innermost one, so disposing an outer
                // scope before an inner one leaves _current unchanged. Clearing _ctx afterwards
                // makes a second Dispose do nothing.
                if (ReferenceEquals(_current, _ctx))
                {
                    _current = _ctx.Previous;
                }

                _ctx = null;
            }
        }

        /// <summary>
        /// The sequential layout follows the field order of the Win32 MSG structure so that
        /// PeekMessage can fill it, with the point split into two ints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeMessage
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int ptX;
            public int ptY;
        }
    }
}
