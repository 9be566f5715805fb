/*
 * Reads strings from the app's resource manager through UiText for a given culture. It checks
 * plain lookup, number formatting in that culture, and plural forms, including a plural result
 * passed as an argument to another.
 */
using System.Globalization;
using Valdazo.Services;
using Xunit;

namespace Valdazo.Tests.Localization;

public class UiTextTests
{
    /// <summary>
    /// Each call builds a UiText for a new CultureInfo over the same resources.
    /// </summary>
    private static UiText In(string code) => new(new CultureInfo(code), Valdazo.Assets.Localization.Resources.ResourceManager);

    [Theory]
    [InlineData("en", "Cancel")]
    [InlineData("ru", "Отмена")]
    [InlineData("uk", "Скасувати")]
    [InlineData("de", "Abbrechen")]
    [InlineData("pl", "Anuluj")]
    public void Indexer_ReadsTheLanguagesString(string code, string expected)
        => Assert.Equal(expected, In(code)["Common_Cancel"]);

    [Theory]
    [InlineData("en", "1,000")]
    [InlineData("de", "1.000")]
    public void Format_FormatsNumbersForTheLanguage(string code, string number)
        => Assert.Contains(number, In(code).Format("Queue_NotificationFolderTooLargeMessage", 1000));

    /// <summary>
    /// Russian uses three forms: 1 and 21 take the singular, 3 takes the few form, and 5 and 11
    /// take the many form. Polish 21 takes the many form, unlike Russian.
    /// </summary>
    [Theory]
    [InlineData("en", 1, "1 file")]
    [InlineData("en", 3, "3 files")]
    [InlineData("en", 5, "5 files")]
    [InlineData("ru", 1, "1 файл")]
    [InlineData("ru", 3, "3 файла")]
    [InlineData("ru", 5, "5 файлов")]
    [InlineData("ru", 11, "11 файлов")]
    [InlineData("ru", 21, "21 файл")]
    [InlineData("pl", 21, "21 plików")]
    public void Plural_PicksTheFormForTheCount(string code, int count, string expected)
        => Assert.Equal(expected, In(code).Plural("Uploads_FileCount", ("count", count)));

    [Fact]
    public void Plural_FillsEveryNamedArgument()
    {
        var text = In("en");
        // The stock count is rendered first and passed as a named argument to the summary, so a
        // plural result can fill another plural message.
        var stocks = text.Plural("Uploads_StockCount", ("count", 2));
        Assert.Equal("3 files to 2 stocks, 1 done",
            text.Plural("Upload_StockSummary", ("count", 3), ("stocks", stocks), ("done", 1)));
    }
}
