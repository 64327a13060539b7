/*
 * Describes one PDF input: its path, display name, size, page count when known, encryption flag,
 * last modified time, and a validation state with an optional message key. IsValid reduces the
 * state to a single check, and ToString lists every member by name.
 */
using System;
using System.Text;

namespace BraroFen.Models;

public sealed record class PdfFileItem(
    string Path,
    string DisplayName,
    long FileSize,
    int? PageCount,
    bool IsEncrypted,
    DateTimeOffset? LastModifiedUtc,
    PdfValidationState ValidationState,
    string? ValidationMessageKey)
{
    /// <summary>
    /// Only PdfValidationState.Valid gives true; any other state gives false.
    /// </summary>
    public bool IsValid => ValidationState == PdfValidationState.Valid;

    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(nameof(PdfFileItem));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// A null PageCount, LastModifiedUtc or ValidationMessageKey interpolates as empty text,
    /// leaving "Name = " with nothing after it.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append($"{nameof(Path)} = {Path}");
        builder.Append($", {nameof(DisplayName)} = {DisplayName}");
        builder.Append($", {nameof(FileSize)} = {FileSize}");
        builder.Append($", {nameof(PageCount)} = {PageCount}");
        builder.Append($", {nameof(IsEncrypted)} = {IsEncrypted}");
        builder.Append($", {nameof(LastModifiedUtc)} = {LastModifiedUtc}");
        builder.Append($", {nameof(ValidationState)} = {ValidationState}");
        builder.Append($", {nameof(ValidationMessageKey)} = {ValidationMessageKey}");
        builder.Append($", {nameof(IsValid)} = {IsValid}");
        return true;
    }
}
