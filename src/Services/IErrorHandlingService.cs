namespace BraroFen.Services;

/// <summary>Central handler that reports unhandled exceptions to the user.</summary>
public interface IErrorHandlingService
{
    Task ShowUnhandledExceptionAsync(
        Exception exception,
        string featureArea,
        CancellationToken cancellationToken = default);
}
