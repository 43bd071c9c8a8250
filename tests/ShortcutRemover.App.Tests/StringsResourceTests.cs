/*
 * Checks each translated string dictionary next to the test binaries against the English one. The
 * x:Key sets must be equal, and each string must hold the same {n} placeholders.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ShortcutRemover.App.Tests;

public sealed class StringsResourceTests
{
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    /// <summary>
    /// Placeholders are sorted per key, so a translation may reorder them: "{1} of {0}" and "{0},
    /// {1}" both give {0},{1}. A duplicate key makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string[]> Placeholders(string language) =>
        XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", $"Strings.{language}.xaml"))
            .Root!.Elements()
            .ToDictionary(
                element => (string)element.Attribute(Xaml + "Key")!,
                element => Regex.Matches(element.Value, @"\{\d+\}").Select(match => match.Value).Order().ToArray());

    [Theory]
    [InlineData("zh-CN")]
    [InlineData("es")]
    [InlineData("pt-BR")]
    [InlineData("hi-IN")]
    [InlineData("ar")]
    [InlineData("id-ID")]
    [InlineData("fr")]
    [InlineData("de")]
    [InlineData("ja-JP")]
    public void EachLanguageHoldsTheEnglishKeysWithTheSamePlaceholders(string language)
    {
        var english = Placeholders("en");
        var translated = Placeholders(language);

        // Both key lists are sorted first, so the order of the dictionary entries does not matter.
        Assert.Equal(english.Keys.Order(), translated.Keys.Order());
        Assert.All(english, pair => Assert.Equal(pair.Value, translated[pair.Key]));
    }
}
