namespace S3BucketClient.Shared.System.Autostart;

/// <summary>Starts the application when the user logs in.</summary>
public interface IAutostartService
{
    Task<bool> IsEnabledAsync();

    Task EnableAsync();

    Task DisableAsync();
}
