namespace BraroFen.Services;

/// <summary>Which engagement prompt is shown after completed operations.</summary>
public enum EngagementPromptKind
{
    StoreReview = 0,
    Donation = 1
}

/// <summary>The user's answer to an engagement prompt.</summary>
public enum EngagementPromptDecision
{
    Later = 0,
    Primary = 1
}

/// <summary>The user's answer to a feature beta notice.</summary>
public enum FeatureBetaNoticeDecision
{
    Closed = 0,
    SendFeedback = 1,
    SupportDevelopment = 2
}

/// <summary>The user's choice of scope when importing a folder.</summary>
public enum FolderImportScopeDecision
{
    Cancel = 0,
    CurrentFolder = 1,
    IncludeSubfolders = 2
}
