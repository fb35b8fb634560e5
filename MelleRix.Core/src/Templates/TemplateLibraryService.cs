/*
 * Serves a catalogue of document templates: built-in entries read from a JSON metadata file found
 * by probing a list of folders, followed by the user's own templates converted into the same
 * TemplateItem shape. GetAllTemplates loads this combined list under a lock and caches it, and the
 * category, section, search and id-lookup methods all work on that list. Searches compare
 * lowercased, accent-free text produced by NormalizeForSearch. Reload drops the cache and the
 * resolved metadata path so the next query reads everything again, and GetTemplateFullPath maps an
 * item to a file on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using MelleRix.Core.Common;

namespace MelleRix.Core.Templates
{
    /// <summary>
    /// Catalogue of built-in templates from the metadata JSON plus the user's own templates, cached
    /// after the first successful load until Reload is called.
    /// </summary>
    public class TemplateLibraryService
    {
        /// <summary>
        /// Shared instance created on first access; the public constructor still allows separate
        /// instances, each with its own cache.
        /// </summary>
        public static TemplateLibraryService Instance => _instance.Value;
        private static readonly Lazy<TemplateLibraryService> _instance = new Lazy<TemplateLibraryService>(() => new TemplateLibraryService());

        /// <summary>
        /// Guards _allTemplates and _resolvedMetadataPath in Reload and GetAllTemplates.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Null until a load finishes without a metadata read error; the cached list itself is
        /// handed to every caller.
        /// </summary>
        private List<TemplateItem> _allTemplates;
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so a large metadata file is not rejected by the
        /// serializer's default length limit.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// First metadata path found on disk, stored as a full path and reused while that file
        /// still exists.
        /// </summary>
        private string _resolvedMetadataPath;

        public TemplateLibraryService()
        {
        }

        public string MetadataFilePath
        {
            get
            {
                // A cached path whose file has since vanished falls through to probing again.
                if (!string.IsNullOrEmpty(_resolvedMetadataPath) && File.Exists(_resolvedMetadataPath))
                {
                    return _resolvedMetadataPath;
                }

                string execPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string[] candidates = new[]
                {
                    Path.Combine(execPath, "templates", "templates_metadata.json"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates", "templates_metadata.json"),
                    Path.Combine(execPath, "..", "templates", "templates_metadata.json"),
                    Path.Combine(execPath, "..", "..", "templates", "templates_metadata.json"),
                    @"D:\Tool\V-Format Addin\templates\templates_metadata.json",
                    Path.Combine(Constants.ProgramDirectory, "templates", "templates_metadata.json"),
                    Path.Combine(Constants.AppDataDirectory, "templates", "templates_metadata.json"),
                    @"d:\Tool\V-Format\templates\templates_metadata.json"
                };

                // Candidates are tried in order and the first existing one wins; an error while
                // checking one candidate is ignored so the search goes on.
                foreach (var c in candidates)
                {
                    try
                    {
                        if (File.Exists(c))
                        {
                            _resolvedMetadataPath = Path.GetFullPath(c);
                            return _resolvedMetadataPath;
                        }
                    }
                    catch { }
                }

                // When nothing exists, the app-data path is returned but not cached, so a file
                // created there later is found; GetAllTemplates then skips the built-in part.
                return Path.Combine(Constants.AppDataDirectory, "templates", "templates_metadata.json");
            }
        }

        public void Reload()
        {
            lock (_lock)
            {
                _allTemplates = null;
                _resolvedMetadataPath = null;
            }
        }

        /// <summary>
        /// Returns the cached list if present; otherwise it reads built-ins, appends user
        /// templates, and caches the result unless reading or parsing the metadata threw. A missing
        /// or blank metadata file is not a failure, so a list of only user templates is cached.
        /// Built-ins come first, so GetTemplateById prefers a built-in over a user template with
        /// the same id.
        /// </summary>
        public List<TemplateItem> GetAllTemplates()
        {
            lock (_lock)
            {
                if (_allTemplates != null)
                    return _allTemplates;

                var list = new List<TemplateItem>();
                string metaPath = MetadataFilePath;
                bool metadataLoadFailed = false;

                // 1. Load built-in templates from the metadata file
                if (File.Exists(metaPath))
                {
                    try
                    {
                        string json = File.ReadAllText(metaPath, Encoding.UTF8);
                        if (!string.IsNullOrWhiteSpace(json))
                        {
                            var items = _serializer.Deserialize<List<TemplateItem>>(json);
                            if (items != null)
                            {
                                list.AddRange(items);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        metadataLoadFailed = true;
                        System.Diagnostics.Debug.WriteLine("Failed to load template metadata from " + metaPath + ": " + ex);
                    }
                }

                // 2. Load User Templates
                try
                {
                    // Any error here is swallowed: user templates already added stay in the list,
                    // and the list is still cached.
                    var userTemplates = UserTemplateService.Instance.GetAllTemplates();
                    if (userTemplates != null && userTemplates.Count > 0)
                    {
                        foreach (var ut in userTemplates)
                        {
                            // Each user template goes into the fixed personal category and group
                            // with IsUserTemplate set, and its lowercased name is added as a
                            // keyword so searches find it.
                            list.Add(new TemplateItem
                            {
                                Id = ut.Id,
                                Name = ut.Name,
                                Title = ut.Name,
                                ShortTitle = ut.Name,
                                File = ut.FileName,
                                Category = "Biểu mẫu của tôi",
                                Group = "Mẫu cá nhân của tôi",
                                TemplateNumber = "Cá nhân",
                                Source = "Thư viện cá nhân",
                                Description = string.IsNullOrEmpty(ut.Description) ? "Biểu mẫu người dùng tự thêm vào hệ thống" : ut.Description,
                                IsUserTemplate = true,
                                Keywords = new List<string> { "ca nhan", "bieu mau cua toi", ut.Name.ToLower() },
                                Type = "USER_TEMPLATE"
                            });
                        }
                    }
                }
                catch { }

                // A failed metadata read is not cached, so the next call tries the file again.
                if (!metadataLoadFailed)
                    _allTemplates = list;
                return list;
            }
        }

        /// <summary>
        /// Emits categories in this fixed order, matching template categories case-insensitively.
        /// Empty categories are left out except the personal one, which is always listed, even with
        /// a count of 0. Templates whose category is not in the list appear in no entry.
        /// </summary>
        public IReadOnlyList<TemplateCategoryItem> GetCategories()
        {
            var all = GetAllTemplates();
            var result = new List<TemplateCategoryItem>();

            var orderedCategories = new List<string>
            {
                "Thi đua – Khen thưởng",
                "Văn bản hành chính",
                "Lực lượng vũ trang & Quân đội",
                "Công an nhân dân",
                "Văn bản Đảng",
                "Văn bản Đoàn TNCS Hồ Chí Minh",
                "Đơn thư & Cá nhân",
                "Chuyên ngành & Giáo dục",
                "Biểu mẫu của tôi"
            };

            var icons = new Dictionary<string, string>
            {
                { "Thi đua – Khen thưởng", "🏆" },
                { "Văn bản hành chính", "🏛\uFE0F" },
                { "Văn bản Đảng", "🚩" },
                { "Văn bản Đoàn TNCS Hồ Chí Minh", "🌟" },
                { "Đơn thư & Cá nhân", "✍\uFE0F" },
                { "Lực lượng vũ trang & Quân đội", "🎖\uFE0F" },
                { "Công an nhân dân", "🛡\uFE0F" },
                { "Chuyên ngành & Giáo dục", "📖" },
                { "Biểu mẫu của tôi", "⭐" }
            };

            var descriptions = new Dictionary<string, string>
            {
                { "Thi đua – Khen thưởng", "Đầy đủ 13 mẫu Phụ lục Nghị định 152/2025/NĐ-CP chuẩn Quốc gia" },
                { "Văn bản hành chính", "Biểu mẫu thể thức hành chính chuẩn Nghị định 30/2020/NĐ-CP" },
                { "Văn bản Đảng", "Biểu mẫu văn bản Đảng chuẩn Hướng dẫn 05-HD/VPTW" },
                { "Văn bản Đoàn TNCS Hồ Chí Minh", "Biểu mẫu văn bản Đoàn chuẩn Hướng dẫn 29-HD/TWĐTN-VP" },
                { "Đơn thư & Cá nhân", "Đơn từ, tường trình, cam kết và giấy ủy quyền chuẩn thể thức" },
                { "Lực lượng vũ trang & Quân đội", "22 mẫu Phụ lục III Thông tư 68/2023/TT-BQP và bộ mẫu Quân sự cấp xã" },
                { "Công an nhân dân", "Văn bản Công an nhân dân theo Thông tư 26/2019/TT-BCA (VBHN 08/VBHN-BCA)" },
                { "Chuyên ngành & Giáo dục", "Văn bản hợp nhất (VBHN), Kế hoạch bài dạy 5512..." },
                { "Biểu mẫu của tôi", "Kho lưu trữ biểu mẫu cá nhân hóa do bạn quản lý và thêm mới" }
            };

            foreach (var catName in orderedCategories)
            {
                var templatesInCat = all.Where(t => string.Equals(t.Category, catName, StringComparison.OrdinalIgnoreCase)).ToList();
                if (templatesInCat.Count > 0 || catName == "Biểu mẫu của tôi")
                {
                    // Group names keep first-appearance order with null shown as "Chung"; Distinct
                    // compares exactly, so names differing only in case stay separate.
                    var groups = templatesInCat.Select(t => t.Group ?? "Chung").Distinct().ToList();
                    // The id lowercases the name and turns spaces into underscores and en dashes
                    // into hyphens, e.g. "Văn bản Đảng" gives "văn_bản_đảng"; diacritics are kept.
                    result.Add(new TemplateCategoryItem
                    {
                        Id = catName.ToLower().Replace(" ", "_").Replace("–", "-"),
                        Name = catName,
                        Icon = icons.ContainsKey(catName) ? icons[catName] : "📄",
                        Description = descriptions.ContainsKey(catName) ? descriptions[catName] : "",
                        TemplateCount = templatesInCat.Count,
                        Groups = groups
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Returns one category's templates (case-insensitive match), optionally filtered by the
        /// query, split into group sections. Without a fixed order, sections follow the first
        /// appearance of each group, and templates without a group fall under "Khác".
        /// </summary>
        public IReadOnlyList<TemplateGroupSection> GetGroupSectionsByCategory(string categoryName, string searchQuery)
        {
            var all = GetAllTemplates();
            var query = all.Where(t => string.Equals(t.Category, categoryName, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                string normQuery = NormalizeForSearch(searchQuery);
                query = query.Where(t => MatchesTemplate(t, normQuery));
            }

            var templates = query.ToList();

            // Specific logical grouping order for Thi đua – Khen thưởng
            List<string> orderedGroups = null;
            // Only this category has a fixed group order; its listed groups come first, then any
            // others.
            if (string.Equals(categoryName, "Thi đua – Khen thưởng", StringComparison.OrdinalIgnoreCase))
            {
                orderedGroups = new List<string>
                {
                    "Hồ sơ đề nghị",
                    "Danh hiệu thi đua",
                    "Khen thưởng công trạng",
                    "Khen thưởng đột xuất",
                    "Khen thưởng quá trình cống hiến",
                    "Khen thưởng chuyên đề",
                    "Danh hiệu Anh hùng",
                    "Khen thưởng đối ngoại",
                    "Sáng kiến – Khoa học, công nghệ và đổi mới sáng tạo"
                };
            }

            var grouped = templates.GroupBy(t => t.Group ?? "Khác");
            var sections = new List<TemplateGroupSection>();

            if (orderedGroups != null)
            {
                foreach (var gName in orderedGroups)
                {
                    // Case-insensitive here, so differently cased spellings of a listed group
                    // merge under the listed name; templates with a null group never match and
                    // land in the "Khác" section added below.
                    var items = templates.Where(t => string.Equals(t.Group, gName, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (items.Count > 0)
                    {
                        sections.Add(new TemplateGroupSection
                        {
                            GroupName = gName,
                            Templates = items
                        });
                    }
                }

                // Also add remaining groups not in orderedGroups
                foreach (var grp in grouped)
                {
                    // GroupBy keys are exact, but this check ignores case, so a group already
                    // shown under a listed name is not added twice.
                    if (!orderedGroups.Any(g => string.Equals(g, grp.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        sections.Add(new TemplateGroupSection
                        {
                            GroupName = grp.Key,
                            Templates = grp.ToList()
                        });
                    }
                }
            }
            else
            {
                foreach (var grp in grouped)
                {
                    sections.Add(new TemplateGroupSection
                    {
                        GroupName = grp.Key,
                        Templates = grp.ToList()
                    });
                }
            }

            return sections;
        }

        /// <summary>
        /// Searches all categories and returns one section per category in first-appearance order,
        /// with uncategorized templates under "Khác"; a blank query gives an empty list, not
        /// everything.
        /// </summary>
        public IReadOnlyList<TemplateGroupSection> SearchAll(string searchQuery)
        {
            if (string.IsNullOrWhiteSpace(searchQuery))
                return new List<TemplateGroupSection>();

            string normQuery = NormalizeForSearch(searchQuery);
            var all = GetAllTemplates();

            var matched = all.Where(t => MatchesTemplate(t, normQuery)).ToList();

            var grouped = matched.GroupBy(t => t.Category ?? "Khác");
            var sections = new List<TemplateGroupSection>();

            foreach (var grp in grouped)
            {
                sections.Add(new TemplateGroupSection
                {
                    GroupName = grp.Key,
                    Templates = grp.ToList()
                });
            }

            return sections;
        }

        /// <summary>
        /// Case-insensitive id match returning the first hit, or null.
        /// </summary>
        public TemplateItem GetTemplateById(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            return GetAllTemplates().FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Built-in items probe the same folders as the metadata file and otherwise return
        /// item.File unchanged, so the result may not exist; a built-in item with no file name
        /// gives null.
        /// </summary>
        public string GetTemplateFullPath(TemplateItem item)
        {
            if (item == null)
                return null;

            if (item.IsUserTemplate)
            {
                // If the id is unknown to UserTemplateService, a new UserTemplateItem holding only
                // the file name is used instead.
                var userT = UserTemplateService.Instance.GetTemplateById(item.Id) ?? new UserTemplateItem { FileName = item.File };
                string upath = UserTemplateService.Instance.GetTemplateFullPath(userT);
                // An empty path, a missing file or a file under 500 bytes goes to
                // EnsureValidTemplateFile, whose result is returned without further checks.
                if (string.IsNullOrEmpty(upath) || !File.Exists(upath) || new FileInfo(upath).Length < 500)
                {
                    upath = UserTemplateService.Instance.EnsureValidTemplateFile(userT);
                }
                return upath;
            }

            string file = item.File;
            if (string.IsNullOrEmpty(file))
                return null;

            string execPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string[] candidates = new[]
            {
                Path.Combine(execPath, "templates", file),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates", file),
                Path.Combine(execPath, "..", "templates", file),
                Path.Combine(execPath, "..", "..", "templates", file),
                Path.Combine(@"D:\Tool\V-Format Addin\templates", file),
                Path.Combine(Constants.ProgramDirectory, "templates", file),
                Path.Combine(Constants.AppDataDirectory, "templates", file),
                Path.Combine(@"d:\Tool\V-Format\templates", file)
            };

            foreach (var c in candidates)
            {
                try
                {
                    if (File.Exists(c))
                        return Path.GetFullPath(c);
                }
                catch { }
            }

            return file;
        }

        /// <summary>
        /// Returns true on the first field whose normalized text contains the already-normalized
        /// query: template number first, then title, short title, name, description, group,
        /// category, source and keywords.
        /// </summary>
        private bool MatchesTemplate(TemplateItem item, string normalizedQuery)
        {
            if (item == null || string.IsNullOrEmpty(normalizedQuery))
                return false;

            // 1. Check Số mẫu (Template number) robustly
            if (!string.IsNullOrEmpty(item.TemplateNumber))
            {
                string numNorm = NormalizeForSearch(item.TemplateNumber);
                
                // Containment is tested both ways, so number "01" matches queries "1", "01" and
                // "mau so 01". User templates carry the number "Cá nhân", normalized to "ca nhan",
                // so any query containing that matches every user template.
                if (numNorm.Contains(normalizedQuery) || normalizedQuery.Contains(numNorm))
                    return true;

                // The prefixes catch partial queries neither test above covers: "mau so 0" is not
                // in "01" and does not contain it, but is contained in "mau so 01".
                if (("mau " + numNorm).Contains(normalizedQuery))
                    return true;

                if (("mau so " + numNorm).Contains(normalizedQuery))
                    return true;
            }

            if (!string.IsNullOrEmpty(item.Title) && NormalizeForSearch(item.Title).Contains(normalizedQuery))
                return true;

            if (!string.IsNullOrEmpty(item.ShortTitle) && NormalizeForSearch(item.ShortTitle).Contains(normalizedQuery))
                return true;

            if (!string.IsNullOrEmpty(item.Name) && NormalizeForSearch(item.Name).Contains(normalizedQuery))
                return true;

            if (!string.IsNullOrEmpty(item.Description) && NormalizeForSearch(item.Description).Contains(normalizedQuery))
                return true;

            if (!string.IsNullOrEmpty(item.Group) && NormalizeForSearch(item.Group).Contains(normalizedQuery))
                return true;

            if (!string.IsNullOrEmpty(item.Category) && NormalizeForSearch(item.Category).Contains(normalizedQuery))
                return true;

            if (!string.IsNullOrEmpty(item.Source) && NormalizeForSearch(item.Source).Contains(normalizedQuery))
                return true;

            if (item.Keywords != null)
            {
                foreach (var kw in item.Keywords)
                {
                    if (!string.IsNullOrEmpty(kw) && NormalizeForSearch(kw).Contains(normalizedQuery))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lowercases, trims, strips diacritics and turns en and em dashes into hyphens, e.g. "Mẫu
        /// số 01" becomes "mau so 01"; queries and fields both pass through it so they compare
        /// alike.
        /// </summary>
        private string NormalizeForSearch(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            string norm = text.ToLowerInvariant().Trim();
            norm = RemoveDiacritics(norm);
            norm = norm.Replace("–", "-").Replace("—", "-");
            return norm;
        }

        /// <summary>
        /// Decomposes to NFD, drops every non-spacing mark and recomposes. đ and Đ have no
        /// decomposable mark, so they are mapped to d explicitly, Đ also becoming lowercase.
        /// </summary>
        private string RemoveDiacritics(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            string normalized = text.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char c in normalized)
            {
                var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                if (category != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            string res = sb.ToString().Normalize(NormalizationForm.FormC);
            res = res.Replace('đ', 'd').Replace('Đ', 'd');
            return res;
        }
    }
}
