using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ReactiveUI;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;
using S3BucketClient.Modules.Sync.Resources;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Sync.UI.ViewModels;

/// <summary>All planned actions of one kind, with a three-state checkbox and a path filter.</summary>
public sealed class PreviewGroupViewModel : ViewModelBase
{
    private readonly Action _selectionChanged;
    private bool _updating;

    public PreviewGroupViewModel(SyncActionKind kind, List<PreviewItemViewModel> items, Action selectionChanged)
    {
        Kind = kind;
        All = items;
        _selectionChanged = selectionChanged;
        foreach (var item in items) item.SelectionChanged = OnItemChanged;
        ApplyFilter("");
    }

    public SyncActionKind Kind { get; }

    /// <summary>Every item of the group, whatever the filter shows.</summary>
    public IReadOnlyList<PreviewItemViewModel> All { get; }

    /// <summary>The items the filter lets through.</summary>
    public ObservableCollection<PreviewItemViewModel> Items { get; } = new();

    public string Title => Kind switch
    {
        SyncActionKind.Upload => Strings.GroupUpload,
        SyncActionKind.Download => Strings.GroupDownload,
        SyncActionKind.DeleteLocal => Strings.GroupDeleteLocal,
        SyncActionKind.DeleteRemote => Strings.GroupDeleteRemote,
        SyncActionKind.CreateLocalDirectory => Strings.GroupCreateLocal,
        SyncActionKind.CreateRemoteDirectory => Strings.GroupCreateRemote,
        _ => Strings.GroupConflicts
    };

    public bool IsDestructive => Kind is SyncActionKind.DeleteLocal or SyncActionKind.DeleteRemote;

    public string CountText => Plural.Format(All.Count, Strings.Items_One, Strings.Items_Few, Strings.Items_Many);

    /// <summary>True when every item is checked, false when none is, null in between. Setting it
    /// checks or unchecks every item.</summary>
    public bool? IsSelected
    {
        get => All.All(item => item.IsSelected) ? true : All.Any(item => item.IsSelected) ? null : false;
        set
        {
            if (value is null) return;
            _updating = true;
            try
            {
                foreach (var item in All) item.IsSelected = value.Value;
            }
            finally
            {
                _updating = false;
            }
            OnItemChanged();
        }
    }

    /// <summary>Shows the items whose path contains the text, ignoring case; "" shows all.</summary>
    public void ApplyFilter(string filter)
    {
        Items.Clear();
        foreach (var item in All)
        {
            if (filter.Length == 0 || item.Path.Contains(filter, StringComparison.OrdinalIgnoreCase)) Items.Add(item);
        }
    }

    private void OnItemChanged()
    {
        if (_updating) return;
        this.RaisePropertyChanged(nameof(IsSelected));
        _selectionChanged();
    }
}

/// <summary>One planned action in the preview.</summary>
public sealed class PreviewItemViewModel : ViewModelBase
{
    public PreviewItemViewModel(SyncAction action)
    {
        Action = action;
    }

    public SyncAction Action { get; }

    public int Id => Action.Id;

    public string Path => Action.Path;

    public string Description => Action.Kind == SyncActionKind.Conflict && Action.Resolution is { } resolution
        ? SyncModeTexts.Reason(Action.Reason) + " · " + SyncModeTexts.Resolution(resolution)
        : SyncModeTexts.Reason(Action.Reason);

    public string SizeText => Action.IsTransfer ? SyncFormat.Size(Action.Size) : "";

    internal Action? SelectionChanged { get; set; }

    private bool _isSelected = true;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            this.RaiseAndSetIfChanged(ref _isSelected, value);
            SelectionChanged?.Invoke();
        }
    }
}
