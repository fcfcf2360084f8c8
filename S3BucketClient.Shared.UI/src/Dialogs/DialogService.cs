using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using ReactiveUI.Binding;
using ReactiveUI.Primitives;

namespace S3BucketClient.Shared.UI.Dialogs;

/// <summary>
/// The application's dialogs as interactions. Default handlers show small modal windows owned by the main
/// window (<see cref="MainWindowAccessor"/>) and open links and local files with the operating system;
/// a view may register its own handlers on top.
/// </summary>
public sealed class DialogService
{
    private static string OkText => Resources.Strings.Ok;
    private static string CancelText => Resources.Strings.Cancel;

    private readonly MainWindowAccessor _windowAccessor;

    public DialogService(MainWindowAccessor windowAccessor)
    {
        _windowAccessor = windowAccessor;
        Confirm.RegisterHandler(async context => context.SetOutput(await OnUiThread(() => ShowConfirmAsync(context.Input))));
        Prompt.RegisterHandler(async context => context.SetOutput(await OnUiThread(() => ShowPromptAsync(context.Input))));
        OpenUrl.RegisterHandler(context =>
        {
            Launch(context.Input);
            context.SetOutput(default);
        });
    }

    /// <summary>Asks a question; true when the user confirmed.</summary>
    public Interaction<ConfirmationRequest, bool> Confirm { get; } = new();

    /// <summary>Asks for a line of text; null when the user cancelled.</summary>
    public Interaction<PromptRequest, string?> Prompt { get; } = new();

    /// <summary>Opens a web link or a local file (file URI) with the system's handler.</summary>
    public Interaction<Uri, RxVoid> OpenUrl { get; } = new();

    /// <summary>Shows a modal busy indicator with <paramref name="message"/> while <paramref name="work"/> runs; returns its result or rethrows its error.</summary>
    public async Task<T> RunWithLoadingAsync<T>(string message, Func<Task<T>> work)
    {
        var window = await OnUiThread(() =>
        {
            var loading = CreateWindow(message, new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new ProgressBar { IsIndeterminate = true },
                },
            });
            loading.WindowDecorations = WindowDecorations.BorderOnly;
            // The work decides when the window goes; the user cannot close it.
            loading.Closing += (_, e) => e.Cancel = !e.IsProgrammatic;
            _ = ShowAsync(loading);
            return Task.FromResult(loading);
        });

        try
        {
            return await work();
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(window.Close);
        }
    }

    private async Task<bool> ShowConfirmAsync(ConfirmationRequest request)
    {
        var result = false;
        var confirm = new Button { Content = OkText, IsDefault = true };
        if (request.IsDestructive)
        {
            confirm.Classes.Add("danger");
        }

        var cancel = new Button { Content = CancelText, IsCancel = true };
        var window = CreateWindow(request.Title, Layout(new TextBlock { Text = request.Message, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, confirm, cancel));
        confirm.Click += (_, _) => { result = true; window.Close(); };
        cancel.Click += (_, _) => window.Close();
        await ShowAsync(window);
        return result;
    }

    private async Task<string?> ShowPromptAsync(PromptRequest request)
    {
        string? result = null;
        var input = new TextBox { PasswordChar = request.IsSecret ? '•' : default };
        var ok = new Button { Content = OkText, IsDefault = true };
        var cancel = new Button { Content = CancelText, IsCancel = true };
        var window = CreateWindow(request.Title, Layout(new StackPanel
        {
            Spacing = 8,
            Children = { new TextBlock { Text = request.Message, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, input },
        }, ok, cancel));
        ok.Click += (_, _) => { result = input.Text ?? string.Empty; window.Close(); };
        cancel.Click += (_, _) => window.Close();
        window.Opened += (_, _) => input.Focus();
        await ShowAsync(window);
        return result;
    }

    private static Window CreateWindow(string title, Control content) => new()
    {
        Title = title,
        Content = new Border { Padding = new Avalonia.Thickness(20), Child = content },
        SizeToContent = SizeToContent.WidthAndHeight,
        MinWidth = 320,
        MaxWidth = 560,
        CanResize = false,
        ShowInTaskbar = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
    };

    private static Control Layout(Control body, Button confirm, Button cancel) => new StackPanel
    {
        Spacing = 16,
        Children =
        {
            body,
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Children = { confirm, cancel },
            },
        },
    };

    /// <summary>Modal over the main window when it is shown; otherwise on its own, finishing when it closes.</summary>
    private Task ShowAsync(Window window)
    {
        var owner = _windowAccessor.Current;
        if (owner is { IsVisible: true })
        {
            return window.ShowDialog(owner);
        }

        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        return closed.Task;
    }

    private static Task<T> OnUiThread<T>(Func<Task<T>> action) =>
        Dispatcher.UIThread.CheckAccess() ? action() : Dispatcher.UIThread.InvokeAsync(action);

    private static void Launch(Uri uri)
    {
        var target = uri.IsFile ? uri.LocalPath : uri.AbsoluteUri;
        var startInfo = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(target) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { target } };
        using var process = Process.Start(startInfo);
    }
}
