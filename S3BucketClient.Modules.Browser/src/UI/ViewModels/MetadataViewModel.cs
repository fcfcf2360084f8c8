/*
 * Shows one file's metadata as an editable list and saves it back. LoadCommand fetches the pairs,
 * sorts them by key and fills Entries, then sets CanEdit and ErrorText from the file system's
 * features, its read-only flag and the license flag. Add and each entry's RemoveCommand change the
 * list. Each change, including edits inside an entry, recomputes the size against a 2048-byte
 * limit. SaveCommand normalizes the whole list, writes it in one call and emits true on
 * CloseRequested, while CancelCommand emits false and writes nothing; CanEdit starts false, so
 * nothing can be saved or added before a load succeeds.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Linq;
using ReactiveUI.Binding;
using System.Reactive.Subjects;
using ReactiveUI;
using S3BucketClient.Modules.Browser.UI;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

/// <summary>
/// One key and value of a file's metadata, editable in place and removable from the list.
/// </summary>
public sealed class MetadataEntryViewModel : ViewModelBase
{
    private string _key;
    private string _value;

    /// <summary>
    /// The entry never holds the list it belongs to; the owner passes a callback, and RemoveCommand
    /// hands this entry to it.
    /// </summary>
    public MetadataEntryViewModel(string key, string value, Action<MetadataEntryViewModel> onRemove)
    {
        Key = key;
        Value = value;
        RemoveCommand = ReactiveCommand.Create(() => onRemove(this));
    }

    public string Key
    {
        get => _key;
        set => this.RaiseAndSetIfChanged(ref _key, value);
    }

    public string Value
    {
        get => _value;
        set => this.RaiseAndSetIfChanged(ref _value, value);
    }

    public ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> RemoveCommand { get; }

    /// <summary>
    /// Key and value as typed, untrimmed; MetadataViewModel normalizes them when saving or sizing.
    /// </summary>
    public KeyValuePair<string, string> ToPair() => new(Key, Value);
}

/// <summary>
/// The metadata of one file: listed here in the clear, the entries altered, a new entry added or
/// one removed, and the whole saved back in one go.
/// </summary>
public sealed class MetadataViewModel : ViewModelBase
{
    private readonly IBucketFileSystem _fileSystem;
    private readonly bool _isEditingLicensed;

    /// <summary>
    /// Emits true after a successful save and false on cancel; whoever shows the dialog subscribes
    /// to close it.
    /// </summary>
    private readonly Subject<bool> _closeRequested = new Subject<bool>();
    private bool _isBusy;
    private bool _isLoaded;
    private bool _canEdit;
    private string _errorText;
    private bool _isOverLimit;
    private string _newKey;
    private string _newValue;

    public ObservableCollection<MetadataEntryViewModel> Entries { get; } = new ObservableCollection<MetadataEntryViewModel>();
    private string _sizeText = "";

    public MetadataViewModel(IBucketFileSystem fileSystem, FileSystemEntry file, bool isEditingLicensed = true)
    {
        _fileSystem = fileSystem;
        _isEditingLicensed = isEditingLicensed;
        FilePath = file.Path;
        Title = string.Format(Browser.Resources.Strings.MetadataTitle, file.Name);

        // Watches the entries, so the size bar follows every addition, removal and edit.
        Entries.CollectionChanged += OnEntriesChanged;

        // Save stays disabled until a load has set CanEdit, and while a load or save is running,
        // so two writes cannot overlap.
        var canSave = this.WhenAnyValue(metadata => metadata.CanEdit, metadata => metadata.IsBusy,
            (canEditNow, isBusy) => canEditNow && !isBusy);
        // Add also needs a non-blank key; the full key and value checks wait for Add itself.
        var canAdd = this.WhenAnyValue(
            metadata => metadata.CanEdit,
            metadata => metadata.IsBusy,
            metadata => metadata.NewKey,
            (canEditNow, isBusy, key) => canEditNow && !isBusy && !string.IsNullOrWhiteSpace(key));

        // LoadCommand has no gate, so running it again fetches afresh and replaces the list.
        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        AddCommand = ReactiveCommand.Create(Add, canAdd);
        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync, canSave);
        CancelCommand = ReactiveCommand.Create(() => _closeRequested.OnNext(false));
    }

    public IObservable<bool> CloseRequested => _closeRequested;

    public string Title { get; }

    public string FilePath { get; }

    public ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> LoadCommand { get; }

    public ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> AddCommand { get; }

    public ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> SaveCommand { get; }

    public ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> CancelCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public bool IsLoaded
    {
        get => _isLoaded;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isLoaded, value);
            // ShowEmptyHint is computed from IsLoaded, so its change has to be raised by hand.
            this.RaisePropertyChanged(nameof(ShowEmptyHint));
        }
    }

    /// <summary>So an object with no metadata says "no metadata", rather than leaving a blank table
    /// that looks like a failure to load.</summary>
    public bool ShowEmptyHint => IsLoaded && Entries.Count == 0;

    /// <summary>False against a provider without editable metadata, against a read-only connection, or
    /// without a license for editing; the reason is shown in <see cref="ErrorText"/>.</summary>
    public bool CanEdit
    {
        get => _canEdit;
        private set => this.RaiseAndSetIfChanged(ref _canEdit, value);
    }

    /// <summary>Why loading, saving or adding failed, or why the metadata cannot be edited.
    /// </summary>
    public string ErrorText
    {
        get => _errorText;
        private set => this.RaiseAndSetIfChanged(ref _errorText, value);
    }

    public string SizeText
    {
        get => _sizeText;
        private set => this.RaiseAndSetIfChanged(ref _sizeText, value);
    }

    public bool IsOverLimit
    {
        get => _isOverLimit;
        private set => this.RaiseAndSetIfChanged(ref _isOverLimit, value);
    }

    public string NewKey
    {
        get => _newKey;
        set => this.RaiseAndSetIfChanged(ref _newKey, value);
    }

    public string NewValue
    {
        get => _newValue;
        set => this.RaiseAndSetIfChanged(ref _newValue, value);
    }

    /// <summary>The entries as key-value pairs, in list order and as typed.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> ToPairs() => Entries.Select(entry => entry.ToPair()).ToList();

    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorText = null;
        try
        {
            // The fetch cannot be cancelled from this view model.
            var metadata = await _fileSystem.GetMetadataAsync(FilePath, CancellationToken.None);
            // Cleared only after the fetch returns, so a failed reload leaves the earlier entries
            // in place.
            Entries.Clear();
            // Ordinal order puts uppercase before lowercase, so "Zone" comes before "author".
            foreach (var (key, value) in metadata.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                Entries.Add(new MetadataEntryViewModel(key, value, Remove));
            }

            IsLoaded = true;

            var isLoadedWithoutMetadata = !_fileSystem.Features.HasFlag(FileSystemFeatures.EditableMetadata);
            CanEdit = !_fileSystem.IsReadOnly && _isEditingLicensed && !isLoadedWithoutMetadata;
            // Only one reason is shown, checked in this order: missing editable-metadata feature
            // (with a separate message for encrypted stores), then read-only, then license. For
            // example, a read-only connection without a license shows just the read-only message.
            ErrorText = isLoadedWithoutMetadata
                ? _fileSystem.Features.HasFlag(FileSystemFeatures.Encrypted)
                    ? Browser.Resources.Strings.EncryptedMetadataReadOnly
                    : Browser.Resources.Strings.MetadataServerProperties
                : _fileSystem.IsReadOnly
                    ? Browser.Resources.Strings.MetadataReadOnly
                    : !_isEditingLicensed
                        ? string.Format(Browser.Resources.Strings.MetadataLicense, LicenseFeatures.ActivationHint)
                        : null;
        }
        catch (FileSystemException error)
        {
            // Only FileSystemException is caught; IsLoaded stays false and CanEdit keeps its
            // previous value.
            ErrorText = error.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        // Repeats the canSave check for callers that run the method directly.
        if (!CanEdit)
        {
            return;
        }

        ErrorText = null;
        IReadOnlyDictionary<string, string> metadata;
        try
        {
            // Invalid entries throw ArgumentException here; its message is shown, nothing is
            // written, and IsBusy is never set.
            metadata = ObjectMetadata.Normalize(ToPairs());
        }
        catch (ArgumentException error)
        {
            ErrorText = error.Message;
            return;
        }

        IsBusy = true;
        try
        {
            await _fileSystem.SetMetadataAsync(FilePath, metadata, CancellationToken.None);
            // The dialog closes only after the write succeeds; on failure it stays open with the
            // error.
            _closeRequested.OnNext(true);
        }
        catch (FileSystemException error)
        {
            ErrorText = error.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Add()
    {
        // NewKey is null after a successful Add, so it falls back to an empty string.
        var key = ObjectMetadata.NormalizeKey(NewKey ?? "");
        var value = (NewValue ?? "").Trim();
        var complaint = ObjectMetadata.ValidateKey(key) ?? ObjectMetadata.ValidateValue(key, value);
        // Existing keys are normalized before comparing, because entries edited in place may hold
        // a key in a different form from the one Add stored.
        if (complaint is null && Entries.Any(entry => ObjectMetadata.NormalizeKey(entry.Key) == key))
        {
            complaint = string.Format(Browser.Resources.Strings.MetadataKeyExists, key);
        }

        if (complaint is not null)
        {
            // Nothing is added while the new entry is wrong; the reason is shown instead.
            ErrorText = complaint;
            return;
        }

        ErrorText = null;
        Entries.Add(new MetadataEntryViewModel(key, value, Remove));
        // Clearing NewKey turns canAdd off again until a new key is typed.
        NewKey = null;
        NewValue = null;
    }

    private void Remove(MetadataEntryViewModel entry) => Entries.Remove(entry);

    /// <summary>Keeps every entry watched, so the size bar follows edits as well as additions and
    /// removals.</summary>
    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // OldItems and NewItems are null for some collection actions, so an empty array stands in
        // for them.
        foreach (var entry in e.OldItems?.OfType<MetadataEntryViewModel>() ?? Array.Empty<MetadataEntryViewModel>())
        {
            entry.PropertyChanged -= OnEntryPropertyChanged;
        }

        foreach (var entry in e.NewItems?.OfType<MetadataEntryViewModel>() ?? Array.Empty<MetadataEntryViewModel>())
        {
            entry.PropertyChanged += OnEntryPropertyChanged;
        }

        UpdateSize();
        // ShowEmptyHint depends on Entries.Count, so each list change raises it.
        this.RaisePropertyChanged(nameof(ShowEmptyHint));
    }

    /// <summary>
    /// Runs on any property change of an entry, key or value, because both count toward the size.
    /// </summary>
    private void OnEntryPropertyChanged(object? sender, EventArgs e) => UpdateSize();

    private void UpdateSize()
    {
        // Sized as they would be saved: normalized keys and trimmed values, so typing trailing
        // spaces does not move the bar.
        var pairs = Entries.Select(entry => new KeyValuePair<string, string>(ObjectMetadata.NormalizeKey(entry.Key), entry.Value.Trim()));
        var size = ObjectMetadata.SizeInBytes(pairs);
        // The limit is 2048 bytes: a size of 2049 sets IsOverLimit and SizeText shows 2049 against
        // 2048. This flag does not block SaveCommand.
        IsOverLimit = size > 2048;
        SizeText = string.Format(Browser.Resources.Strings.MetadataSize, size, 2048);
    }
}
