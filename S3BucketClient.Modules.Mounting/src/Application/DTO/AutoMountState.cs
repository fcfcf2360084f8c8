using S3BucketClient.Modules.Mounting.Domain.Entities;

namespace S3BucketClient.Modules.Mounting.Application.DTO;

/// <summary>A row in the auto-mount pickers.</summary>
public sealed record AutoMountState(AutoMount Entry, string ConnectionName, AutoMountStatus Status, string? Error, ActiveMount? Mount);
