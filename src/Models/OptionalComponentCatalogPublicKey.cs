/*
 * Pairs a key id with public key bytes; record equality compares that array by reference.
 */
namespace BraroFen.Models;

public sealed record OptionalComponentCatalogPublicKey(
    string KeyId,
    byte[] SubjectPublicKeyInfo);
