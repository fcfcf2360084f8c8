/*
 * Preview kinds; Unsupported is value zero, so it is the default.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace S3BucketClient.Modules.Browser.Application.Services;

public enum FilePreviewKind
{
    Unsupported,
    Text,
    Json,
    Image,
    Pdf
}
