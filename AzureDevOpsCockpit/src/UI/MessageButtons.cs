namespace AzureDevOpsCockpit.UI;

/// <summary>Buttons offered by a message dialog.</summary>
public enum MessageButtons
{
    /// <summary>
    /// Explicit values keep each member's number fixed if members are reordered.
    /// </summary>
    Ok = 0,
    YesNo = 1,
}

/// <summary>The user's answer to a message dialog.</summary>
public enum MessageResult
{
    Ok = 0,
    Yes = 1,
    No = 2,
    /// <summary>
    /// No MessageButtons choice offers a Cancel button.
    /// </summary>
    Cancel = 3,
}
