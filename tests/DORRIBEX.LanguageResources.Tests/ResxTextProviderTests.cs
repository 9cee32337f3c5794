/*
 * Tests that ResxTextProvider turns keys into English texts, fills arguments into them, marks keys
 * it lacks and maps the UI culture to a language it supports. Each test builds its provider
 * through ProviderFor, which sets CurrentUICulture first. The provider can also change
 * CurrentCulture, so SetUp and TearDown save and restore both cultures, keeping one test's culture
 * out of the next.
 */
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

    /// <summary>
    /// Sets the UI culture before constructing the provider. The locale defaults to null, meaning
    /// none is given.
    /// </summary>
    private static ResxTextProvider ProviderFor(string uiCulture, string locale = null)
    {
        CultureInfo.CurrentUICulture = new CultureInfo(uiCulture);
        return new ResxTextProvider(locale);
    }

    [Test]
    public void GetText_ReturnsTheTextOfTheKey()
    {
        var provider = ProviderFor("en-US");
        // Empty first two arguments give the bare key. In the next line the extra argument "Date"
        // is put into the text.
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
        // de-AT is not kept: the provider reports de-DE and also sets CurrentCulture to it. nl-NL
        // becomes nl-BE, and a pt-BR locale has no effect on a Swedish UI.
        Assert.That(provider.CurrentLanguage.Name, Is.EqualTo("de-DE"));
        Assert.That(CultureInfo.CurrentCulture.Name, Is.EqualTo("de-DE"));
        Assert.That(ProviderFor("nl-NL").CurrentLanguage.Name, Is.EqualTo("nl-BE"));
        Assert.That(ProviderFor("sv-SE", "pt-BR").CurrentLanguage.Name, Is.EqualTo("sv-SE"));
    }

    [Test]
    public void Locale_PortugueseHonoursTheGivenLocale()
    {
        // Only for Portuguese does the given locale win. Without a locale, even pt-BR is reported
        // as pt-PT.
        Assert.That(ProviderFor("pt-PT", "pt-BR").CurrentLanguage.Name, Is.EqualTo("pt-BR"));
        Assert.That(ProviderFor("pt-BR").CurrentLanguage.Name, Is.EqualTo("pt-PT"));
    }

    [TestCase("CoreOfficeFilter", "*.np")]
    [TestCase("EnviroNoiseOfficeFilter", "*.enp")]
    [TestCase("BuildingAcousticsPartnerFilter", "*.ba")]
    public void ProjectFilter_IsAFileDialogFilterOfTheAppsProjectFiles(string key, string pattern)
    {
        // FileDialog.Filter takes "name|pattern" pairs and throws ArgumentException on an odd number of parts.
        var parts = ProviderFor("en-US").GetText("", "", key).Split('|');
        Assert.That(parts.Length % 2, Is.Zero);
        // Odd-indexed parts are patterns. Expecting exactly one pattern means exactly one
        // name|pattern pair.
        Assert.That(parts.Where((part, i) => i % 2 == 1), Is.EqualTo(new[] { pattern }));
    }

    [Test]
    public void BuildingAcousticsPipe_TextsItMatchesResolve()
    {
        var provider = ProviderFor("en-US");
        // 010's fixtures send SwitchSubTask*Reverberation and SwitchSubTask*Result; the pipe compares them with these texts.
        Assert.That(provider.GetText("", "", "SubtaskHeaderReverberation"), Is.EqualTo("Reverberation"));
        Assert.That(provider.GetText("", "", "SubtaskHeaderResult"), Is.EqualTo("Result"));
        string[] keys = ["SubtaskHeaderLevels", "SubtaskHeaderList", "MeasurementsTask", "SetupTask", "ReportTab", "GeometrySettings",
            "CalculationSettings", "RoomSettings", "ReportSettings", "Rooms", "Partitions", "Airborne", "Impact", "Facade"];
        // A missing key comes back as "!key!", so no text starting with "!" means every key
        // resolves.
        Assert.That(keys.Select(key => provider.GetText("", "", key)), Has.None.StartsWith("!"));
    }
}
