using Avalonia.Collections;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Host.Resources;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;
using System.Collections.ObjectModel;

namespace S3BucketClient.Host.UI.ViewModels;

/// <summary>
/// Shell ViewModel dynamically populated from registered modules.
/// </summary>
public class ShellViewModel : ViewModelBase, IScreen
{
    /// <summary>
    /// Gets the menu entries.
    /// </summary>
    public ObservableCollection<MenuEntry> MenuEntries { get; }

    /// <summary>
    /// Gets the router.
    /// </summary>
    public RoutingState Router { get; } = new();

    /// <summary>
    /// Toggles the effective state of `IsSidebarCollapsed`.
    /// </summary>
    public ReactiveCommand<RxVoid, RxVoid> ToggleSidebar { get; }

    /// <summary>
    /// Gets a dialog service for opening dialogs.
    /// </summary>
    public DialogService DialogService { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ShellViewModel"/> class.
    /// </summary>
    /// <param name="serviceProvider">The service provider.</param>
    /// <param name="modules">The modules to load.</param>
    /// <param name="dialogService">The dialog service.</param>
    public ShellViewModel(IServiceProvider serviceProvider, IEnumerable<IModule> modules, DialogService dialogService)
    {
        // Menu entries are gathered once here, in module order and then in each module's own
        // order. Modules registered later never appear, and no modules gives an empty menu.
        var entries = new ObservableCollection<MenuEntry>();
        foreach (var entry in modules.SelectMany(m => m.GetMenuEntries()))
            entries.Add(entry);
        MenuEntries = entries;

        ToggleSidebar = ReactiveCommand.Create(() => { IsSidebarCollapsed = !IsSidebarCollapsed; });

        DialogService = dialogService;

        // Configure navigation from selected menu entry
        _serviceProvider = serviceProvider;
        // WhenAnyValue emits the current value at once, which is null at construction and filtered
        // out. Clearing the selection keeps the current page.
        this.WhenAnyValue(x => x.SelectedEntry)
            .Where(entry => entry is not null)
            .Select(entry => entry!)
            .Subscribe(entry =>
            {
                // Resolve the view model from DI
                var vm = (IRoutableViewModel)serviceProvider.GetRequiredService(entry.ViewModelType);
                // Execute returns a cold observable, so nothing navigates without Subscribe.
                // GetRequiredService throws for an unregistered type, and the cast throws if the
                // resolved object is not an IRoutableViewModel.
                Router.Navigate.Execute(vm).Subscribe();
            });
    }

    private readonly IServiceProvider _serviceProvider;

    private MenuEntry? _selectedEntry;
    /// <summary>
    /// Gets or sets the selected entry.
    /// </summary>
    public MenuEntry? SelectedEntry
    {
        get => _selectedEntry;
        // Setting the same entry again raises no change, so reselecting it does not navigate
        // again.
        set => this.RaiseAndSetIfChanged(ref _selectedEntry, value);
    }
    /// <summary>
    /// Returns the list of shutdown participants ordered by registration.
    /// </summary>
    public IReadOnlyList<IShutdownParticipant> GetShutdownParticipants()
        => _serviceProvider.GetServices<IShutdownParticipant>().ToList();

    private bool _isSidebarCollapsed;
    /// <summary>
    /// Gets or sets a value indicating whether is sidebar collapsed.
    /// </summary>
    public bool IsSidebarCollapsed
    {
        get => _isSidebarCollapsed;
        set => this.RaiseAndSetIfChanged(ref _isSidebarCollapsed, value);
    }
}
