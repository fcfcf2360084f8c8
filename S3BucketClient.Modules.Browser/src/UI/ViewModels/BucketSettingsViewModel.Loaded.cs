namespace S3BucketClient.Modules.Browser.UI.ViewModels;

public sealed partial class BucketSettingsViewModel
{
    /// <summary>True once the versioning status has been read, which the settings panels need.</summary>
    public bool IsLoaded => Status is not null;
}
