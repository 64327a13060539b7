namespace BraroFen.Accessibility;

/// <summary>Kind of a screen-reader announcement.</summary>
public enum AccessibilityAnnouncementKind
{
    Status = 0,
    Progress = 1,
    Validation = 2,
    Completion = 3,
    Error = 4,
    Cancellation = 5
}

/// <summary>Role an element plays for keyboard focus navigation.</summary>
public enum AccessibilityFocusRole
{
    None = 0,
    PrimaryInput = 1,
    PrimaryAction = 2,
    CancelAction = 3,
    FirstSetting = 4,
    ResultAction = 5
}

/// <summary>Visual style of the keyboard focus indicator.</summary>
public enum KeyboardFocusVisualKind
{
    Surface = 0,
    Accent = 1
}
