/*
 * Exercises the JSON personalization repository and the template library against the data copied
 * beside the test assemblies. One test round-trips edited personalization through several load and
 * save cycles. The others check diacritic-insensitive search, where the metadata file is found,
 * the category list and counts, and that every name the add-in source passes to OpenTemplateHelper
 * is described in the metadata and ships as a readable .docx. DocumentText unzips a .docx and
 * returns its paragraph text. RepositoryRoot walks up from the bin folder to the solution, so the
 * add-in source can be read.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MelleRix.Core.Enums;
using MelleRix.Core.Personalization;
using MelleRix.Core.Serialization;
using MelleRix.Core.Templates;
using Xunit;

namespace MelleRix.Tests
{
    public class PersonalizationAndTemplateTests
    {
        public PersonalizationAndTemplateTests() { TestHome.Ensure(); }

        [Fact]
        public void PersonalizationSurvivesSaveAndLoadWithoutGrowingTheRecipients()
        {
            // A fresh folder, so the file starts absent; the first load gives the defaults, which
            // must hold at least one recipient.
            string config = Path.Combine(TestHome.NewFolder("config"), "mellerix_presets.json");
            var repository = new JsonProfileRepository(config);

            UserPersonalization p = repository.LoadPersonalization();
            int recipients = p.Recipients.Count;
            Assert.True(recipients > 0);
            p.SelectedAgencyId = p.AgenciesAdmin[0].Id;
            p.ActiveRulePack = RulePackType.HD05_VPTW;
            p.AmountFourAsTu = true;
            p.Recipients[0].Title = "Nơi nhận đã sửa";
            repository.SavePersonalization(p);

            // Three rounds of a fresh load followed by a save. If loading added the default
            // recipients to the saved ones, the count would grow each round and the first
            // assertion would fail.
            for (int i = 0; i < 3; i++)
            {
                var loaded = new JsonProfileRepository(config).LoadPersonalization();
                Assert.Equal(recipients, loaded.Recipients.Count);
                Assert.Equal("Nơi nhận đã sửa", loaded.Recipients[0].Title);
                Assert.Equal(p.SelectedAgencyId, loaded.SelectedAgencyId);
                Assert.Equal(RulePackType.HD05_VPTW, loaded.ActiveRulePack);
                Assert.True(loaded.AmountFourAsTu);
                new JsonProfileRepository(config).SavePersonalization(loaded);
            }
        }

        [Fact]
        public void TemplateSearchIgnoresDiacriticsAndCase()
        {
            var service = new TemplateLibraryService();

            // SearchAll returns sections; flattening them gives the template items. The unaccented
            // upper-case query must still match the accented titles.
            var found = service.SearchAll("QUYET DINH").SelectMany(s => s.Templates).ToList();

            Assert.Contains(found, t => t.File == "Mau_Quyet_dinh.docx");
            Assert.Contains(found, t => t.File == "Mau_Dang_Quyet_dinh.docx");
            Assert.DoesNotContain(found, t => t.File == "Mau_Cong_van_hanh_chinh.docx");
            // The accented lower-case query must give the same files in the same order as the
            // plain one.
            Assert.Equal(found.Select(t => t.File), service.SearchAll("quyết định").SelectMany(s => s.Templates).Select(t => t.File));
            Assert.Contains(service.SearchAll("don xin thoi viec").SelectMany(s => s.Templates), t => t.File == "Mau_Don_xin_thoi_viec.docx");
            // A query of only whitespace gives no sections at all.
            Assert.Empty(service.SearchAll("   "));
        }

        [Fact]
        public void TheShippedMetadataIsFoundBesideTheAssemblies()
        {
            string metadata = new TemplateLibraryService().MetadataFilePath;

            // The metadata path is compared as a full path under bin/templates.
            Assert.Equal(Path.GetFullPath(Path.Combine(BinDirectory, "templates", "templates_metadata.json")), metadata);
            // The generator script must not be shipped beside the metadata.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(metadata), "make_templates.py")));
        }

        [Fact]
        public void TheLibraryListsTheShippedCategories()
        {
            var service = new TemplateLibraryService();

            var categories = service.GetCategories();

            Assert.Equal(
                new[] { "Văn bản hành chính", "Văn bản Đảng", "Đơn thư & Cá nhân", "Chuyên ngành & Giáo dục", "Biểu mẫu của tôi" },
                categories.Select(c => c.Name));
            // The four shipped categories hold 64 templates. The user's category is left out
            // because its count depends on what other tests import.
            Assert.Equal(64, categories.Where(c => c.Name != "Biểu mẫu của tôi").Sum(c => c.TemplateCount));
            Assert.Contains("Cấp xã, phường", categories[0].Groups);
            var party = service.GetGroupSectionsByCategory("Văn bản Đảng", null);
            Assert.Contains(party, g => g.GroupName == "Văn bản của chi bộ" && g.Templates.Any(t => t.File == "Mau_Dang_Chi_bo_Nghi_quyet.docx"));
            // A group filter with an unaccented query narrows the party category to exactly one
            // template.
            Assert.Single(service.GetGroupSectionsByCategory("Văn bản Đảng", "bien ban sinh hoat").SelectMany(g => g.Templates));
        }

        [Fact]
        public void EveryTemplateTheRibbonOpensIsDescribedAndShipsAsAReadableDocx()
        {
            string addin = File.ReadAllText(Path.Combine(RepositoryRoot(), "MelleRix.Addin", "src", "MelleRix", "Addin", "Addin.cs"));
            // Captures each string literal passed to OpenTemplateHelper in the add-in source; the
            // doubled quotes are the verbatim-string escape for one quote. The sorted comparison
            // below fails if a ribbon name has no metadata entry, if an entry has no ribbon name,
            // or if either side holds a name twice.
            var names = Regex.Matches(addin, @"OpenTemplateHelper\(""([^""]+)""\)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            var service = new TemplateLibraryService();
            var items = service.GetAllTemplates().Where(t => !t.IsUserTemplate).ToList();

            Assert.Equal(64, names.Count);
            Assert.Equal(names.OrderBy(n => n), items.Select(t => t.File).OrderBy(n => n));
            foreach (string name in names)
            {
                TemplateItem item = items.Single(t => t.File == name);
                Assert.False(string.IsNullOrEmpty(item.Id) || string.IsNullOrEmpty(item.Title) || string.IsNullOrEmpty(item.Group), name);
                string path = service.GetTemplateFullPath(item);
                Assert.Equal(Path.GetFullPath(Path.Combine(BinDirectory, "templates", name)), path);

                string text = DocumentText(path);
                // Each shipped template must contain at least one of these heading texts; the
                // template name is the failure message.
                Assert.True(text.Contains("CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM") || text.Contains("ĐẢNG CỘNG SẢN VIỆT NAM")
                    || text.Contains("Phụ lục") || text.Contains("SAO Y") || text.Contains("KẾ HOẠCH BÀI DẠY") || text.Contains("TÊN BÀI DẠY"), name);
            }
            Assert.Contains("QUYẾT ĐỊNH", DocumentText(Path.Combine(BinDirectory, "templates", "Mau_Quyet_dinh.docx")));
            Assert.Contains("ĐẢNG CỘNG SẢN VIỆT NAM", DocumentText(Path.Combine(BinDirectory, "templates", "Mau_Dang_Nghi_quyet.docx")));
            Assert.Contains("Nơi nhận:", DocumentText(Path.Combine(BinDirectory, "templates", "Mau_Cong_van_hanh_chinh.docx")));
        }

        /// <summary>The test's bin folder (the assemblies themselves run from xunit's shadow copies).</summary>
        private static string BinDirectory => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>The paragraphs of word/document.xml, one a line.</summary>
        private static string DocumentText(string docx)
        {
            // The WordprocessingML main namespace, which qualifies the p and t elements read
            // below.
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            using (var zip = new ZipArchive(File.OpenRead(docx), ZipArchiveMode.Read))
            {
                // A .docx missing its content-types or relationships part fails here, before the
                // body is read.
                Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
                Assert.NotNull(zip.GetEntry("_rels/.rels"));
                using (Stream s = zip.GetEntry("word/document.xml").Open())
                {
                    XDocument doc = XDocument.Load(s);
                    // Each w:p becomes one line made of its w:t texts joined together, so a
                    // heading split over several runs still matches a Contains check.
                    return string.Join("\n", doc.Descendants(w + "p").Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value))));
                }
            }
        }

        private static string RepositoryRoot()
        {
            // Climbs from the bin folder until a folder holding MelleRix.sln is found; reaching
            // the root without one throws.
            for (var dir = new DirectoryInfo(BinDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "MelleRix.sln"))) return dir.FullName;
            throw new DirectoryNotFoundException("MelleRix.sln not found above " + BinDirectory);
        }
    }
}
