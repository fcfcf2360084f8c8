/*
 * Describes one queued tape job: the action, the source and target paths, the tape id, the data
 * stream and sizing, retry and priority flags, and an optional inspection callback.
 */
using System;
using System.Buffers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using System.Text.Json;
using static System.Net.Mime.MediaTypeNames;
using System.Security.Cryptography;
namespace ZalreLor;

public class ReadWriteTask
{
    public EActionType Action { get; init; }
    public string Path { get; init; } = string.Empty;
    public string NewPath { get; init; } = string.Empty;

    public uint TapeId { get; init; }
    /// <summary>
    /// Unlike the init-only fields, size, partial-descriptor and retry values can change after the
    /// task is built.
    /// </summary>
    public ulong ExpectedLength { get; set; }
    public bool IsPartialFileDescriptor { get; set; }
    public ulong TotalFileSize { get; set; }
    public int WriteRetryCount { get; set; }
    public Stream DataStream { get; init; } = Stream.Null;

    public FileDescriptor? RelocatedDescriptor { get; init; }

    public bool LowPriority { get; init; }

    public bool YieldsDrive { get; init; }

    public Func<TapeInventoryInfo, string, CancellationToken, ValueTask>? Inspection { get; init; }

    public string? ExpectedLabel { get; init; }
}
