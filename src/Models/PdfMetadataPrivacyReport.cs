/*
 * Summarises what a PDF reveals: readability, encryption, a likely signature, page count, and
 * which standard or custom metadata fields are present.
 */
namespace BraroFen.Models;

public sealed record PdfMetadataPrivacyReport(
    bool IsReadable,
    bool IsEncrypted,
    bool HasLikelyDigitalSignature,
    int? PageCount,
    bool HasTitle,
    bool HasAuthor,
    bool HasSubject,
    bool HasKeywords,
    bool HasCreator,
    bool HasProducer,
    bool HasCustomMetadata,
    string? ValidationMessageKey = null)
{
    public bool HasAnyMetadata =>
        HasTitle || HasAuthor || HasSubject || HasKeywords || HasCreator || HasProducer || HasCustomMetadata;

    /// <summary>
    /// Unreadable reports set every field flag false and PageCount null, so HasAnyMetadata is
    /// false.
    /// </summary>
    public static PdfMetadataPrivacyReport Unreadable(bool isEncrypted, bool hasLikelyDigitalSignature, string validationMessageKey) =>
        new(false, isEncrypted, hasLikelyDigitalSignature, null, false, false, false, false, false, false, false, validationMessageKey);
}
