using System;
using System.IO;

namespace MelleRix.Core.Common
{
    /// <summary>
    /// Đường dẫn dùng chung: thư mục dữ liệu người dùng, tệp cấu hình và thư mục cài đặt add-in.
    /// </summary>
    public static class Constants
    {
        public static readonly string AppDataDirectory =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelleRix");

        public static readonly string ConfigFilePath = Path.Combine(AppDataDirectory, "mellerix_presets.json");

        /// <summary>
        /// The folder the add-in's assemblies are installed in.
        /// </summary>
        public static readonly string ProgramDirectory =
            Path.GetDirectoryName(typeof(Constants).Assembly.Location);
    }
}
