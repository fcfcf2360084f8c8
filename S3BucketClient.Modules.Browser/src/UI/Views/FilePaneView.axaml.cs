using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.UI.ViewModels;
using S3BucketClient.Modules.FileSystem.Contracts;
using System.Threading.Tasks;

namespace S3BucketClient.Modules.Browser.UI.Views;

public partial class FilePaneView : UserControl
{
    // Carries the entries of an in-app row drag, together with the pane the
    // drag started in.
    internal static readonly DataFormat<PaneDragPayload> EntriesFormat = DataFormat.CreateInProcessFormat<PaneDragPayload>("s3tui.pane-entries");

    // How far the pointer must move (in this pane) before a press on a row
    // becomes a real drag rather than a click that happens to jiggle.
    private const double DragThreshold = 6;

    // Interaction and event registrations for the pane this view is bound to.
    private readonly List<IDisposable> _handlers = new();

    public FilePaneViewModel? ViewModel => DataContext as FilePaneViewModel;

    // The press that may turn into a drag: captured on press, consumed when
    // the pointer then moves far enough (or discarded on release).
    // `_collapseSelectionTo` holds the other half of a plain click on a row
    // that is part of a multi-selection — the collapse waits for release so a
    // press that turns into a drag doesn't cost the selection it was dragging.
    private PointerPressedEventArgs? _pressedArgs;
    /// <summary>
    /// In FileList coordinates, the same ones the moves are measured in.
    /// </summary>
    private Point _pressedAt;
    private BrowserEntryViewModel? _pressedEntry;
    private BrowserEntryViewModel? _collapseSelectionTo;
    private bool _isDragging;

    // The payload of the last in-app drag that was dropped onto one of the
    // panes. A drag that landed there isn't also handed to the outside-drop
    // watcher as a possible download.
    private static PaneDragPayload? s_lastInAppDrop;

