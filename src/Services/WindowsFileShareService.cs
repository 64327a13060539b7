/*
 * Shares one existing file through the Windows share sheet of the application's main window.
 * ShareFileAsync checks the file, lazily binds a DataTransferManager to the main window's handle
 * through a COM interop interface, stores the path as the pending share and opens the share UI.
 * When the system later raises DataRequested, OnDataRequested takes and clears that path and fills
 * the request with the file. The lock-guarded pending path allows only one outstanding share, and
 * texts come from the service given to ConfigureLocalization, with English fallbacks.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT;

namespace BraroFen.Services;

public sealed class WindowsFileShareService : IFileShareService
{
    public static WindowsFileShareService Shared { get; } = new();

    /// <summary>
    /// Interface id handed to GetForWindow, which selects the interface returned as the raw
    /// pointer.
    /// </summary>
    private static readonly Guid DataTransferManagerInterfaceId = new(0xA5CAEE9B, 0x8708, 0x49D1, 0x8D, 0x36, 0x67, 0xD2, 0x5A, 0x8D, 0xA0, 0x0C);
    private readonly object sync = new();
    private DataTransferManager? dataTransferManager;
    private IDataTransferManagerInterop? interop;
    private IntPtr windowHandle;
    /// <summary>
    /// Set by ShareFileAsync and cleared by OnDataRequested or by a failed ShareFileAsync; while it
    /// is non-null, any further share request returns false.
    /// </summary>
    private string? pendingFilePath;
    private ILocalizationService? localizationService;

    public void ConfigureLocalization(ILocalizationService service)
    {
        localizationService = service ?? throw new ArgumentNullException(nameof(service));
    }

    public bool IsSupported
    {
        get
        {
            try
            {
                // Any exception from the version or support check is reported as unsupported
                // instead of reaching the caller.
                return OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0) && DataTransferManager.IsSupported();
            }
            catch
            {
                return false;
            }
        }
    }

    public bool CanShare(string? filePath)
    {
        return IsSupported && !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath);
    }

    public Task<bool> ShareFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // The token is only checked here, and true only means the share sheet was opened, not that
        // the user finished sharing.
        cancellationToken.ThrowIfCancellationRequested();

        if (!CanShare(filePath))
        {
            return Task.FromResult(false);
        }

        try
        {
            EnsureInitialized();

            lock (sync)
            {
                // A previous share has not yet been consumed by DataRequested, so its path is kept
                // rather than overwritten.
                if (pendingFilePath is not null)
                {
                    return Task.FromResult(false);
                }

                pendingFilePath = filePath;
            }

            interop!.ShowShareUIForWindow(windowHandle);
            return Task.FromResult(true);
        }
        catch
        {
            lock (sync)
            {
                // Clears only this call's own path, so a failure in EnsureInitialized while
                // another share is pending leaves that share's path in place.
                if (string.Equals(pendingFilePath, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    pendingFilePath = null;
                }
            }

            return Task.FromResult(false);
        }
    }

    private void EnsureInitialized()
    {
        if (dataTransferManager is not null && interop is not null && windowHandle != IntPtr.Zero)
        {
            return;
        }

        var mainWindow = Application.Current?.MainWindow ?? throw new InvalidOperationException("A main window is required for Windows sharing.");
        // The handle stays zero until the window has been created, which the check below turns
        // into a failure.
        windowHandle = new WindowInteropHelper(mainWindow).Handle;
        if (windowHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("The main window handle is not ready.");
        }

        // The DataTransferManager class object is queried for the interop interface, which allows
        // binding the manager to a desktop window handle.
        interop = DataTransferManager.As<IDataTransferManagerInterop>();
        var riid = DataTransferManagerInterfaceId;
        var abiObject = interop.GetForWindow(windowHandle, ref riid);
        // Wraps the raw pointer from GetForWindow in the projected DataTransferManager type.
        dataTransferManager = MarshalInterface<DataTransferManager>.FromAbi(abiObject);
        dataTransferManager.DataRequested += OnDataRequested;
    }

    /// <summary>
    /// Runs as an async void event handler; the path is taken and cleared first so a later share
    /// can start even if this one fails.
    /// </summary>
    private async void OnDataRequested(DataTransferManager sender, DataRequestedEventArgs args)
    {
        string? currentPath;
        lock (sync)
        {
            currentPath = pendingFilePath;
            pendingFilePath = null;
        }

        var request = args.Request;
        // The deferral keeps the request open across the await below, and the finally block
        // completes it on every path, including the early return.
        var deferral = request.GetDeferral();

        try
        {
            // The file may have been deleted or moved between ShareFileAsync and this event.
            if (string.IsNullOrWhiteSpace(currentPath) || !File.Exists(currentPath))
            {
                request.FailWithDisplayText(GetLocalizedShareFailure());
                return;
            }

            var storageFile = await StorageFile.GetFileFromPathAsync(currentPath);
            request.Data.Properties.Title = Path.GetFileName(currentPath);
            request.Data.Properties.Description = localizationService?.GetString("Share.Description.CreatedWithTaldetix") ?? "Created with BraroFen";
            request.Data.SetStorageItems(new[] { storageFile });
        }
        catch
        {
            request.FailWithDisplayText(GetLocalizedShareFailure());
        }
        finally
        {
            deferral.Complete();
        }
    }

    private string? GetLocalizedShareFailure()
    {
        return localizationService?.GetString("Share.Error.FileUnavailable") ?? "The file is no longer available or Windows sharing could not be opened.";
    }

    /// <summary>
    /// COM interface declaration; the methods must stay in the native vtable order after IUnknown.
    /// </summary>
    [ComImport]
    [Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDataTransferManagerInterop
    {
        IntPtr GetForWindow([In] IntPtr appWindow, [In] ref Guid riid);
        void ShowShareUIForWindow(IntPtr appWindow);
    }
}
