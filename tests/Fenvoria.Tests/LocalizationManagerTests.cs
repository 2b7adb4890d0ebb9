/*
 * Checks LocalizationManager's string lookup under English: a known key gives its text and an
 * unknown key comes back unchanged.
 */
using System.Globalization;
using Fenvoria.I18n;
using Xunit;

namespace Fenvoria.Tests;

public class LocalizationManagerTests
{
    [Fact]
    public void LookupString_ReturnsEnglishTextOrTheKeyItself()
    {
        var i18n = LocalizationManager.Instance;
        i18n.ApplyCulture(CultureInfo.GetCultureInfo("en"));

        Assert.Equal("Cancel", i18n.LookupString("Common_Cancel"));
        Assert.Equal("No_Such_Key", i18n.LookupString("No_Such_Key"));
    }
}
