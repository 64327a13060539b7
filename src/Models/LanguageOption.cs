/*
 * Pairs a language code with its name, shown as "EN - English".
 */
namespace BraroFen.Models;

public sealed record LanguageOption(string Code, string Name)
{
    public string DisplayName => $"{Code.ToUpperInvariant()} - {Name}";

    public override string ToString() => DisplayName;
}
