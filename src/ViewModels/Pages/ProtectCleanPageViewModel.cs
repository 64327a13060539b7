/*
 * A single-document page that protects a file with a password, removes a known password, or strips
 * its metadata. It imports one validated source, reads a privacy report, and checks passwords and
 * the output location. It then asks before replacing an existing output and enqueues the job in
 * the batch queue. The job runs through the protect/clean service with progress and cancellation,
 * and the result is mapped to status text, the result presentation and the queue entry. Most
 * setters call RefreshValidationState, which recomputes the validation message and re-queries the
 * command states.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraroFen.Models;
using BraroFen.Services;

namespace BraroFen.ViewModels.Pages;

public sealed partial class ProtectCleanPageViewModel : ToolPageViewModel, IImportedPathReceiver
{
    /// <summary>
    /// Used for every label, status and message. Properties that return localized text read it on
    /// each get, so raising their change notification is enough to pick up a new language.
    /// </summary>
    private readonly ILocalizationService localizationService;
    private readonly IDialogService dialogService;
    private readonly IPdfFileValidationService validationService;
    private readonly IPdfProtectCleanService protectCleanService;
    private readonly IBatchQueueService batchQueueService;
    /// <summary>
    /// Stays null when none is injected. When null, generated output names use the fixed
    /// "&lt;name&gt; - &lt;suffix&gt;.pdf" form, and the guards and folder resolver receive null.
    /// </summary>
    private readonly ISettingsService? settingsService;
    /// <summary>
    /// Exists only while ApplyAsync is running. Both the Cancel command and the queue's registered
    /// cancellation signal it, and the finally block disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? applyCancellation;

    /// <summary>
    /// The loaded source, or null before import and after a reset. Replacing it updates every
    /// source-derived property and both commands that depend on it.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(HasSourceFile))]
    [NotifyPropertyChangedFor(nameof(SourceDisplayName))]
    [NotifyPropertyChangedFor(nameof(SourceDetailText))]
    [NotifyPropertyChangedFor(nameof(IsSourceUsable))]
    [NotifyPropertyChangedFor(nameof(IsInputReadyForNextStep))]
    [NotifyPropertyChangedFor(nameof(NeedsCurrentPassword))]
    [NotifyPropertyChangedFor(nameof(NeedsAnyPassword))]
    [NotifyPropertyChangedFor(nameof(PasswordContextText))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearSourceCommand))]
    private PdfFileItem? sourceFile;

    /// <summary>
    /// The chosen action. It decides which password fields are required, whether metadata cleaning
    /// applies, and the suffix of the generated output name.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(ActionDescription))]
    [NotifyPropertyChangedFor(nameof(ActionPlanDescription))]
    [NotifyPropertyChangedFor(nameof(SelectedActionTrustTitle))]
    [NotifyPropertyChangedFor(nameof(SelectedActionTrustDetail))]
    [NotifyPropertyChangedFor(nameof(NeedsCurrentPassword))]
    [NotifyPropertyChangedFor(nameof(NeedsNewPassword))]
    [NotifyPropertyChangedFor(nameof(NeedsAnyPassword))]
    [NotifyPropertyChangedFor(nameof(NeedsCleanMetadata))]
    [NotifyPropertyChangedFor(nameof(PasswordContextText))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private ConvertOptionViewModel<PdfProtectCleanAction> selectedActionOption;

    /// <summary>
    /// The password that opens the source. CanApply requires it to be non-empty when
    /// NeedsCurrentPassword is true, and the privacy report is read with it.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private string currentPassword = string.Empty;

    /// <summary>
    /// The new opening password. Protect and ProtectAndClean cannot run while it is empty.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private string userPassword = string.Empty;

    /// <summary>
    /// Optional. CanApply never checks it, but the request always carries it.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private string ownerPassword = string.Empty;

    /// <summary>
    /// Show/hide flags for the password boxes. ResetWorkflow sets them all back to hidden.
    /// </summary>
    [ObservablePropertyAttribute]
    private bool showCurrentPassword;

    [ObservablePropertyAttribute]
    private bool showUserPassword;

    [ObservablePropertyAttribute]
    private bool showOwnerPassword;

    /// <summary>
    /// Folder for the output. It is filled from the default resolver at construction or on the
    /// first usable import, and a whitespace-only value blocks Apply.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private string outputFolder = string.Empty;

    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private string outputFileName = string.Empty;

    /// <summary>
    /// True from queueing until the finally block of ApplyAsync. It disables Apply and ClearSource
    /// and enables CancelApply.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelApplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearSourceCommand))]
    private bool isRunning;

    [ObservablePropertyAttribute]
    private string sourceStatusText;

    [ObservablePropertyAttribute]
    private string validationMessage;

    [ObservablePropertyAttribute]
    private string privacyReportText;

    /// <summary>
    /// Set from the latest privacy report. It is cleared on import, on reset, and when no source is
    /// loaded.
    /// </summary>
    [ObservablePropertyAttribute]
    private bool hasSignatureRisk;

    [ObservablePropertyAttribute]
    private string statusText;

    [ObservablePropertyAttribute]
    private string resultSummary;

    /// <summary>
    /// Percentage shown for the running job. Progress callbacks only raise it, ApplyResult sets 100
    /// on success, and import or reset sets 0.
    /// </summary>
    [ObservablePropertyAttribute]
    private double progressValue;

    private string generatedOutputFileName = string.Empty;

    public ProtectCleanPageViewModel(
        ILocalizationService localizationService,
        IDialogService? dialogService = null,
        IPdfFileValidationService? validationService = null,
        IPdfProtectCleanService? protectCleanService = null,
        IBatchQueueService? batchQueueService = null,
        ISettingsService? settingsService = null)
        : base(
            localizationService,
            "Navigation.ProtectClean",
            "Page.ProtectClean.Description",
            "Page.ProtectClean.Empty.Title",
            "Page.ProtectClean.Empty.Description",
            new[] { "ProtectClean.Action.Protect", "ProtectClean.Action.CleanMetadata" })
    {
        // Optional services fall back to concrete implementations. The default protect/clean
        // service is built on the same validation service the page uses for imports.
        this.localizationService = localizationService;
        this.dialogService = dialogService ?? new WpfDialogService();
        this.validationService = validationService ?? new PdfFileValidationService();
        this.protectCleanService = protectCleanService ?? new PdfProtectCleanService(this.validationService);
        this.batchQueueService = batchQueueService ?? new BatchQueueService();
        this.settingsService = settingsService;

        // Four fixed choices. Their order matters because index 0 (Protect) becomes the initial
        // selection.
        ActionOptions = new ObservableCollection<ConvertOptionViewModel<PdfProtectCleanAction>>
        {
            new(PdfProtectCleanAction.Protect, "ProtectClean.Action.Protect", localizationService, "ProtectClean.Action.Protect.Description"),
            new(PdfProtectCleanAction.RemovePassword, "ProtectClean.Action.RemovePassword", localizationService, "ProtectClean.Action.RemovePassword.Description"),
            new(PdfProtectCleanAction.CleanMetadata, "ProtectClean.Action.CleanMetadata", localizationService, "ProtectClean.Action.CleanMetadata.Description"),
            new(PdfProtectCleanAction.ProtectAndClean, "ProtectClean.Action.ProtectAndClean", localizationService, "ProtectClean.Action.ProtectAndClean.Description"),
        };

        // Backing fields are written directly, so the generated change hooks do not run here. No
        // name generation or validation refresh happens during construction. The initial
        // validation message is the "select a PDF" text set just below.
        selectedActionOption = ActionOptions[0];
        outputFolder = DefaultOutputFolderResolver.ResolveInitial(this.settingsService);
        sourceStatusText = localizationService.GetString("ProtectClean.Status.SelectPdf");
        validationMessage = localizationService.GetString("ProtectClean.Validation.SelectPdf");
        privacyReportText = localizationService.GetString("ProtectClean.Report.Empty");
        statusText = localizationService.GetString("ProtectClean.Status.Ready");
        resultSummary = localizationService.GetString("ProtectClean.Result.Empty");
    }

    public ObservableCollection<ConvertOptionViewModel<PdfProtectCleanAction>> ActionOptions { get; }

    public bool HasSourceFile => SourceFile is not null;

    /// <summary>
    /// Encrypted sources count as usable because the user can supply the current password. Any
    /// other state blocks Apply and is reported through the source's own message key.
    /// </summary>
    public bool IsSourceUsable => SourceFile?.ValidationState is PdfValidationState.Valid or PdfValidationState.Encrypted;

    /// <summary>
    /// Mirrors IsSourceUsable. RefreshValidationState raises its change notification explicitly.
    /// </summary>
    public bool IsInputReadyForNextStep => IsSourceUsable;

    /// <summary>
    /// True for RemovePassword or for any encrypted source. For example, choosing CleanMetadata on
    /// an encrypted file still asks for the current password.
    /// </summary>
    public bool NeedsCurrentPassword =>
        SelectedActionOption?.Value == PdfProtectCleanAction.RemovePassword ||
        SourceFile?.ValidationState == PdfValidationState.Encrypted;

    /// <summary>
    /// Only the two protecting actions need a new user password. RemovePassword and CleanMetadata
    /// do not.
    /// </summary>
    public bool NeedsNewPassword =>
        SelectedActionOption?.Value is PdfProtectCleanAction.Protect or PdfProtectCleanAction.ProtectAndClean;

    public bool NeedsAnyPassword => NeedsCurrentPassword || NeedsNewPassword;

    public bool NeedsCleanMetadata =>
        SelectedActionOption?.Value is PdfProtectCleanAction.CleanMetadata or PdfProtectCleanAction.ProtectAndClean;

    public string SourceDisplayName => SourceFile?.DisplayName ?? localizationService.GetString("ProtectClean.Input.EmptyTitle");

    /// <summary>
    /// The page count is printed with invariant culture, and "-" appears when the count is unknown.
    /// The size goes through FormatBytes, so 1536 bytes shows as "1.5 KB".
    /// </summary>
    public string SourceDetailText => SourceFile is null
        ? localizationService.GetString("ProtectClean.Input.EmptyDescription")
        : localizationService.Format("ProtectClean.Input.Detail", SourceFile.PageCount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-", FormatBytes(SourceFile.FileSize));

    public string ActionDescription => SelectedActionOption?.Description ?? string.Empty;

    public string ActionPlanTitle => localizationService.GetString("ProtectClean.Plan.Title");

    /// <summary>
    /// The default arm covers both Protect and a null selection. SelectedActionTrustDetail and the
    /// file-name suffix use the same mapping.
    /// </summary>
    public string ActionPlanDescription => SelectedActionOption?.Value switch
    {
        PdfProtectCleanAction.RemovePassword => localizationService.GetString("ProtectClean.Plan.RemovePassword"),
        PdfProtectCleanAction.CleanMetadata => localizationService.GetString("ProtectClean.Plan.CleanMetadata"),
        PdfProtectCleanAction.ProtectAndClean => localizationService.GetString("ProtectClean.Plan.ProtectAndClean"),
        _ => localizationService.GetString("ProtectClean.Plan.Protect"),
    };

    public string SelectedActionTrustTitle => localizationService.Format(
        "ProtectClean.SelectedAction.Title",
        SelectedActionOption?.Label ?? localizationService.GetString("Common.None"));

    public string SelectedActionTrustDetail => SelectedActionOption?.Value switch
    {
        PdfProtectCleanAction.RemovePassword => localizationService.GetString("ProtectClean.SelectedAction.RemovePassword"),
        PdfProtectCleanAction.CleanMetadata => localizationService.GetString("ProtectClean.SelectedAction.CleanMetadata"),
        PdfProtectCleanAction.ProtectAndClean => localizationService.GetString("ProtectClean.SelectedAction.ProtectAndClean"),
        _ => localizationService.GetString("ProtectClean.SelectedAction.Protect"),
    };

    public string OpenPdfLabel => localizationService.GetString("ProtectClean.Action.OpenPdf");

    public string ClearSourceLabel => localizationService.GetString("Import.Action.RemovePdf");

    public string RefreshReportLabel => localizationService.GetString("ProtectClean.Action.RefreshReport");

    public string ChooseOutputFolderLabel => localizationService.GetString("SmartRecipes.Action.ChooseOutputFolder");

    public string ApplyLabel => localizationService.GetString("ProtectClean.Action.Apply");

    public string CancelLabel => localizationService.GetString("Common.Cancel");

    public string InputTitle => localizationService.GetString("ProtectClean.Input.Title");

    public string ReportTitle => localizationService.GetString("ProtectClean.Report.Title");

    public string ReportHelpText => localizationService.GetString("ProtectClean.Report.Help");

    public string OptionsTitle => localizationService.GetString("ProtectClean.Options.Title");

    public string ActionLabel => localizationService.GetString("ProtectClean.Action.Label");

    public string CurrentPasswordLabel => localizationService.GetString("ProtectClean.Password.Current");

    public string UserPasswordLabel => localizationService.GetString("ProtectClean.Password.User");

    public string OwnerPasswordLabel => localizationService.GetString("ProtectClean.Password.Owner");

    public string PasswordWarning => localizationService.GetString("ProtectClean.Password.Warning");

    /// <summary>
    /// Picks one of four hints from the two password needs. For example, ProtectAndClean on an
    /// encrypted file gives (true, true), which asks for the current and the new password.
    /// </summary>
    public string PasswordContextText => (NeedsCurrentPassword, NeedsNewPassword) switch
    {
        (true, true) => localizationService.GetString("ProtectClean.Password.Context.CurrentAndNew"),
        (true, false) => localizationService.GetString("ProtectClean.Password.Context.Current"),
        (false, true) => localizationService.GetString("ProtectClean.Password.Context.New"),
        _ => localizationService.GetString("ProtectClean.Password.Context.None"),
    };

    public string OwnerPasswordHint => localizationService.GetString("ProtectClean.Password.Owner.Hint");

    public string ShowPasswordButtonLabel => localizationService.GetString("ProtectClean.Password.Show.Button");

    public string HidePasswordButtonLabel => localizationService.GetString("ProtectClean.Password.Hide.Button");

    public string OutputTitle => localizationService.GetString("ProtectClean.Output.Title");

    public string OutputActionTitle => localizationService.GetString("ProtectClean.Output.ActionTitle");

    public string OutputActionNote => localizationService.GetString("ProtectClean.Output.ActionNote");

    public string OutputFolderLabel => localizationService.GetString("Merge.Output.Folder");

    public string OutputFileNameLabel => localizationService.GetString("Merge.Output.FileName");

    public string SafetyTitle => localizationService.GetString("SmartRecipes.Safety.Title");

    public string SafetyNote => localizationService.GetString("ProtectClean.Safety.Note");

    public string SignatureWarning => localizationService.GetString("ProtectClean.Warning.DigitalSignature");

    public string SignatureWarningTitle => localizationService.GetString("ProtectClean.Warning.Title");

    public string ProgressTitle => localizationService.GetString("ProtectClean.Progress.Title");

    public string ResultTitle => localizationService.GetString("SmartRecipes.Result.Title");

    /// <summary>
    /// Re-reads every localized string after a language change. Option labels are refreshed first
    /// so that the title and description built from the selected option use the new text. Text
    /// already stored in status, report and result fields is not re-translated. Only the validation
    /// message is rebuilt, through RefreshValidationState.
    /// </summary>
    public override void RefreshLocalization()
    {
        base.RefreshLocalization();
        foreach (var option in ActionOptions)
        {
            option.RefreshLocalization();
        }

        OnPropertyChanged(nameof(SourceDisplayName));
        OnPropertyChanged(nameof(SourceDetailText));
        OnPropertyChanged(nameof(ActionDescription));
        OnPropertyChanged(nameof(ActionPlanTitle));
        OnPropertyChanged(nameof(ActionPlanDescription));
        OnPropertyChanged(nameof(SelectedActionTrustTitle));
        OnPropertyChanged(nameof(SelectedActionTrustDetail));
        OnPropertyChanged(nameof(OpenPdfLabel));
        OnPropertyChanged(nameof(ClearSourceLabel));
        OnPropertyChanged(nameof(RefreshReportLabel));
        OnPropertyChanged(nameof(ChooseOutputFolderLabel));
        OnPropertyChanged(nameof(ApplyLabel));
        OnPropertyChanged(nameof(CancelLabel));
        OnPropertyChanged(nameof(InputTitle));
        OnPropertyChanged(nameof(ReportTitle));
        OnPropertyChanged(nameof(ReportHelpText));
        OnPropertyChanged(nameof(OptionsTitle));
        OnPropertyChanged(nameof(ActionLabel));
        OnPropertyChanged(nameof(CurrentPasswordLabel));
        OnPropertyChanged(nameof(UserPasswordLabel));
        OnPropertyChanged(nameof(OwnerPasswordLabel));
        OnPropertyChanged(nameof(PasswordWarning));
        OnPropertyChanged(nameof(PasswordContextText));
        OnPropertyChanged(nameof(OwnerPasswordHint));
        OnPropertyChanged(nameof(ShowPasswordButtonLabel));
        OnPropertyChanged(nameof(HidePasswordButtonLabel));
        OnPropertyChanged(nameof(OutputTitle));
        OnPropertyChanged(nameof(OutputActionTitle));
        OnPropertyChanged(nameof(OutputActionNote));
        OnPropertyChanged(nameof(OutputFolderLabel));
        OnPropertyChanged(nameof(OutputFileNameLabel));
        OnPropertyChanged(nameof(SafetyTitle));
        OnPropertyChanged(nameof(SafetyNote));
        OnPropertyChanged(nameof(SignatureWarning));
        OnPropertyChanged(nameof(SignatureWarningTitle));
        OnPropertyChanged(nameof(ProgressTitle));
        OnPropertyChanged(nameof(ResultTitle));
        RefreshValidationState();
    }

    /// <summary>
    /// Runs after the generated setter. The output name is regenerated only if the user has not
    /// typed their own, then dependent texts and the validation state are refreshed.
    /// </summary>
    partial void OnSelectedActionOptionChanged(ConvertOptionViewModel<PdfProtectCleanAction> value)
    {
        UpdateGeneratedOutputFileName(forceIfGenerated: true);
        OnPropertyChanged(nameof(ActionDescription));
        OnPropertyChanged(nameof(ActionPlanDescription));
        OnPropertyChanged(nameof(SelectedActionTrustTitle));
        OnPropertyChanged(nameof(SelectedActionTrustDetail));
        OnPropertyChanged(nameof(NeedsCurrentPassword));
        OnPropertyChanged(nameof(NeedsNewPassword));
        OnPropertyChanged(nameof(NeedsCleanMetadata));
        OnPropertyChanged(nameof(PasswordContextText));
        RefreshValidationState();
    }

    /// <summary>
    /// Each password and output-field change re-runs validation, so the message and the Apply state
    /// follow every keystroke.
    /// </summary>
    partial void OnCurrentPasswordChanged(string value)
    {
        RefreshValidationState();
    }

    partial void OnUserPasswordChanged(string value)
    {
        RefreshValidationState();
    }

    partial void OnOwnerPasswordChanged(string value)
    {
        RefreshValidationState();
    }

    partial void OnOutputFolderChanged(string value)
    {
        RefreshValidationState();
    }

    partial void OnOutputFileNameChanged(string value)
    {
        RefreshValidationState();
    }

    /// <summary>
    /// Passes the picked files into the same import path used for dropped and shared files. An
    /// empty pick ends in the "no files found" status.
    /// </summary>
    [RelayCommand]
    private async Task OpenPdfAsync()
    {
        var files = await dialogService.PickFilesAsync(new FilePickerRequest(
            localizationService.GetString("ProtectClean.Dialog.OpenPdf.Title"),
            localizationService.GetString("Import.Dialog.PdfFilter")));
        await ImportPathsAsync(files);
    }

    /// <summary>
    /// The current folder is offered as the start location only when it is not blank. A cancelled
    /// or blank result leaves OutputFolder unchanged.
    /// </summary>
    [RelayCommand]
    private async Task ChooseOutputFolderAsync()
    {
        var folder = await dialogService.PickFolderAsync(new FolderPickerRequest(
            localizationService.GetString("ProtectClean.Output.FolderDialogTitle"),
            string.IsNullOrWhiteSpace(OutputFolder) ? null : OutputFolder));

        if (!string.IsNullOrWhiteSpace(folder))
        {
            OutputFolder = folder;
        }
    }

    /// <summary>
    /// Clears the source, passwords, visibility flags, progress and report back to their initial
    /// texts. The selected action, the output folder and the output file name are kept. Clearing
    /// SourceFile first lets the later RefreshValidationState report "select a PDF".
    /// </summary>
    [RelayCommand]
    private void ResetWorkflow()
    {
        SourceFile = null;
        CurrentPassword = string.Empty;
        UserPassword = string.Empty;
        OwnerPassword = string.Empty;
        ShowCurrentPassword = false;
        ShowUserPassword = false;
        ShowOwnerPassword = false;
        HasSignatureRisk = false;
        ProgressValue = 0;
        SourceStatusText = localizationService.GetString("ProtectClean.Status.SelectPdf");
        StatusText = localizationService.GetString("ProtectClean.Status.Ready");
        PrivacyReportText = localizationService.GetString("ProtectClean.Report.Empty");
        ResultSummary = localizationService.GetString("ProtectClean.Result.Empty");
        ClearWorkflowResultPresentation();
        RefreshValidationState();
    }

    /// <summary>
    /// Allowed only while a source is loaded and no job is running, as checked by CanClearSource.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearSource))]
    private void ClearSource()
    {
        ResetWorkflow();
    }

    /// <summary>
    /// With no source it resets the report text and the signature flag. Otherwise it reads the
    /// report with whatever current password is entered. An unreadable report puts its validation
    /// key, or a generic failure key, into StatusText.
    /// </summary>
    [RelayCommand]
    private async Task RefreshPrivacyReportAsync()
    {
        if (SourceFile is null)
        {
            PrivacyReportText = localizationService.GetString("ProtectClean.Report.Empty");
            HasSignatureRisk = false;
            return;
        }

        StatusText = localizationService.GetString("ProtectClean.Status.ReadingReport");
        var report = await protectCleanService.GetPrivacyReportAsync(SourceFile.Path, CurrentPassword);
        HasSignatureRisk = report.HasLikelyDigitalSignature;
        PrivacyReportText = FormatPrivacyReport(report);
        StatusText = report.IsReadable
            ? localizationService.GetString("ProtectClean.Status.ReportReady")
            : localizationService.GetString(report.ValidationMessageKey ?? "Validation.OperationFailedNoOriginalsChanged");
    }

    /// <summary>
    /// The order matters. First the user confirms replacement of the planned output path, and a
    /// refusal stops before anything is queued. Then the queue item is created, started and given a
    /// cancel hook before IsRunning is set. The service result is applied, and the finally block
    /// always clears the running state and the token source.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        // The guard checks the path from GetRequestedOutputPaths. The collision behaviour it
        // returns is passed into the request.
        var decision = await new OutputReplacementGuard(localizationService, dialogService, settingsService)
            .ConfirmIfNeededAsync(GetRequestedOutputPaths());
        if (!decision.ShouldContinue)
        {
            StatusText = localizationService.GetString("Convert.Status.Cancelled");
            ResultSummary = localizationService.GetString("Validation.OperationCancelled");
            return;
        }
        var queueItem = batchQueueService.Enqueue(
            localizationService.GetString("ProtectClean.Queue.Title"),
            OutputFolder,
            fileCount: 1);
        batchQueueService.Start(queueItem.Id);
        applyCancellation = new CancellationTokenSource();
        // The lambda uses a null-conditional call because the field is set back to null in the
        // finally block, so a later queue cancel does nothing.
        batchQueueService.RegisterCancellation(queueItem.Id, () => applyCancellation?.Cancel());
        IsRunning = true;
        ProgressValue = 0;
        ResultSummary = localizationService.GetString("ProtectClean.Result.Empty");
        ClearWorkflowResultPresentation();
        StatusText = localizationService.GetString("Convert.Status.Validating");
        // Progress<T> runs its callback on the captured context. The gate wraps each update, and
        // Stop is called once the service returns.
        var progressGate = new OperationProgressGate();
        var progress = new Progress<ProgressInfo>(info =>
            progressGate.Apply(() =>
            {
                // Math.Max keeps the bar from moving backwards. A report of 40 followed by 30
                // leaves it at 40.
                ProgressValue = Math.Max(ProgressValue, info.PercentComplete);
                // Without a message the current StatusText is forwarded to the queue unchanged. A
                // non-empty message is wrapped in the current-page template and shown.
                var message = StatusText;
                if (!string.IsNullOrWhiteSpace(info.Message))
                {
                    message = localizationService.Format("ProtectClean.Status.CurrentPage", info.Message);
                    StatusText = message;
                }

                batchQueueService.ReportProgress(queueItem.Id, ProgressValue, message, info.IsIndeterminate);
            }));

        try
        {
            var result = await protectCleanService.ApplyAsync(CreateRequest(decision.CollisionBehavior), progress, applyCancellation.Token);
            progressGate.Stop();
            ApplyResult(result, queueItem.Id);
        }
        finally
        {
            // Stop runs here as well, so the gate is stopped even when ApplyAsync throws. Setting
            // IsRunning to false re-enables Apply and ClearSource through the property's
            // attributes.
            progressGate.Stop();
            IsRunning = false;
            applyCancellation?.Dispose();
            applyCancellation = null;
            RefreshValidationState();
        }
    }

    /// <summary>
    /// Only signals the token. The service's result, typically UserCancelled, decides what
    /// ApplyResult shows.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancelApply))]
    private void CancelApply()
    {
        applyCancellation?.Cancel();
    }

    /// <summary>
    /// Dropped, shared and test imports all go through the same import logic.
    /// </summary>
    public Task ImportDroppedPathsAsync(IEnumerable<string> paths)
    {
        return ImportPathsAsync(paths);
    }

    public Task ImportSharedPathsAsync(IEnumerable<string> paths)
    {
        return ImportPathsAsync(paths);
    }

    public Task ImportPathsForTestingAsync(IEnumerable<string> paths)
    {
        return ImportPathsAsync(paths);
    }

    /// <summary>
    /// Builds the request with the default AutoRename collision behaviour.
    /// </summary>
    public PdfProtectCleanRequest CreateRequestForTesting()
    {
        return CreateRequest();
    }

    /// <summary>
    /// Only the first non-blank path that exists on disk is used, and any other paths are ignored.
    /// The duplicate check compares it with the current source path. After validation the source is
    /// replaced even when it turns out unusable. Earlier results, progress and report are cleared.
    /// Only usable files fill a blank output folder, regenerate the name and read the privacy
    /// report.
    /// </summary>
    private async Task ImportPathsAsync(IEnumerable<string> paths)
    {
        var candidate = paths.FirstOrDefault(candidate =>
            !string.IsNullOrWhiteSpace(candidate) &&
            File.Exists(candidate));
        if (string.IsNullOrWhiteSpace(candidate))
        {
            SourceStatusText = localizationService.GetString("Import.Status.NoFilesFound");
            return;
        }
        var duplicateDecision = await new DuplicateImportGuard(localizationService, dialogService, settingsService)
            .ConfirmIfNeededAsync([candidate], SourceFile is null ? [] : [SourceFile.Path]);
        if (!duplicateDecision.ShouldContinue)
        {
            SourceStatusText = localizationService.GetString("Import.Status.DuplicateSkipped");
            return;
        }

        SourceStatusText = localizationService.GetString("Convert.Status.Validating");
        var imported = await validationService.ValidateAsync(candidate);
        SourceFile = imported;
        // The validation service supplies the message key, so the status reflects states such as
        // Encrypted or invalid.
        SourceStatusText = localizationService.GetString(imported.ValidationMessageKey);
        ResultSummary = localizationService.GetString("ProtectClean.Result.Empty");
        ProgressValue = 0;
        PrivacyReportText = localizationService.GetString("ProtectClean.Report.Empty");
        HasSignatureRisk = false;

        if (imported.ValidationState is PdfValidationState.Valid or PdfValidationState.Encrypted)
        {
            if (string.IsNullOrWhiteSpace(OutputFolder))
            {
                OutputFolder = DefaultOutputFolderResolver.ResolveForImport(settingsService, imported.Path);
            }

            // Runs after SourceFile is set, because name generation returns early while the source
            // is null.
            UpdateGeneratedOutputFileName(forceIfGenerated: true);
            await RefreshPrivacyReportAsync();
        }

        RefreshValidationState();
    }

    /// <summary>
    /// A missing source becomes an empty path and a missing action becomes Protect, so a request
    /// can always be built.
    /// </summary>
    private PdfProtectCleanRequest CreateRequest(OutputCollisionBehavior collisionBehavior = OutputCollisionBehavior.AutoRename)
    {
        return new PdfProtectCleanRequest(
            SourceFile?.Path ?? string.Empty,
            SelectedActionOption?.Value ?? PdfProtectCleanAction.Protect,
            CurrentPassword,
            UserPassword,
            OwnerPassword,
            OutputFolder,
            OutputFileName,
            collisionBehavior);
    }
    /// <summary>
    /// Plans the single output path that ApplyAsync passes to the replacement guard, using the
    /// replace-confirmed behaviour. Planning errors of the listed kinds return an empty list, so
    /// the guard is given no path.
    /// </summary>
    private IReadOnlyList<string> GetRequestedOutputPaths()
    {
        if (SourceFile is null) return [];
        try
        {
            var plan = new OutputPlanningService().CreatePlan(
                OutputFolder,
                OutputFileName,
                [SourceFile.Path],
                OutputCollisionBehavior.ReplaceExistingConfirmed);
            return [plan.FinalPath];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return [];
        }
    }

    /// <summary>
    /// Maps each result status to the status text, the summary, the result presentation and the
    /// matching queue call. Every arm also offers retry and new-task commands. Any status not
    /// listed is treated as a generic failure.
    /// </summary>
    private void ApplyResult(PdfProtectCleanResult result, Guid queueItemId)
    {
        switch (result.Status)
        {
            case OperationResultStatus.Success:
                ProgressValue = 100;
                StatusText = localizationService.GetString("Convert.Status.Completed");
                // The summary template takes the output path, page count, both sizes and the
                // elapsed seconds. A likely signature selects the warning variant.
                ResultSummary = localizationService.Format(
                    result.HasLikelyDigitalSignature ? "ProtectClean.Result.SuccessWithSignatureWarning" : "ProtectClean.Result.Success",
                    result.OutputPath ?? string.Empty,
                    result.TotalPages,
                    FormatBytes(result.OriginalSize),
                    FormatBytes(result.OutputSize),
                    result.Elapsed.TotalSeconds);
                // A likely signature downgrades success to a Warning presentation. The detail line
                // reads, for example, "1.5 KB → 1.2 KB".
                ShowWorkflowResult(
                    result.HasLikelyDigitalSignature ? WorkflowPresentationState.Warning : WorkflowPresentationState.Success,
                    ResultSummary,
                    result.OutputPath is null ? [] : [result.OutputPath],
                    $"{FormatBytes(result.OriginalSize)} → {FormatBytes(result.OutputSize)}",
                    primaryCommand: ApplyCommand,
                    secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Complete(queueItemId, ResultSummary, result.OutputPath is null ? [] : [result.OutputPath]);
                break;
            case OperationResultStatus.UserCancelled:
                StatusText = localizationService.GetString("Convert.Status.Cancelled");
                ResultSummary = localizationService.GetString("Validation.OperationCancelled");
                ShowWorkflowResult(WorkflowPresentationState.Cancelled, ResultSummary, primaryCommand: ApplyCommand, secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Cancel(queueItemId);
                break;
            case OperationResultStatus.ValidationFailure:
                StatusText = localizationService.GetString("Convert.Status.Failed");
                // Uses the service's message key when it has one, otherwise the generic failure
                // text.
                ResultSummary = localizationService.GetString(result.ValidationMessageKey ?? "Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(WorkflowPresentationState.Error, ResultSummary, primaryCommand: ApplyCommand, secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Fail(queueItemId, ResultSummary);
                break;
            default:
                StatusText = localizationService.GetString("Convert.Status.Failed");
                ResultSummary = localizationService.GetString("Validation.OperationFailedNoOriginalsChanged");
                ShowWorkflowResult(WorkflowPresentationState.Error, ResultSummary, primaryCommand: ApplyCommand, secondaryCommand: ResetWorkflowCommand);
                batchQueueService.Fail(queueItemId, ResultSummary);
                break;
        }
    }

    /// <summary>
    /// Checked in the same order as CreateValidationMessage, so the message names the first
    /// blocking condition. Passwords only need to be non-empty, while the folder and file name must
    /// not be whitespace.
    /// </summary>
    private bool CanApply()
    {
        if (IsRunning || SourceFile is null || !IsSourceUsable)
        {
            return false;
        }

        if (NeedsCurrentPassword && string.IsNullOrEmpty(CurrentPassword))
        {
            return false;
        }

        if (NeedsNewPassword && string.IsNullOrEmpty(UserPassword))
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(OutputFolder) &&
               !string.IsNullOrWhiteSpace(OutputFileName);
    }

    private bool CanCancelApply()
    {
        return IsRunning;
    }

    private bool CanClearSource()
    {
        return HasSourceFile && !IsRunning;
    }

    /// <summary>
    /// Called after every relevant change because CanApply depends on computed properties that no
    /// attribute tracks.
    /// </summary>
    private void RefreshValidationState()
    {
        ValidationMessage = CreateValidationMessage();
        OnPropertyChanged(nameof(IsInputReadyForNextStep));
        ApplyCommand.NotifyCanExecuteChanged();
        CancelApplyCommand.NotifyCanExecuteChanged();
        ClearSourceCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The first failing check wins. For example, an encrypted source with an empty current
    /// password reports "current password required" even if the folder is blank as well.
    /// </summary>
    private string CreateValidationMessage()
    {
        if (SourceFile is null)
        {
            return localizationService.GetString("ProtectClean.Validation.SelectPdf");
        }

        if (!IsSourceUsable)
        {
            return localizationService.GetString(SourceFile.ValidationMessageKey);
        }

        if (NeedsCurrentPassword && string.IsNullOrEmpty(CurrentPassword))
        {
            return localizationService.GetString("ProtectClean.Validation.CurrentPasswordRequired");
        }

        if (NeedsNewPassword && string.IsNullOrEmpty(UserPassword))
        {
            return localizationService.GetString("ProtectClean.Validation.UserPasswordRequired");
        }

        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            return localizationService.GetString("Validation.ChooseOutputFolder");
        }

        if (string.IsNullOrWhiteSpace(OutputFileName))
        {
            return localizationService.GetString("ProtectClean.Validation.OutputFileNameRequired");
        }

        return localizationService.GetString("ProtectClean.Validation.Ready");
    }

    /// <summary>
    /// An unreadable report shows its own key or a fallback. Otherwise the categories found are
    /// listed in a fixed order joined with ", ". For example, title and author give "Title, Author"
    /// in the current language. With none found, a no-metadata text is shown instead.
    /// </summary>
    private string FormatPrivacyReport(PdfMetadataPrivacyReport report)
    {
        if (!report.IsReadable)
        {
            return localizationService.GetString(report.ValidationMessageKey ?? "ProtectClean.Report.Unreadable");
        }

        var categories = new List<string>();
        AddCategory(categories, report.HasTitle, "ProtectClean.Report.Category.Title");
        AddCategory(categories, report.HasAuthor, "ProtectClean.Report.Category.Author");
        AddCategory(categories, report.HasSubject, "ProtectClean.Report.Category.Subject");
        AddCategory(categories, report.HasKeywords, "ProtectClean.Report.Category.Keywords");
        AddCategory(categories, report.HasCreator, "ProtectClean.Report.Category.Creator");
        AddCategory(categories, report.HasProducer, "ProtectClean.Report.Category.Producer");
        AddCategory(categories, report.HasCustomMetadata, "ProtectClean.Report.Category.Custom");

        var categoryText = categories.Count == 0
            ? localizationService.GetString("ProtectClean.Report.NoMetadata")
            : string.Join(", ", categories);

        return localizationService.Format(
            report.HasLikelyDigitalSignature ? "ProtectClean.Report.ReadyWithSignature" : "ProtectClean.Report.Ready",
            report.PageCount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-",
            categoryText);
    }

    private void AddCategory(ICollection<string> categories, bool condition, string key)
    {
        if (condition)
        {
            categories.Add(localizationService.GetString(key));
        }
    }

    /// <summary>
    /// Returns early with no source. Without the force flag, any non-blank name is kept. With the
    /// force flag, only a blank name or one equal to the last generated name (ignoring case) is
    /// replaced. For example, "Report.pdf" with Protect gives "Report - protected.pdf", and
    /// switching to RemovePassword turns it into "Report - unlocked.pdf". A typed "final.pdf" is
    /// left alone.
    /// </summary>
    private void UpdateGeneratedOutputFileName(bool forceIfGenerated)
    {
        if (SourceFile is null)
        {
            return;
        }

        if (!forceIfGenerated && !string.IsNullOrWhiteSpace(OutputFileName))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(OutputFileName) &&
            !OutputFileName.Equals(generatedOutputFileName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var baseName = Path.GetFileNameWithoutExtension(SourceFile.Path);
        var suffix = SelectedActionOption?.Value switch
        {
            PdfProtectCleanAction.RemovePassword => "unlocked",
            PdfProtectCleanAction.CleanMetadata => "metadata-cleaned",
            PdfProtectCleanAction.ProtectAndClean => "protected-clean",
            _ => "protected",
        };

        // With settings, the configured naming pattern formats the base name and suffix using the
        // current time.
        generatedOutputFileName = settingsService is null
            ? $"{baseName} - {suffix}.pdf"
            : SettingsOutputNameFormatter.FormatPdfName(settingsService.Current.DefaultOutputNamingPattern, $"{baseName} - {suffix}", DateTimeOffset.Now);
        OutputFileName = generatedOutputFileName;
    }

    /// <summary>
    /// Values below 1024 print as bytes. Larger values are divided by 1024 until they drop below
    /// 1024 or reach GB, then printed with up to two decimals. For example, 5,000,000 becomes
    /// 4882.8 KB and then "4.77 MB", and anything from 1024 GB up stays in GB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        double value = bytes / 1024.0;
        string[] units = ["KB", "MB", "GB"];
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return $"{value:0.##} {units[index]}";
    }
}
