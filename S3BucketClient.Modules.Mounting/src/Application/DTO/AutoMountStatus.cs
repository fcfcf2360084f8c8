namespace S3BucketClient.Modules.Mounting.Application.DTO;

/// <summary>Where an automatic mount stands in this session; Waiting until it is first tried.</summary>
public enum AutoMountStatus
{
    Waiting,
    Mounting,
    Mounted,
    Failed,
    Unmounted
}
