using System.Globalization;
using DORRIBEX.LanguageResources;
using NUnit.Framework;

namespace DORRIBEX.LanguageResources.Tests;

public class ResxTextProviderTests
{
    private CultureInfo _culture, _uiCulture;

    [SetUp]
    public void SaveCulture() => (_culture, _uiCulture) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);

    [TearDown]
    public void RestoreCulture() => (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (_culture, _uiCulture);

    private static ResxTextProvider ProviderFor(string uiCulture, string locale = null)
    {
        CultureInfo.CurrentUICulture = new CultureInfo(uiCulture);
        return new ResxTextProvider(locale);
    }

    [Test]
    public void GetText_ReturnsTheTextOfTheKey()
    {
        var provider = ProviderFor("en-US");
        Assert.That(provider.GetText("", "", "BatteryAlertTitle"), Is.EqualTo("Battery Alert"));
        Assert.That(provider.GetText(null, null, "PropertyIsMissing", "Date"), Is.EqualTo("Invalid measurement: Date is missing."));
    }

    [Test]
    public void GetText_MissingKey_GivesTheNameInExclamationMarks()
    {
        // "Main.About" is looked up, not "About".
        Assert.That(ProviderFor("en-US").GetText("", "Main", "About"), Is.EqualTo("!About!"));
    }

    [Test]
    public void Locale_RegionOfALanguageIsReplacedByItsMainRegion()
    {
        var provider = ProviderFor("de-AT");
        Assert.That(provider.CurrentLanguage.Name, Is.EqualTo("de-DE"));
        Assert.That(CultureInfo.CurrentCulture.Name, Is.EqualTo("de-DE"));
        Assert.That(ProviderFor("nl-NL").CurrentLanguage.Name, Is.EqualTo("nl-BE"));
        Assert.That(ProviderFor("sv-SE", "pt-BR").CurrentLanguage.Name, Is.EqualTo("sv-SE"));
    }

    [Test]
    public void Locale_PortugueseHonoursTheGivenLocale()
    {
        Assert.That(ProviderFor("pt-PT", "pt-BR").CurrentLanguage.Name, Is.EqualTo("pt-BR"));
        Assert.That(ProviderFor("pt-BR").CurrentLanguage.Name, Is.EqualTo("pt-PT"));
    }
}