    public FilePaneView()
    {
        InitializeComponent();

        FileList.DoubleTapped += OnFileListDoubleTapped;
        // Tunnel, so the press is seen before the list changes the selection on it.
        FileList.AddHandler(InputElement.PointerPressedEvent, OnFileListPointerPressed, RoutingStrategies.Tunnel);
        // handledEventsToo, because the list may mark moves and releases handled. The drag
        // threshold and the deferred selection collapse both need to see every one.
        FileList.AddHandler(InputElement.PointerMovedEvent, OnFileListPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        FileList.AddHandler(InputElement.PointerReleasedEvent, OnFileListPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        FileList.AddHandler(InputElement.TextInputEvent, OnFileListTextInput, RoutingStrategies.Tunnel);
        FileList.AddHandler(InputElement.KeyDownEvent, OnFileListKeyDown, RoutingStrategies.Tunnel);
        // TextBox doesn't forward Enter/Escape to its owner, so the filter
        // applies (and clears) from the box's own keystroke.
        FilterBox.AddHandler(InputElement.KeyDownEvent, OnFilterBoxKeyDown, RoutingStrategies.Tunnel);
        FilterBox.TextChanged += (_, _) =>
        {
            // Clearing the filter's text once the filter bar is gone returns
            // focus to the listing.
            if (string.IsNullOrEmpty(FilterBox.Text) && FilterBox.IsFocused && ViewModel is { ShowFilterBar: false })
            {
                // Focus is moved after the text change event has finished.
                Dispatcher.UIThread.Post(() => FileList.Focus());
            }
        };

        DragDrop.SetAllowDrop(this, true);
        DragDrop.AddDragEnterHandler(this, OnDragOver);
        DragDrop.AddDragOverHandler(this, OnDragOver);
        DragDrop.AddDragLeaveHandler(this, (_, _) => HideDropOverlay());
        DragDrop.AddDropHandler(this, OnDrop);

        CrumbScroller.ScrollChanged += (_, e) =>
        {
            // The crumb bar anchors to its end: when its content grows or
            // shrinks (entering or resizing a folder), keep the current
            // segment visible as an effect of the change itself — the deferred
            // Post lets the layout pass it was triggered from finish first.
            // Offset changes don't extend the range, so this can't spin.
            if (e.ExtentDelta.X != 0 || e.ViewportDelta.X != 0)
            {
                Dispatcher.UIThread.Post(() => CrumbScroller.Offset = new Vector(double.PositiveInfinity, 0));
            }
        };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Interactions live on the pane VM that owns the request, so
        // re-subscribe when this view is bound to a different pane.
        foreach (var handler in _handlers) handler.Dispose();
        _handlers.Clear();
        // A press in flight belongs to the previous pane/selection.
        ResetPress();

        if (DataContext is FilePaneViewModel pane)
        {
            pane.PropertyChanged += OnPanePropertyChanged;
            // Kept with the interaction registrations, so rebinding detaches the old pane's
            // handler.
            _handlers.Add(new Unsubscribe(() => pane.PropertyChanged -= OnPanePropertyChanged));
            _handlers.Add(pane.ShowPreview.RegisterHandler(async context =>
            {
                await PreviewWindow.ShowDialog(this, context.Input);
                // A handler has to set an output even when the dialog returns nothing, or the
                // interaction has no answer.
                context.SetOutput(RxVoid.Default);
            }));
        }
        // Tested separately from the check above, so a pane matching both types gets both sets of
        // handlers.
        if (DataContext is RemotePaneViewModel remote)
        {
            _handlers.Add(remote.ShowPermissions.RegisterHandler(async context =>
                context.SetOutput(await PermissionsWindow.ShowDialog(this, context.Input))));
            _handlers.Add(remote.ShowMetadata.RegisterHandler(async context =>
                context.SetOutput(await MetadataWindow.ShowDialog(this, context.Input))));
            _handlers.Add(remote.ShowVersionHistory.RegisterHandler(async context =>
                context.SetOutput(await VersionHistoryWindow.ShowDialog(this, context.Input))));
            _handlers.Add(remote.ShowBucketSettings.RegisterHandler(async context =>
            {
                await BucketSettingsWindow.ShowDialog(this, context.Input);
                context.SetOutput(RxVoid.Default);
            }));
            _handlers.Add(remote.PickPointInTime.RegisterHandler(async context =>
                context.SetOutput(await PointInTimeWindow.ShowDialog(this, context.Input))));
            _handlers.Add(remote.ShowShareLink.RegisterHandler(async context =>
            {
                await ShareLinkWindow.ShowDialog(this, context.Input);
                context.SetOutput(RxVoid.Default);
            }));
            _handlers.Add(remote.CopyToClipboard.RegisterHandler(async context =>
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                {
                    // A failed copy isn't worth crashing the interaction over.
                    try
                    {
                        await clipboard.SetTextAsync(context.Input);
                    }
                    catch
                    {
                        // Best-effort: nothing to do when the host blocks it.
                    }
                }

                // Set whether or not there was a clipboard and whether the copy failed, so the
                // caller always gets an answer.
                context.SetOutput(RxVoid.Default);
            }));
        }
    }

    // Space previews the selection, unless the filter is in use.
    private void OnFileListKeyDown(object? sender, KeyEventArgs e)
    {
        // Any modifier, or an open filter, lets Space through: while filtering it reaches the
        // filter as text.
        if (e.Key == Key.Space && e.KeyModifiers == KeyModifiers.None && ViewModel is { IsFiltering: false } pane)
        {
            e.Handled = true;
            // Execute only runs the command once subscribed.
            pane.PreviewCommand.Execute().Subscribe();
        }
    }

    // Typing one or more characters in the listing opens (or extends) the
    // filter, with the keystroke handed to it.
    private void OnFileListTextInput(object? sender, TextInputEventArgs e)
    {
        // Control characters never feed the filter. Whitespace alone can't start one, since Space
        // previews, but once a filter is open it is added like any other character.
        if (ViewModel is not { } pane || string.IsNullOrEmpty(e.Text) || e.Text.Any(char.IsControl) ||
            (!pane.IsFiltering && string.IsNullOrWhiteSpace(e.Text)))
        {
            return;
        }

        e.Handled = true;
        pane.FilterText += e.Text;
        // The box materializes on the next layout pass; focus it then, caret
        // at the end so a single-character seed extends naturally to the
        // right.
        Dispatcher.UIThread.Post(() =>
        {
            FilterBox.Focus();
            FilterBox.CaretIndex = FilterBox.Text?.Length ?? 0;
        });
    }

    // Escape clears the filter and returns to the listing; Enter or Down
    // moves into the matched rows, selecting the first when none is.
    private void OnFilterBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (ViewModel is not { } pane)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                pane.FilterText = "";
                FileList.Focus();
                e.Handled = true;
                break;
            case Key.Enter or Key.Down:
                if (pane.Entries.Count > 0)
                {
                    if (pane.Selection.SelectedItems.Count == 0)
                    {
                        // With nothing selected, the first matched row is selected.
                        pane.Selection.Select(0);
                    }

                    // Scrolling first realizes the row's container. If none exists yet, focus
                    // falls back to the list itself.
                    FileList.ScrollIntoView(pane.Selection.SelectedIndex);
                    (FileList.ContainerFromIndex(pane.Selection.SelectedIndex) ?? (Control)FileList).Focus();
                }

                e.Handled = true;
                break;
        }
    }

    // Double-clicking a row opens the selection; a double-click on empty
    // space does nothing.
    private void OnFileListDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A double-click on empty space is ignored even when something is selected.
        if (ViewModel is { SelectedEntry: not null } pane && RowEntry(e.Source) != null)
        {
            pane.OpenSelectedCommand.Execute().Subscribe();
        }
    }

    // Selection bookkeeping for mouse presses: a right-click on an unselected
    // row selects that row alone, on a selected row leaves the selection
    // untouched so the menu can act on all of it, and on empty space clears
    // it. A left-press on a row arms the drag.
    private void OnFileListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (ViewModel is not { } pane)
        {
            return;
        }

        var point = e.GetCurrentPoint(FileList).Properties;

        // `ListBoxItem.DataContext` is the entry view model itself.
        var entry = RowEntry(e.Source);

        if (point.IsRightButtonPressed)
        {
            if (entry == null)
            {
                pane.Selection.Clear();
            }
            else if (!pane.Selection.SelectedItems.Contains(entry))
            {
                pane.Selection.Clear();
                pane.Selection.Select(pane.Entries.IndexOf(entry));
            }

            return;
        }

        if (!point.IsLeftButtonPressed || entry == null)
        {
            return;
        }

        // The press event is kept because DoDragDropAsync has to be started from it.
        _pressedArgs = e;
        _pressedAt = e.GetPosition(FileList);
        _pressedEntry = entry;

        // A plain press on a row that's part of a multiselection would
        // collapse the selection — deferred to the release, so a press that
        // turns into a drag doesn't first throw the selection away.
        if (e.KeyModifiers == KeyModifiers.None && e.ClickCount == 1 &&
            pane.Selection.SelectedItems.Count > 1 && pane.Selection.SelectedItems.Contains(entry))
        {
            _collapseSelectionTo = entry;
            // The press still lands focus on the list.
            FileList.Focus();

            // Handled, so the list doesn't collapse the selection itself.
            e.Handled = true;
            return;
        }
    }

    private async void OnFileListPointerMoved(object? sender, PointerEventArgs e)
    {
        // _isDragging drops the moves that keep arriving while DoDragDropAsync is awaited.
        if (_isDragging || _pressedArgs is not { } args || _pressedEntry is not { } entry || ViewModel is not { } pane)
        {
            return;
        }

        // The button may have been released outside the window / over another
        // control where no release event is delivered: stop tracking then.
        if (!e.GetCurrentPoint(FileList).Properties.IsLeftButtonPressed)
        {
            ResetPress();
            return;
        }

        var delta = e.GetPosition(FileList) - _pressedAt;
        // The threshold is tested per axis: a move of (5, 5) stays a click, while (6, 0) starts a
        // drag.
        if (Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold)
        {
            return;
        }

        // The row the press started on rides along even when it isn't
        // selected: dragging an unselected row drags just that row.
        IReadOnlyList<BrowserEntryViewModel> dragged = pane.Selection.SelectedItems.Contains(entry) ? pane.SelectedEntries : [entry];
        var payload = new PaneDragPayload(pane, dragged.Where(entry => !entry.IsDeleted).Select(entry => entry.Entry).ToList());
        // Clearing the press before the drag also drops a pending collapse, so a dragged
        // multi-selection survives the release that ends the drag.
        ResetPress();

        // Set before the first await, so moves that arrive during the awaits are ignored.
        _isDragging = true;
        // Only a remote pane that can act on a drop watches for the drag
        // landing outside the app; the watcher's marker file rides on the
        // drag so the place it lands can be found.
        var outside = pane is RemotePaneViewModel && pane.DropHandler != null ? OutsideDropWatcher.TryStart() : null;
        try
        {
            var data = await BuildDragDataAsync(payload, dragged, outside?.MarkerPath);
            var effect = await DragDrop.DoDragDropAsync(args, data, DragDropEffects.Copy);

            // s_lastInAppDrop is shared by every pane and each drag builds a new payload, so
            // reference identity tells whether this very drag was dropped inside the app. Only
            // then is the outside drop skipped.
            if (outside is not null && !ReferenceEquals(s_lastInAppDrop, payload) && pane.DropHandler is { } handler)
            {
                // Not awaited, so the drag handler finishes and clears _isDragging while the
                // watcher waits.
                _ = DownloadWhereDroppedAsync(outside, payload, handler, effect);
                // Nulling it hands disposal to DownloadWhereDroppedAsync; the finally below then
                // disposes the watcher only when it wasn't handed off, including when building the
                // data or the drag throws.
                outside = null; // owned by the handler now
            }
        }
        finally
        {
            _isDragging = false;
            HideDropOverlay();
            // Disposes the watcher when it wasn't handed off; the handed-off one is disposed after
            // its wait.
            outside?.Dispose();
        }
    }

    // Once a drag has ended outside the app, waits for the watcher to report
    // the folder it landed in and hands the drop to the pane's handler on the
    // UI thread. A drag that ended with no effect gets a shorter wait.
    private static async Task DownloadWhereDroppedAsync(
        OutsideDropWatcher watcher, PaneDragPayload payload, IPaneDropHandler handler, DragDropEffects effect)
    {
        using (watcher)
        {
            // With no drop effect it gets 2 seconds, otherwise 15 seconds, for the watcher to
            // report a folder.
            var grace = effect == DragDropEffects.None ? TimeSpan.FromSeconds(2) : TimeSpan.FromSeconds(15);
            if (await watcher.WaitForDropAsync(grace) is { } directory)
            {
                await Dispatcher.UIThread.InvokeAsync(() => handler.DropOutsideAsync(payload, directory));
            }
        }
    }

    private void OnFileListPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Only reached when no drag started, since a drag clears the pending collapse when it
        // begins.
        if (_collapseSelectionTo is { } entry && ViewModel is { } pane)
        {
            pane.Selection.Clear();
            pane.Selection.Select(pane.Entries.IndexOf(entry));
        }

        // Runs on every release, so a press never outlives its button.
        ResetPress();
    }

    private async Task<IDataTransfer> BuildDragDataAsync(PaneDragPayload payload, IReadOnlyList<BrowserEntryViewModel> entries, string? markerPath)
    {
        var data = new DataTransfer();

        // The first item carries the payload, so a drop on one of the panes
        // can read back which entries were dragged.
        var first = DataTransferItem.Create(EntriesFormat, payload);
        // Added first, so the payload item always comes before any other.
        data.Add(first);

        // The outside-drop watcher's marker file rides on the same item.
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (markerPath is not null && storage is not null)
        {
            var marker = await storage.TryGetFileFromPathAsync(markerPath);
            if (marker is not null)
            {
                // markerPath is only non-null for a remote pane, and the file loop below runs only
                // for a local one, so the first item never gets both a marker and an entry file.
                first.SetFile(marker);
            }
        }

        // Local entries are offered as files and folders: the first on the
        // payload's item, the rest as items of their own.
        if (payload.Source is LocalPaneViewModel && storage is not null)
        {
            var isFirst = true;
            foreach (var entry in entries)
            {
                // An entry whose file or folder can't be resolved is left out of the OS-facing
                // items but stays in the payload.
                IStorageItem? item = entry.IsDirectory
                    ? await storage.TryGetFolderFromPathAsync(entry.Entry.Path)
                    : await storage.TryGetFileFromPathAsync(entry.Entry.Path);
                if (item is not null)
                {
                    if (isFirst)
                    {
                        first.SetFile(item);
                        isFirst = false;
                    }
                    else
                    {
                        data.Add(DataTransferItem.CreateFile(item));
                    }
                }
            }
        }

        return data;
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        var request = BuildDropRequest(e);
        // A null description means this pane refuses the drop, so no effect is offered and no
        // overlay is shown.
        if (request is not null && ViewModel?.DropHandler?.DescribeDrop(request) is { } description)
        {
            e.DragEffects = DragDropEffects.Copy;
            ShowDropOverlay(description, request.Target.IsRemote);
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
            HideDropOverlay();
        }

        // Handled whether accepted or refused.
        e.Handled = true;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        // Hide the overlay before doing the upload (which might pop a progress
        // window) so it doesn't linger.
        HideDropOverlay();
        e.Handled = true;

        if (e.DataTransfer.TryGetValue(EntriesFormat) is { } payload)
        {
            // Recorded before the drop is judged, so a row drag released over a pane that refuses
            // it still counts as landing in the app and is never treated as a download.
            s_lastInAppDrop = payload;
        }

        var request = BuildDropRequest(e);
        // The drop takes only what DescribeDrop accepts at the moment of release, the same test
        // DragOver uses.
        if (request is null || ViewModel?.DropHandler is not { } handler || handler.DescribeDrop(request) is null)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        // Nothing is moved here, so report a plain copy to the drag source.
        e.DragEffects = DragDropEffects.Copy;
        await handler.DropAsync(request);
    }

    private PaneDropRequest? BuildDropRequest(DragEventArgs e)
    {
        if (ViewModel is not { } pane)
        {
            return null;
        }

        var payload = e.DataTransfer.TryGetValue(EntriesFormat);

        List<string> files;
        if (payload is not null)
        {
            // A row drag: nothing from the OS.
            files = new();
        }
        else if (e.DataTransfer.TryGetFiles() is { } transferFiles)
        {
            // Items without a local path are dropped.
            files = transferFiles.Select(item => item.TryGetLocalPath()).OfType<string>().ToList();
        }
        else
        {
            files = new();
        }

        // Neither a row drag nor local files means nothing here can be dropped.
        if (payload is null && files.Count == 0)
        {
            return null;
        }

        // Dropping onto a folder row targets that folder; dropping anywhere
        // else — on the list's empty space or on a file row — targets the
        // pane's current folder. A folder being dragged can't drop onto itself.
        var row = RowEntry(e.Source);
        // The != true also accepts the target when there is no payload, so OS files can be dropped
        // onto any folder row.
        string? target = row is { IsDirectory: true } && payload?.Entries.Contains(row.Entry) != true
            ? row.Entry.Path
            : null;

        return new PaneDropRequest(pane, target, payload, files);
    }

    private void ShowDropOverlay(string description, bool isUpload)
    {
        DropText.Text = description;
        if (Avalonia.Application.Current != null &&
            Avalonia.Application.Current.TryFindResource(isUpload ? "Icon.UploadLine" : "Icon.DownloadLine", out var icon))
        {
            DropIcon.Data = icon as Geometry;
        }

        DropOverlay.IsVisible = true;
    }

    private void HideDropOverlay()
    {
        DropOverlay.IsVisible = false;
    }

    private void ResetPress()
    {
        _pressedArgs = null;
        _pressedEntry = null;
        // _isDragging isn't cleared here: the drag's finally block alone ends it.
        _collapseSelectionTo = null;
    }

    // Resolves the source of a pointer or drag event to the entry of the row
    // it is in; null when it isn't inside a row.
    private static BrowserEntryViewModel? RowEntry(object? source) =>
        (source as Avalonia.Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext as BrowserEntryViewModel;
}
