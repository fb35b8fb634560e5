/*
 * Releases Word interop COM wrappers and swallows every error raised during release. Release and
 * FinalRelease take the reference by ref so they can set the caller's variable to null, which
 * keeps an already released wrapper from being used again. ReleaseAll releases several objects in
 * one call but leaves the callers' variables unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace MelleRix.WordEngine.Interop
{
    public static class ComReleaser
    {
        /// <summary>
        /// Giải phóng một đối tượng COM an toàn bằng ReleaseComObject
        /// và sau đó gán null cho tham chiếu.
        /// Sử dụng cho các vùng sử dụng ngắn (Range, Paragraphs...).
        /// </summary>
        public static void Release<T>(ref T comObj) where T : class
        {
            if (comObj == null) return;
            try
            {
                // The IsComObject check skips plain .NET objects, because ReleaseComObject throws
                // for anything that is not a COM wrapper.
                if (Marshal.IsComObject(comObj))
                    Marshal.ReleaseComObject(comObj);
            }
            catch
            {
                // Bỏ qua lỗi khi giải phóng COM object.
            }
            finally
            {
                // Runs even when the release threw, so the caller's variable is always null when
                // this method returns.
                comObj = null;
            }
        }

        /// <summary>
        /// Giải phóng một đối tượng COM bằng FinalReleaseComObject.
        /// Thích hợp cho các đối tượng ở mức ứng dụng (Application, Document).
        /// </summary>
        public static void FinalRelease<T>(ref T comObj) where T : class
        {
            if (comObj == null) return;
            try
            {
                // FinalReleaseComObject drops the wrapper's reference count to zero at once, so
                // any other variable still holding the same wrapper can no longer use it.
                if (Marshal.IsComObject(comObj))
                    Marshal.FinalReleaseComObject(comObj);
            }
            catch
            {
            }
            finally
            {
                comObj = null;
            }
        }

        /// <summary>
        /// Giải phóng một danh sách các đối tượng COM cùng lúc (không cần gán ref).
        /// </summary>
        public static void ReleaseAll(params object[] comObjs)
        {
            if (comObjs == null) return;
            foreach (var obj in comObjs)
            {
                if (obj != null)
                {
                    try
                    {
                        // Each object is released in its own try, so one failure does not stop the
                        // remaining objects from being released.
                        if (Marshal.IsComObject(obj))
                            Marshal.ReleaseComObject(obj);
                    }
                    catch { }
                }
            }
        }
    }
}
