namespace S3BucketClient.Modules.Connections.UI.ViewModels;

/// <summary>Client-side encryption in the editor; the declaration order is the order offered.</summary>
public enum EncryptionChoice
{
    None,
    New,
    Existing,
}
