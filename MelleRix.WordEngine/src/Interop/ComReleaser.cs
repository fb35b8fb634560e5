/*
 * Releases COM runtime-callable wrappers held by the Word interop code, swallowing any error so
 * cleanup never throws. Release drops one reference and FinalRelease drops the wrapper entirely.
 * Both null the caller's variable through ref so it cannot be reused. ReleaseAll takes any number
 * of objects, but it receives them by value and so leaves the caller's variables set.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Word;

namespace MelleRix.WordEngine.Interop
{
    /// <summary>
    /// Tiện ích giải phóng tài nguyên unmanaged COM interop.
    /// </summary>
    public static class ComReleaser
    {
        /// <summary>
        /// Giải phóng một đối tượng COM và đặt biến về null.
        /// </summary>
        /// <typeparam name="T">Kiểu đối tượng COM (phải là class)</typeparam>
        /// <param name="comObj">Biến COM cần giải phóng (tham chiếu)</param>
        public static void Release<T>(ref T comObj) where T : class
        {
            if (comObj == null) return;

            try
            {
                // Objects that are not COM wrappers are skipped, since Marshal.ReleaseComObject
                // rejects them.
                if (Marshal.IsComObject(comObj))
                {
                    Marshal.ReleaseComObject(comObj);
                }
            }
            catch
            {
                // Bỏ qua lỗi giải phóng để ngăn chặn ngoại lệ làm crash ứng dụng.
            }
            finally
            {
                // Runs even when the release throws, so the variable is nulled in every case.
                comObj = null;
            }
        }

        /// <summary>
        /// Giải phóng hẳn đối tượng COM (FinalReleaseComObject) và đặt biến về null.
        /// </summary>
        public static void FinalRelease<T>(ref T comObj) where T : class
        {
            if (comObj == null) return;

            try
            {
                if (Marshal.IsComObject(comObj))
                {
                    // Drops the reference count straight to zero, so any other variable sharing
                    // this wrapper becomes unusable as well.
                    Marshal.FinalReleaseComObject(comObj);
                }
            }
            catch
            {
                // Bỏ qua lỗi.
            }
            finally
            {
                comObj = null;
            }
        }

        /// <summary>
        /// Giải phóng nhiều đối tượng COM.
        /// </summary>
        public static void ReleaseAll(params object[] comObjs)
        {
            if (comObjs == null) return;

            foreach (var obj in comObjs)
            {
                if (obj == null) continue;
                try
                {
                    if (Marshal.IsComObject(obj))
                    {
                        Marshal.ReleaseComObject(obj);
                    }
                }
                catch
                {
                    // Bỏ qua.
                }
            }
        }
    }
}
