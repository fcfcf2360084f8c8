namespace S3BucketClient.Modules.Browser.Application.Services;

public sealed partial record EntryFilter
{
    /// <summary>True when a size or date bound is set; those apply to files only.</summary>
    public bool HasFileCriteria => (MinSize ?? MaxSize) is not null || (ModifiedFrom ?? ModifiedTo) is not null;
}
