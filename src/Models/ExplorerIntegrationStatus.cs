/*
 * Reports whether Explorer integration is installed, with a status message key and the registry
 * keys found.
 */
namespace BraroFen.Models;

public sealed record ExplorerIntegrationStatus(
    bool IsInstalled,
    string StatusMessageKey,
    IReadOnlyList<string> DetectedRegistryKeys);
