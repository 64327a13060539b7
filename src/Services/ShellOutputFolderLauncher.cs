/*
 * Opens folders and reveals files in the Windows shell, returning false for missing paths or the
 * filtered exceptions. OpenFolder hands an existing directory to SafeProcessLauncher. RevealFile
 * converts the folder and the file to shell item ID lists, selects the file's last item inside the
 * opened folder, and frees both lists whatever the outcome.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace BraroFen.Services;

public sealed class ShellOutputFolderLauncher : IOutputFolderLauncher
{
    public bool OpenFolder(string folderPath)
    {
        try
        {
            // The filter turns the expected shell, IO and argument exceptions into false.
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                return false;
            }

            return SafeProcessLauncher.TryOpenShell(folderPath);
        }
        catch (Exception exception) when (
            exception is Win32Exception or
            InvalidOperationException or
            UnauthorizedAccessException or
            IOException or
            ArgumentException)
        {
            return false;
        }
    }

    public bool RevealFile(string filePath)
    {
        // Both lists start at zero, so the finally block frees only what SHParseDisplayName
        // allocated.
        IntPtr folderIdList = IntPtr.Zero;
        IntPtr fileIdList = IntPtr.Zero;
        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            // The full path makes GetDirectoryName return the real parent even for relative input.
            string fullPath = Path.GetFullPath(filePath);
            string? folderPath = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                return false;
            }

            uint ignoredAttributes;
            // A nonzero HRESULT means parsing failed. The || skips parsing the file when the
            // folder fails.
            if (SHParseDisplayName(folderPath, IntPtr.Zero, out folderIdList, 0, out ignoredAttributes) != 0 ||
                SHParseDisplayName(fullPath, IntPtr.Zero, out fileIdList, 0, out ignoredAttributes) != 0)
            {
                return false;
            }

            // ILFindLastID returns a pointer into fileIdList rather than a new allocation, so it
            // must be used before the finally block frees that list.
            IntPtr itemId = ILFindLastID(fileIdList);
            if (itemId == IntPtr.Zero)
            {
                return false;
            }

            IntPtr[] itemIds = [itemId];
            // A zero HRESULT means the folder opened with the single item selected.
            return SHOpenFolderAndSelectItems(folderIdList, 1, itemIds, 0) == 0;
        }
        catch (Exception exception) when (
            exception is Win32Exception or
            InvalidOperationException or
            UnauthorizedAccessException or
            IOException or
            ArgumentException or
            ExternalException)
        {
            return false;
        }
        finally
        {
            if (folderIdList != IntPtr.Zero)
            {
                // Shell-allocated item ID lists are released with the COM task allocator.
                Marshal.FreeCoTaskMem(folderIdList);
            }

            if (fileIdList != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(fileIdList);
            }
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int SHParseDisplayName(
        string name,
        IntPtr bindingContext,
        out IntPtr itemIdList,
        uint attributesIn,
        out uint attributesOut);

    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(
        IntPtr folderIdList,
        uint itemCount,
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] itemIdLists,
        uint flags);

    [DllImport("shell32.dll")]
    private static extern IntPtr ILFindLastID(IntPtr itemIdList);
}
