/*
 * Keeps a user's own Word templates in a storage folder beside a JSON list of their metadata, and
 * offers import, replace, rename and delete on that list. Each of those four takes the one lock,
 * reads the whole list fresh through GetAllTemplates, edits it in memory and writes it back
 * through SaveMetadataInternal, which swaps in a temp file and keeps the last readable list as a
 * .bak copy. Reads fall back to that .bak when the main list is missing or unreadable, and when
 * neither exists, sample templates are seeded from a bundled folder. The four edit methods report
 * failures as false or null with an error message rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using MelleRix.Core.Common;

namespace MelleRix.Core.Templates
{
    /// <summary>
    /// Mục mẫu do người dùng tải lên (nguồn ngoài thư viện mặc định của add-in).
    /// </summary>
    [Serializable]
    public class UserTemplateItem
    {
        public string Id { get; set; }

        /// <summary>Tên hiển thị trong danh mục (vd: Bảng chi tiết mẫu phiếu đánh giá …).</summary>
        public string Name { get; set; }

        /// <summary>Tên file trong thư mục lưu trữ nội bộ của add-in.</summary>
        public string FileName { get; set; }

        /// <summary>Đường dẫn nguồn trên máy người dùng.</summary>
        public string OriginalFilePath { get; set; }

        public DateTime DateAdded { get; set; }

        public DateTime LastModified { get; set; }

        /// <summary>Kích thước file (bytes).</summary>
        public long FileSizeBytes { get; set; }

        public string Description { get; set; }

        /// <summary>Hiển thị kích thước dạng dễ đọc.</summary>
        public string FormattedSize
        {
            get
            {
                // Thresholds are binary: 500 gives "500 B", 1536 gives 1536 / 1024.0 = 1.5 shown
                // as "1.5 KB", and 2621440 gives 2.5 shown as "2.50 MB"; the decimal separator
                // follows the current culture.
                if (FileSizeBytes < 1024) return FileSizeBytes + " B";
                else if (FileSizeBytes < 1024 * 1024) return (FileSizeBytes / 1024.0).ToString("F1") + " KB";
                else return (FileSizeBytes / (1024.0 * 1024.0)).ToString("F2") + " MB";
            }
        }

        /// <summary>Hiển thị ngày cập nhật dạng dd/MM/yyyy HH:mm.</summary>
        public string FormattedDate
        {
            get
            {
                // Only values marked as UTC are converted to local time; Local and Unspecified
                // values are shown as stored.
                DateTime displayDate = LastModified.Kind == DateTimeKind.Utc ? LastModified.ToLocalTime() : LastModified;
                return displayDate.ToString("dd/MM/yyyy HH:mm");
            }
        }
    }

    /// <summary>
    /// Dịch vụ quản lý danh mục biểu mẫu tự tạo: Lưu metadata tự động trong thư mục nội bộ add-in và bảo vệ luồng bằng lock.
    /// </summary>
    public class UserTemplateService
    {
        /// <summary>
        /// Lazy creates the shared instance on first access with the default storage root; the
        /// public constructor still allows separate instances over another root, each with its own
        /// lock.
        /// </summary>
        private static readonly Lazy<UserTemplateService> _instance =
            new Lazy<UserTemplateService>(() => new UserTemplateService());
            
        public static UserTemplateService Instance => _instance.Value;

        /// <summary>
        /// Guards every read and write of the metadata file; Monitor locks are re-entrant, so
        /// methods already holding it can still call GetAllTemplates, which locks again.
        /// </summary>
        private readonly object _lock = new object();
        private readonly JavaScriptSerializer _serializer;
        private readonly string _storageRoot;

        public UserTemplateService(string storageRoot = null)
        {
            _storageRoot = storageRoot;
            _serializer = new JavaScriptSerializer { MaxJsonLength = 10 * 1024 * 1024 };
            EnsureDirectoryExists();
        }

        public string TemplateStorageDirectory
        {
            get
            {
                // Recomputed on each access; a null root falls back to Constants.AppDataDirectory,
                // so files live under its user_templates subfolder.
                string dir = Path.Combine(_storageRoot ?? Constants.AppDataDirectory, "user_templates");
                return dir;
            }
        }

        public string MetadataFilePath
        {
            get { return Path.Combine(TemplateStorageDirectory, "user_templates.json"); }
        }

        private void EnsureDirectoryExists()
        {
            try
            {
                if (!Directory.Exists(TemplateStorageDirectory))
                {
                    Directory.CreateDirectory(TemplateStorageDirectory);
                }
            }
            catch
            {
                // Bỏ qua lỗi khởi tạo thư mục nội bộ add-in
            }
        }

        public List<UserTemplateItem> GetAllTemplates()
        {
            lock (_lock)
            {
                EnsureDirectoryExists();
                // When the main list is gone but a .bak remains, the backup is returned directly,
                // without seeding samples and without restoring it as the main file.
                if (!File.Exists(MetadataFilePath) && File.Exists(MetadataFilePath + ".bak"))
                {
                    return ReadMetadata(MetadataFilePath + ".bak");
                }

                if (!File.Exists(MetadataFilePath))
                {
                    // Seeding may create the main list by copying a bundled one; if no bundled
                    // list is found it stays missing and an empty list is returned below.
                    EnsureSampleTemplatesExist();
                }

                if (!File.Exists(MetadataFilePath))
                {
                    return new List<UserTemplateItem>();
                }

                try
                {
                    return ReadMetadata(MetadataFilePath);
                }
                catch (Exception ex)
                {
                    // The unreadable main file is left as is and a readable backup stands in;
                    // since the next save only backs up a readable main file, this .bak is not
                    // overwritten by the broken one. If the backup also fails to parse, its
                    // exception propagates.
                    string backup = MetadataFilePath + ".bak";
                    if (File.Exists(backup))
                    {
                        // KHÔNG ghi đè metadata bị lỗi. Dùng bản backup để hiển thị/khôi phục thao tác tiếp theo.
                        return ReadMetadata(backup);
                    }

                    // With no backup the caller gets an IOException carrying the parse error as
                    // its InnerException.
                    throw new IOException(
                        "Danh sách biểu mẫu bị lỗi. Giữ nguyên dữ liệu để khôi phục từ bản sao.",
                        ex);
                }
            }
        }

        public UserTemplateItem GetTemplateById(string templateId)
        {
            // A null or empty id returns null before any file is read; otherwise the whole list is
            // loaded, so an unreadable list throws from here, and ids match ignoring case.
            if (string.IsNullOrEmpty(templateId)) return null;
            var items = GetAllTemplates();
            return items.Find(x => string.Equals(x.Id, templateId, StringComparison.OrdinalIgnoreCase));
        }

        public string SuggestTemplateName(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return "Biểu mẫu mới";
            }

            try
            {
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    return "Biểu mẫu mới";
                }

                // Example: "bao_cao-thang  01.docx" becomes "bao cao thang  01", and the
                // whitespace regex then collapses it to "bao cao thang 01".
                string suggested = fileName.Replace('_', ' ').Replace('-', ' ');
                // Xóa các khoảng trắng thừa
                suggested = Regex.Replace(suggested, @"\s+", " ").Trim();
                return string.IsNullOrEmpty(suggested) ? "Biểu mẫu mới" : suggested;
            }
            catch
            {
                // Path parsing can throw for characters invalid in a path, which also falls back
                // to the default name.
                return "Biểu mẫu mới";
            }
        }

        public string GetTemplateFullPath(UserTemplateItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.FileName)) return null;
            // Rejects names that carry a directory part or a colon, such as "..\x.docx" or
            // "C:x.docx", before joining the name to the storage folder.
            if (item.FileName != Path.GetFileName(item.FileName) || item.FileName.IndexOf(':') >= 0)
            {
                throw new IOException("Tên tệp biểu mẫu không hợp lệ.");
            }
            return Path.Combine(TemplateStorageDirectory, item.FileName);
        }

        public UserTemplateItem ImportTemplate(string sourceFilePath, string displayName, string description, out string errorMessage)
        {
            errorMessage = null;
            if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
            {
                errorMessage = "Tệp nguồn không tồn tại hoặc đường dẫn không hợp lệ.";
                return null;
            }

            string ext = Path.GetExtension(sourceFilePath).ToLowerInvariant();
            if (ext != ".docx" && ext != ".doc" && ext != ".dotx" && ext != ".dot")
            {
                errorMessage = "Định dạng tệp không được hỗ trợ. Vui lòng chọn tệp Word (.docx, .doc, .dotx).";
                return null;
            }

            lock (_lock)
            {
                EnsureDirectoryExists();
                try
                {
                    // The stored file takes its base name from the display name, with
                    // file-name-invalid characters replaced by underscores, so the name the user
                    // enters becomes the physical file name.
                    string finalName = string.IsNullOrWhiteSpace(displayName) ? SuggestTemplateName(sourceFilePath) : displayName.Trim();
                    string safeBaseFileName = SanitizeFileName(finalName);
                    if (string.IsNullOrWhiteSpace(safeBaseFileName)) safeBaseFileName = "UserTemplate_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

                    string fileName = safeBaseFileName + ext;
                    string destPath = Path.Combine(TemplateStorageDirectory, fileName);

                    // Kiểm tra trùng tên file vật lý và tự động thêm chỉ số
                    int counter = 1;
                    // Example: if "Report.docx" exists the loop tries "Report (1).docx", then
                    // "Report (2).docx", and stops at the first free name; the check and the later
                    // copy both run under the lock.
                    while (File.Exists(destPath))
                    {
                        fileName = string.Format("{0} ({1}){2}", safeBaseFileName, counter, ext);
                        destPath = Path.Combine(TemplateStorageDirectory, fileName);
                        counter++;
                    }

                    // Đọc danh sách metadata hiện có TRƯỚC khi copy file,
                    // để nếu đọc metadata lỗi không để lại file mồ côi và cũng
                    // không làm mất danh sách đã có vì file bị lỗi.
                    var items = GetAllTemplates();

                    File.Copy(sourceFilePath, destPath, overwrite: true);

                    var fileInfo = new FileInfo(destPath);
                    var newItem = new UserTemplateItem
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Name = finalName,
                        FileName = fileName,
                        OriginalFilePath = sourceFilePath,
                        DateAdded = DateTime.Now,
                        LastModified = DateTime.Now,
                        FileSizeBytes = fileInfo.Length,
                        Description = description ?? ""
                    };

                    items.Insert(0, newItem);
                    try
                    {
                        SaveMetadataInternal(items);
                    }
                    catch
                    {
                        // Metadata không thể lưu: xóa file mới tránh hiện tượng file mồ côi
                        try { File.Delete(destPath); } catch { }
                        // Rethrowing hands the save error to the outer catch, which turns it into
                        // the error message and a null result.
                        throw;
                    }

                    return newItem;
                }
                catch (Exception ex)
                {
                    // Any failure inside the lock, including an unreadable metadata list, ends
                    // here and nothing is thrown to the caller.
                    errorMessage = "Lỗi khi nhập biểu mẫu: " + ex.Message;
                    return null;
                }
            }
        }

        public bool ReplaceTemplateFile(string templateId, string newSourceFilePath, out string errorMessage)
        {
            errorMessage = null;
            if (string.IsNullOrWhiteSpace(newSourceFilePath) || !File.Exists(newSourceFilePath))
            {
                errorMessage = "Tệp thay thế không tồn tại.";
                return false;
            }

            lock (_lock)
            {
                try
                {
                    // The item is edited in a freshly read list, so if any later step throws, the
                    // changes are discarded with that list and the file on disk keeps its previous
                    // entries.
                    var items = GetAllTemplates();
                    var item = items.Find(x => string.Equals(x.Id, templateId, StringComparison.OrdinalIgnoreCase));
                    if (item == null)
                    {
                        errorMessage = "Không tìm thấy biểu mẫu cần thay thế.";
                        return false;
                    }

                    // Unlike ImportTemplate, the extension is checked inside the lock and reported
                    // through the thrown IOException's message.
                    string ext = Path.GetExtension(newSourceFilePath).ToLowerInvariant();
                    if (ext != ".docx" && ext != ".doc" && ext != ".dotx" && ext != ".dot")
                    {
                        throw new IOException("Chỉ hỗ trợ tệp Word .docx, .doc, .dotx, .dot.");
                    }

                    // A new GUID-based name cannot collide with the current file, and overwrite
                    // false makes the copy throw rather than replace anything already there.
                    string fileName = "template_" + Guid.NewGuid().ToString("N") + ext;
                    string destPath = Path.Combine(TemplateStorageDirectory, fileName);

                    File.Copy(newSourceFilePath, destPath, overwrite: false);

                    item.FileName = fileName;
                    item.OriginalFilePath = newSourceFilePath;
                    item.LastModified = DateTime.Now;
                    item.FileSizeBytes = new FileInfo(destPath).Length;

                    try
                    {
                        SaveMetadataInternal(items);
                    }
                    catch
                    {
                        // A failed save removes the just-copied file so no unlisted file remains,
                        // then rethrows to the outer catch.
                        try { File.Delete(destPath); } catch { }
                        throw;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    errorMessage = "Lỗi khi thay thế tệp biểu mẫu: " + ex.Message;
                    return false;
                }
            }
        }

        public bool RenameTemplate(string templateId, string newDisplayName, out string errorMessage)
        {
            errorMessage = null;
            if (string.IsNullOrWhiteSpace(newDisplayName))
            {
                errorMessage = "Tên biểu mẫu không được để trống.";
                return false;
            }

            lock (_lock)
            {
                try
                {
                    var items = GetAllTemplates();
                    var item = items.Find(x => string.Equals(x.Id, templateId, StringComparison.OrdinalIgnoreCase));
                    if (item == null)
                    {
                        errorMessage = "Không tìm thấy biểu mẫu cần đổi tên.";
                        return false;
                    }

                    string trimmed = newDisplayName.Trim();
                    // Names are compared after trimming and ignoring case by the current culture,
                    // with the item itself excluded by reference; so renaming "Báo cáo" to "BÁO
                    // CÁO" is allowed, while another item named " báo cáo " blocks it.
                    bool isDuplicate = items.Exists(x =>
                        !ReferenceEquals(x, item) &&
                        string.Equals((x.Name ?? "").Trim(), trimmed, StringComparison.CurrentCultureIgnoreCase));

                    if (isDuplicate)
                    {
                        errorMessage = "Đã có biểu mẫu tên \"" + trimmed + "\". Vui lòng đặt tên khác.";
                        return false;
                    }

                    item.Name = newDisplayName.Trim();
                    item.LastModified = DateTime.Now;
                    SaveMetadataInternal(items);
                    return true;
                }
                catch (Exception ex)
                {
                    errorMessage = "Lỗi khi đổi tên biểu mẫu: " + ex.Message;
                    return false;
                }
            }
        }

        public bool DeleteTemplate(string templateId, out string errorMessage)
        {
            errorMessage = null;
            lock (_lock)
            {
                try
                {
                    var items = GetAllTemplates();
                    var item = items.Find(x => string.Equals(x.Id, templateId, StringComparison.OrdinalIgnoreCase));
                    if (item == null)
                    {
                        errorMessage = "Không tìm thấy biểu mẫu cần xóa.";
                        return false;
                    }

                    items.Remove(item);
                    SaveMetadataInternal(items);
                    
                    return true;
                }
                catch (Exception ex)
                {
                    errorMessage = "Lỗi khi xóa biểu mẫu: " + ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Parses one metadata file and validates every entry, throwing IOException on a null list,
        /// a null entry, or any entry whose FileName is blank, has a directory part or contains a
        /// colon; one bad entry rejects the whole file.
        /// </summary>
        private List<UserTemplateItem> ReadMetadata(string path)
        {
            string json = File.ReadAllText(path, Encoding.UTF8);
            // Tương thích file cũ ghi JavaScriptSerializer không escape "/" trong "/Date(0)/"
            if (json.IndexOf("/Date(", StringComparison.Ordinal) >= 0 &&
                json.IndexOf("\\/Date(", StringComparison.Ordinal) < 0)
            {
                // The deserializer recognises dates only in the escaped "\/Date(ticks)\/" form, so
                // the bare form is rewritten in memory and the file itself is not changed; a file
                // already holding any escaped date is parsed as read.
                json = json.Replace("/Date(", "\\/Date(").Replace(")/", ")\\/");
            }
            var loaded = _serializer.Deserialize<List<UserTemplateItem>>(json);
            if (loaded == null) throw new IOException("Danh sách biểu mẫu không hợp lệ.");
            foreach (var item in loaded)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.FileName) ||
                    item.FileName != Path.GetFileName(item.FileName) ||
                    item.FileName.IndexOf(':') >= 0)
                {
                    throw new IOException("Tên tệp biểu mẫu không hợp lệ.");
                }
            }
            return loaded;
        }

        /// <summary>
        /// Writes the list to a uniquely named temp file next to the metadata, then swaps it in, so
        /// a failure while writing leaves the previous file intact.
        /// </summary>
        private void SaveMetadataInternal(List<UserTemplateItem> items)
        {
            Directory.CreateDirectory(TemplateStorageDirectory);
            string tempPath = MetadataFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(_serializer.Serialize(items));
                // CreateNew throws if the temp name already exists instead of appending to it;
                // Flush(true) also flushes operating-system buffers to disk before the swap.
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }

                if (File.Exists(MetadataFilePath))
                {
                    // Sao lưu metadata cũ nghiêm ngặt — chỉ giữ bản backup khi metadata hiện tại có thể đọc được.
                    bool shouldBackupExisting = false;
                    try
                    {
                        // Parsing is the readability test; when it fails, File.Replace gets null
                        // as backup name and the existing .bak, the last readable copy, is kept.
                        ReadMetadata(MetadataFilePath);
                        shouldBackupExisting = true;
                    }
                    catch
                    {
                    }

                    // File.Replace thay thế nguyên tử trên cùng volume.
                    File.Replace(tempPath, MetadataFilePath, shouldBackupExisting ? MetadataFilePath + ".bak" : null);
                }
                else
                {
                    File.Move(tempPath, MetadataFilePath);
                }
            }
            finally
            {
                // After a successful Replace or Move the temp file is gone; this only removes it
                // when a step above threw, and that exception still propagates.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }

        /// <summary>
        /// Replaces each character invalid in file names, plus the listed path and wildcard
        /// characters, with '_' and trims the ends; for example "Kế hoạch: A/B" becomes "Kế hoạch_
        /// A_B".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            var invalidChars = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder();
            foreach (char c in name)
            {
                if (Array.IndexOf(invalidChars, c) >= 0 || c == '/' || c == '\\' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
                {
                    sb.Append('_');
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString().Trim();
        }

        public string EnsureValidTemplateFile(UserTemplateItem item)
        {
            return GetTemplateFullPath(item);
        }

        /// <summary>
        /// Seeds storage from a bundled sample folder: the first existing user_templates.json among
        /// the candidate paths is used, its folder's .docx files are copied where no file of that
        /// name exists, and its JSON becomes the metadata list only if none exists. Every error is
        /// swallowed, so seeding is best effort.
        /// </summary>
        public void EnsureSampleTemplatesExist()
        {
            try
            {
                EnsureDirectoryExists();

                // 1. Tìm kiếm thư mục chứa mẫu mẫu (templates/user_samples) tại nhiều vị trí
                string assemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                
                // Candidates are tried in order: beside the executing assembly, under the app base
                // directory, at a fixed absolute path, and under Constants.AppDataDirectory.
                string[] searchPaths = new string[]
                {
                    Path.Combine(assemblyDir ?? "", "templates", "user_samples", "user_templates.json"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates", "user_samples", "user_templates.json"),
                    Path.Combine(@"D:\Tool\V-Format Addin\templates\user_samples", "user_templates.json"),
                    Path.Combine(Constants.AppDataDirectory, "templates", "user_samples", "user_templates.json")
                };

                string sourceJson = null;
                foreach (var path in searchPaths)
                {
                    if (File.Exists(path))
                    {
                        sourceJson = path;
                        break;
                    }
                }

                if (!string.IsNullOrEmpty(sourceJson))
                {
                    string sourceDir = Path.GetDirectoryName(sourceJson);
                    if (Directory.Exists(sourceDir))
                    {
                        // Copy tất cả các file .docx trong thư mục mẫu sang thư mục nội bộ
                        string[] docxFiles = Directory.GetFiles(sourceDir, "*.docx");
                        foreach (var file in docxFiles)
                        {
                            string destFileName = Path.GetFileName(file);
                            string destFilePath = Path.Combine(TemplateStorageDirectory, destFileName);
                            // Existing files are skipped, so stored files with the same name are
                            // not overwritten; only .docx files are copied, not .doc or .dotx.
                            if (!File.Exists(destFilePath))
                            {
                                File.Copy(file, destFilePath, overwrite: true);
                            }
                        }
                    }

                    // Nếu danh mục nội bộ chưa tồn tại, copy file JSON metadata sang
                    if (!File.Exists(MetadataFilePath))
                    {
                        File.Copy(sourceJson, MetadataFilePath, overwrite: true);
                    }
                }
            }
            catch
            {
                // Bỏ qua lỗi khởi tạo mẫu mẫu
            }
        }
    }
}
