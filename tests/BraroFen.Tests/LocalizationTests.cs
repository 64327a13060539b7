/*
 * Checks that the shipped English localization file has a non-empty string for every key the
 * source code asks for. It scans the src folder found above the test output for calls that match
 * KeyCall and adds the built Language keys. It then resolves each key through the localization
 * service and formats every Format key with nine sample arguments.
 */
using System.Text.RegularExpressions;

namespace BraroFen.Tests;

public sealed class LocalizationTests
{
    // A whole key literal passed straight to the service: localizationService.GetString("Key") or
    // .Format("Key", ...), also across line breaks; string.Format("...") is a format, not a key,
    // and a literal followed by "+" is only the start of a built key.
    private static readonly Regex KeyCall = new(@"(?<![Ss]tring)\.(GetString|Format)\(\s*""([A-Za-z][\w.]*\w)""\s*[,)]", RegexOptions.Compiled);

    [Fact]
    public void ShippedEnglishFileResolvesEveryKeyTheCodeAsksFor()
    {
        var src = FindSourceFolder();
        var calls = Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories)
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") && !path.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"))
            .SelectMany(path => KeyCall.Matches(File.ReadAllText(path)))
            .Select(match => (Method: match.Groups[1].Value, Key: match.Groups[2].Value))
            .Distinct()
            .ToList();
        // OcrLanguagePackViewModel builds "Language." + code for each supported interface language.
        calls.AddRange(JsonLocalizationService.SupportedCodes.Select(code => (Method: "GetString", Key: "Language." + code)));
        var localization = new JsonLocalizationService(localizationDirectory: Path.Combine(AppContext.BaseDirectory, "Localization"));
        // Nine integer arguments let placeholders up to {8} format. A text that needs more, or is
        // malformed, throws FormatException and is listed as unparsable.
        var args = Enumerable.Range(1, 9).Cast<object>().ToArray();

        var missing = calls.Where(call => string.IsNullOrWhiteSpace(localization.GetString(call.Key))).Select(call => call.Key).Distinct().ToList();
        var unparsable = calls.Where(call => call.Method == "Format").Where(call =>
        {
            try { return string.IsNullOrWhiteSpace(localization.Format(call.Key, args)); }
            catch (FormatException) { return true; }
        }).Select(call => call.Key).ToList();

        // A low count means the scan found little or nothing, which would let the empty checks
        // below pass without testing anything.
        Assert.True(calls.Count > 500, $"Only {calls.Count} keys found under {src}.");
        Assert.Empty(missing);
        Assert.Empty(unparsable);
    }

    private static string FindSourceFolder()
    {
        // Walks up from the test output folder until a parent folder holds src/BraroFen.csproj.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            var src = Path.Combine(folder.FullName, "src");
            if (File.Exists(Path.Combine(src, "BraroFen.csproj"))) return src;
        }

        throw new DirectoryNotFoundException("No src/BraroFen.csproj above " + AppContext.BaseDirectory);
    }
}
