using System.Collections;
using System.ComponentModel;
using ReactiveUI;

namespace S3BucketClient.Shared.UI;

/// <summary>
/// Base of every view model. Validation rules registered with <see cref="ValidationRule"/> are reported
/// through <see cref="INotifyDataErrorInfo"/>; a property's errors show only once the user changed it or a
/// save was attempted (<see cref="MarkSaveAttempted"/>).
/// </summary>
public abstract class ViewModelBase : ReactiveObject, INotifyDataErrorInfo, IDisposable
{
    private readonly List<Rule> _rules = [];
    private readonly HashSet<string> _touched = [];
    private readonly List<IDisposable> _ruleSubscriptions = [];
    private bool _isSaveAttempted;
    private bool _isLoading;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public bool HasErrors => _rules.Any(IsShown);

    /// <summary>True when every rule passes right now, shown or not.</summary>
    protected bool IsCurrentlyValid => _rules.All(rule => rule.IsValid);

    public IEnumerable GetErrors(string? propertyName) =>
        _rules.Where(rule => IsShown(rule) && (string.IsNullOrEmpty(propertyName) || rule.PropertyName == propertyName))
            .Select(rule => rule.Message)
            .ToList();

    /// <summary>Adds a rule: while <paramref name="isValid"/> last gave false, <paramref name="message"/> is an error of the property.</summary>
    protected void ValidationRule(string propertyName, IObservable<bool> isValid, string message)
    {
        if (_rules.Count == 0)
        {
            PropertyChanged += OnPropertyChangedForValidation;
        }

        var rule = new Rule(propertyName, message);
        _rules.Add(rule);
        _ruleSubscriptions.Add(isValid.Subscribe(new RuleObserver(valid =>
        {
            if (rule.IsValid == valid) return;
            rule.IsValid = valid;
            RaiseErrorsChanged(propertyName);
        })));
    }

    /// <summary>From now on every rule's error is shown, touched or not.</summary>
    protected void MarkSaveAttempted()
    {
        if (_isSaveAttempted) return;
        _isSaveAttempted = true;
        foreach (var propertyName in _rules.Select(rule => rule.PropertyName).Distinct().ToList())
        {
            RaiseErrorsChanged(propertyName);
        }
    }

    /// <summary>Runs <paramref name="load"/> without marking the properties it sets as changed by the user.</summary>
    protected void LoadWithoutMarkingTouched(Action load)
    {
        var wasLoading = _isLoading;
        _isLoading = true;
        try
        {
            load();
        }
        finally
        {
            _isLoading = wasLoading;
        }
    }

    protected void RaisePropertyChanged(string propertyName) =>
        IReactiveObjectExtensions.RaisePropertyChanged(this, propertyName);

    public virtual void Dispose()
    {
        foreach (var subscription in _ruleSubscriptions)
        {
            subscription.Dispose();
        }

        _ruleSubscriptions.Clear();
    }

    private bool IsShown(Rule rule) => !rule.IsValid && (_isSaveAttempted || _touched.Contains(rule.PropertyName));

    private void OnPropertyChangedForValidation(object? sender, PropertyChangedEventArgs e)
    {
        if (_isLoading || e.PropertyName is null || !_rules.Any(rule => rule.PropertyName == e.PropertyName))
        {
            return;
        }

        if (_touched.Add(e.PropertyName))
        {
            RaiseErrorsChanged(e.PropertyName);
        }
    }

    private void RaiseErrorsChanged(string propertyName)
    {
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        IReactiveObjectExtensions.RaisePropertyChanged(this, nameof(HasErrors));
    }

    private sealed class Rule(string propertyName, string message)
    {
        public string PropertyName { get; } = propertyName;
        public string Message { get; } = message;
        // A rule counts as passing until its observable says otherwise.
        public bool IsValid { get; set; } = true;
    }

    private sealed class RuleObserver(Action<bool> onNext) : IObserver<bool>
    {
        public void OnNext(bool value) => onNext(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }
}
