using System.Reactive.Subjects;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.Resources;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

/// <summary>Captured state for the "View as of…" picker: date + time + a confirm action.</summary>
public sealed class PointInTimeViewModel : S3BucketClient.Shared.UI.ViewModelBase
{
    /// <summary>
    /// Frozen at construction, so the future check and the hour presets measure from when the
    /// dialog opened, not from the live clock.
    /// </summary>
    private readonly DateTimeOffset _now;
    private readonly Subject<DateTimeOffset?> _closeRequested = new();

    private DateTime? _date;
    private TimeSpan? _time;
    private string? _errorText;

    public PointInTimeViewModel(DateTimeOffset now)
    {
        _now = now;
        Date = now.LocalDateTime.Date;
        // Seconds are dropped, so the default moment is never after _now and confirms without an
        // error.
        Time = new TimeSpan(now.LocalDateTime.Hour, now.LocalDateTime.Minute, 0);

        var canConfirm = this.WhenAnyValue(picker => picker.Date, picker => picker.Time, (date, time) => date.HasValue && time.HasValue);
        ConfirmCommand = ReactiveCommand.Create(Confirm, canConfirm);
        CancelCommand = ReactiveCommand.Create(() => _closeRequested.OnNext(null));
        ShiftCommand = ReactiveCommand.Create<string>(Shift);
    }

    public IObservable<DateTimeOffset?> CloseRequested => _closeRequested;

    public ReactiveCommand<RxVoid, RxVoid> ConfirmCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }

    /// <summary>Numeric preset in hours; parsed from the command parameter. No-op on a non-number.</summary>
    public ReactiveCommand<string, RxVoid> ShiftCommand { get; }

    public DateTime? Date
    {
        get => _date;
        set => this.RaiseAndSetIfChanged(ref _date, value?.Date);
    }

    public TimeSpan? Time
    {
        get => _time;
        set => this.RaiseAndSetIfChanged(ref _time, value);
    }

    public string? ErrorText
    {
        get => _errorText;
        private set => this.RaiseAndSetIfChanged(ref _errorText, value);
    }

    /// <summary>Computed local-Kind timestamp from Date + Time; null while either is missing.</summary>
    public DateTimeOffset? Selected
    {
        get
        {
            if (_date is not { } date || _time is not { } time) return null;
            // Compose in local time so the result's offset reflects the selected instant (not now's).
            return new DateTimeOffset(DateTime.SpecifyKind(date.Date + time, DateTimeKind.Local));
        }
    }

    public override void Dispose()
    {
        _closeRequested.Dispose();
        base.Dispose();
    }

    private void Confirm()
    {
        if (Selected is not { } selected) return;
        // DateTimeOffset compares by UTC instant, so differing offsets between selected and _now
        // do not skew the check.
        if (selected > _now)
        {
            ErrorText = Strings.PointInTimeInFuture;
            return;
        }
        // A non-null value means confirmed, in UTC; null is emitted only by Cancel.
        _closeRequested.OnNext(selected.ToUniversalTime());
    }

    private void Shift(string? hours)
    {
        // Hours count back from _now: "3" at 14:25 gives 11:25. A negative number moves forward
        // and is rejected at Confirm if it lands after _now.
        if (!int.TryParse(hours, out var count)) return;
        // Compose from the frozen _now, not from Date/Time — otherwise successive clicks over-shift (the
        // second click would shift from the already-shifted value).
        var target = _now.LocalDateTime.AddHours(-count);
        Date = target.Date;
        Time = new TimeSpan(target.Hour, target.Minute, 0);
        // Clears a future-time error from an earlier Confirm.
        ErrorText = null;
    }
}
