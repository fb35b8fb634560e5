/*
 * Runs the spell checker over Vietnamese sentences using a private copy of the shipped
 * dictionaries, so words added to the user dictionary land only in that copy. The tests cover
 * spelling suggestions, repeated words, the education orthography profile, the typo map and the
 * ignore list. They also check that an added word persists into a new service instance, that a
 * failing user-dictionary write surfaces through the Word controller, and that a missing data
 * folder still leaves a working service.
 */
using System;
using System.IO;
using System.Linq;
using MelleRix.Core.SpellCheck;
using MelleRix.Core.SpellCheck.Models;
using MelleRix.WordEngine.SpellCheck;
using MelleRix.WordHost;
using Xunit;

namespace MelleRix.Tests
{
    public class SpellCheckTests
    {
        private readonly string _dataDir;

        public SpellCheckTests()
        {
            TestHome.Ensure();
            // A private copy of the shipped data, so the user dictionary written here stays here.
            _dataDir = TestHome.NewFolder("dictionaries");
            // Copies only the top-level files of bin/dictionaries; subfolders are not copied.
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dictionaries")))
                File.Copy(file, Path.Combine(_dataDir, Path.GetFileName(file)));
        }

        [Fact]
        public void FindsAMisspelledSyllableARepeatedWordAndAVariantAndPassesACorrectSentence()
        {
            var service = new SpellCheckService(_dataDir);

            var issues = service.CheckText("Ủy ban nhân dân tỉnh đã ban hành quyêt định số 12.");
            // Exactly one Spelling issue must be reported; issues of other types may appear
            // alongside it.
            var spelling = Assert.Single(issues, i => i.Type == SpellCheckIssueType.Spelling);
            Assert.Equal("quyêt", spelling.Original);
            Assert.Equal("quyết", spelling.FirstSuggestion);

            var repeated = service.CheckText("Đề nghị các các đơn vị thực hiện.");
            Assert.Contains(repeated, i => i.Type == SpellCheckIssueType.Repetition);
            var date = service.CheckText("Họp vào ngày ngày 1/6 tại hội trường.");
            // The repeated word before a date is still reported, under REPEAT_WORD, with both
            // words as its original text.
            Assert.Equal("ngày ngày", Assert.Single(date, i => i.RuleId == "REPEAT_WORD").Original);

            // Under the education profile the upper-case heading gets exactly one issue, whose
            // first suggestion is "LÍ".
            var heading = service.CheckText("KẾ HOẠCH QUẢN LÝ DỰ ÁN", SpellCheckProfile.EducationOrthography);
            Assert.Equal("LÍ", Assert.Single(heading).FirstSuggestion);

            Assert.Empty(service.CheckText("Đề nghị các đơn vị thực hiện nghiêm túc kế hoạch này."));
        }

        [Fact]
        public void AWordAddedToTheUserDictionaryIsNoLongerFlaggedAfterARestart()
        {
            const string sentence = "Công ty Vinaxom đã nộp hồ sơ.";
            var service = new SpellCheckService(_dataDir);
            Assert.Contains(service.CheckText(sentence), i => i.Original == "Vinaxom");

            service.AddCustomWord("Vinaxom");

            Assert.DoesNotContain(service.CheckText(sentence), i => i.Original == "Vinaxom");
            // A new service reading the same folder also skips the word, so the addition reached
            // the file and not only memory.
            Assert.DoesNotContain(new SpellCheckService(_dataDir).CheckText(sentence), i => i.Original == "Vinaxom");
        }

        [Fact]
        public void AWordTheUserDictionaryCannotSaveReachesTheWindowAndStaysFlagged()
        {
            const string sentence = "Công ty Kao đã nộp hồ sơ.";
            // A folder where vi_user.dic goes: the append fails, as in a folder the user may not write to.
            Directory.CreateDirectory(Path.Combine(_dataDir, "vi_user.dic"));
            var controller = new WordSpellCheckController(new WordApplication(), new SpellCheckService(_dataDir));

            // ThrowsAny accepts any exception type, since the failure comes from the file system.
            Assert.ThrowsAny<Exception>(() => controller.AddToDictionary("Kao"));

            // A fresh service still flags the word, so nothing was saved.
            Assert.Contains(new SpellCheckService(_dataDir).CheckText(sentence), i => i.Original == "Kao");
        }

        [Fact]
        public void TypoMapAndIgnoredWordsDecideTheOutcome()
        {
            var service = new SpellCheckService(_dataDir);
            var typo = service.CheckText("Các nghành chức năng.").Single(i => i.Original == "nghành");
            Assert.Equal("ngành", typo.FirstSuggestion);

            // Ignoring the word removes the typo-map issue as well, leaving the sentence with no
            // issues.
            service.IgnoreWord("nghành");
            Assert.Empty(service.CheckText("Các nghành chức năng."));
        }

        [Fact]
        public void MissingDataLeavesTheServiceUsable()
        {
            // The folder does not exist; the test only requires a non-null result, not any
            // particular issues.
            var service = new SpellCheckService(Path.Combine(_dataDir, "absent"));
            Assert.NotNull(service.CheckText("Xin chào."));
        }
    }
}
