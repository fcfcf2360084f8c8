/*
 * Selectable options for a sync task form, one for each weekday and one for each exclusion set.
 * Each holds fixed identifying data plus a selection flag that notifies bound views through
 * ReactiveUI when it changes.
 */
using ReactiveUI;
using System;
using System.Globalization;

namespace S3BucketClient.Modules.Sync.UI.ViewModels;

public sealed class DayOptionViewModel : ReactiveObject
{
    private bool _isSelected;

    public DayOptionViewModel(DayOfWeek day, bool isSelected)
    {
        Day = day;
        _isSelected = isSelected;
    }

    public DayOfWeek Day { get; }

    /// <summary>
    /// Recomputed on every read from the current UI culture, so a culture change shows only when
    /// bindings re-read it.
    /// </summary>
    public string Name => CultureInfo.CurrentUICulture.DateTimeFormat.GetAbbreviatedDayName(Day);

    public bool IsSelected
    {
        get => _isSelected;
        // Change notification fires only when the new value differs from the stored one.
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}

public sealed class ExclusionSetOptionViewModel : ReactiveObject
{
    private bool _isSelected;

    public ExclusionSetOptionViewModel(string id, string title, string patterns, bool isSelected)
    {
        Id = id;
        Title = title;
        Patterns = patterns;
        _isSelected = isSelected;
    }

    public string Id { get; }

    public string Title { get; }

    public string Patterns { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}
