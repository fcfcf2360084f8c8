namespace S3BucketClient.Shared.UI.Dialogs;

/// <summary>A yes/no question; a destructive one marks its confirm button as dangerous.</summary>
public sealed record ConfirmationRequest(string Title, string Message, bool IsDestructive = false);

/// <summary>A request for one line of text; a secret one masks the input.</summary>
public sealed record PromptRequest(string Title, string Message, bool IsSecret = false);
