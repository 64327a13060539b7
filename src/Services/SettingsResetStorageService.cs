/*
 * Deletes two application storage folders one after the other and gathers each folder that could
 * not be removed into a result saying whether the reset fully succeeded.
 */
namespace BraroFen.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public sealed record SettingsResetStorageResult(
        bool Succeeded,
        IReadOnlyList<string> FailedPaths)
    {
        /// <summary>
        /// One shared instance with an empty list, returned whenever no folder failed.
        /// </summary>
        public static SettingsResetStorageResult Success { get; } = new(
            Succeeded: true,
            FailedPaths: []);
    }

    public sealed class SettingsResetStorageService : ISettingsResetStorageService
    {
        public SettingsResetStorageResult ClearApplicationStorage()
        {
            var failedPaths = new List<string>();
            // A failure here does not stop the second deletion; failed folders are listed in call
            // order.
            DeleteDirectory(AppStoragePaths.LocalAppDataRoot, failedPaths);
            DeleteDirectory(AppStoragePaths.TempRoot, failedPaths);

            return failedPaths.Count == 0
                ? SettingsResetStorageResult.Success
                : new SettingsResetStorageResult(Succeeded: false, FailedPaths: failedPaths);
        }

        private static void DeleteDirectory(string path, ICollection<string> failedPaths)
        {
            // A blank or absent folder counts as already cleared, not as a failure.
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return;
            }

            try
            {
                Directory.Delete(path, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are recorded; any other exception reaches the caller.
                failedPaths.Add(path);
            }
        }
    }
}
