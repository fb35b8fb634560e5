using System.IO;
using System.Linq;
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
            string metadata = service.MetadataFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(metadata));
            File.WriteAllText(metadata, "[" +
                "{\"Id\":\"qd\",\"Name\":\"Quyết định cá biệt\",\"Title\":\"Quyết định\",\"File\":\"Mau_Quyet_dinh.docx\",\"Category\":\"Văn bản hành chính\",\"Group\":\"Quyết định\",\"Keywords\":[\"quyet dinh\"]}," +
                "{\"Id\":\"cv\",\"Name\":\"Công văn hành chính\",\"Title\":\"Công văn\",\"File\":\"Mau_Cong_van_hanh_chinh.docx\",\"Category\":\"Văn bản hành chính\",\"Group\":\"Công văn\",\"Keywords\":[\"cong van\"]}]");
            service.Reload();

            var found = service.SearchAll("QUYET DINH").SelectMany(s => s.Templates).ToList();

            Assert.Single(found);
            Assert.Equal("qd", found[0].Id);
            Assert.Empty(service.SearchAll("   "));
        }
    }
}
