namespace S3BucketClient.Modules.Connections.UI.ViewModels;

/// <summary>The WebDAV servers the editor has URL hints for; Nextcloud is the form's default.</summary>
public enum WebDavPreset
{
    Nextcloud,
    OwnCloud,
    Synology,
    Generic,
}
