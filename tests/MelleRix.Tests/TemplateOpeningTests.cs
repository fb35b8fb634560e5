/*
 * Opens templates through WordToolEngine.OpenTemplate on a WordHost WordApplication and reads the
 * active document's text. It covers three cases: a built-in name resolved against bin/templates, a
 * name that is not there with its exact error text, and a user template imported through
 * UserTemplateService, listed by the library and opened by its full path.
 */
using System.IO;
using MelleRix.Core.Templates;
using MelleRix.WordEngine;
using MelleRix.WordHost;
using Microsoft.Office.Interop.Word;
using Xunit;

namespace MelleRix.Tests
{
    /// <summary>
    /// Opening templates as the ribbon and the template library do after the licence check, on the
    /// stand-in Word.
    /// </summary>
    public class TemplateOpeningTests
    {
        public TemplateOpeningTests() { TestHome.Ensure(); }

        [Fact]
        public void ARibbonTemplateOpensAsANewDocumentHoldingTheTemplateText()
        {
            var word = new WordApplication();
            string error;

            // The error text is passed as the failure message, so a failed open shows why.
            Assert.True(WordToolEngine.OpenTemplate(word, "Mau_Quyet_dinh.docx", out error), error);

            Document opened = word.ActiveDocument;
            Assert.Contains("QUYẾT ĐỊNH", opened.Content.Text);
            Assert.Contains("Độc lập - Tự do - Hạnh phúc", opened.Content.Text);
            // The document's path must differ from the template file, so the template was opened
            // as a new document and not edited in place.
            Assert.NotEqual(Path.Combine(TemplatesFolder, "Mau_Quyet_dinh.docx"), opened.FullName);
        }

        [Fact]
        public void AMissingTemplateGivesTheErrorText()
        {
            string error;
            Assert.False(WordToolEngine.OpenTemplate(new WordApplication(), "Mau_Khong_co.docx", out error));
            // The message embeds the requested file name in quotes.
            Assert.Equal("Không tìm thấy tệp biểu mẫu 'Mau_Khong_co.docx' trong thư mục templates.", error);
        }

        [Fact]
        public void AnImportedUserTemplateIsListedAndOpens()
        {
            var users = UserTemplateService.Instance;
            string error;
            // Imports a shipped template under a new title; UserTemplateService.Instance is
            // shared, so the item stays for later tests.
            UserTemplateItem item = users.ImportTemplate(Path.Combine(TemplatesFolder, "Mau_To_trinh.docx"), "Tờ trình của phòng", "mẫu riêng", out error);
            Assert.NotNull(item);
            var library = new TemplateLibraryService();
            // A new library instance must list the imported item under the same Id and mark it as
            // a user template.
            Assert.Contains(library.GetAllTemplates(), t => t.Id == item.Id && t.IsUserTemplate);

            var word = new WordApplication();
            Assert.True(WordToolEngine.OpenTemplate(word, users.GetTemplateFullPath(item), out error), error);
            Assert.Contains("TỜ TRÌNH", word.ActiveDocument.Content.Text);
        }

        private static string TemplatesFolder => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "templates");
    }
}
