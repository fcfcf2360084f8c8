/*
 * Records that carry drag-and-drop data between file panes: what was dragged from which pane, and
 * where it is dropped.
 */
using System.Collections.Generic;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.FileSystem.Contracts;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

public sealed record PaneDragPayload(FilePaneViewModel Source, IReadOnlyList<FileSystemEntry> Entries);
public sealed record PaneDropRequest(FilePaneViewModel Target, string TargetDirectory, PaneDragPayload? Payload, IReadOnlyList<string>? ExternalPaths);
