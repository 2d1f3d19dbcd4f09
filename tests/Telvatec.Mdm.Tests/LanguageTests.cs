using Telvatec.Common.Language;
using Xunit;

namespace Telvatec.Mdm.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void PropertiesReturnTheirNeutralTexts()
        {
            // The neutral texts are German, so these hold only where no other culture's text is
            // picked.
            Assert.Equal("Fehler!", Language.Error);
            Assert.Equal("Übernehmen", Language.ButtonApply);
        }
    }
}
