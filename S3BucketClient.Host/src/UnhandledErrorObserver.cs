/*
 * Sends each exception to the ErrorPresenter resolved from App.Services, tagged with the
 * constructor's source, and skips it when services or the presenter are absent.
 */
using Microsoft.Extensions.DependencyInjection;

namespace S3BucketClient.Host;

/// <summary>Observer that presents unhandled ReactiveCommand exceptions.</summary>
internal sealed class UnhandledErrorObserver(string source) : IObserver<Exception>
{
    public void OnNext(Exception value)
    {
        var services = App.Services;
        if (services is null) return;
        services.GetService<ErrorPresenter>()?.Show(value, source);
    }
    public void OnError(Exception error) => OnNext(error);
    public void OnCompleted() { }
}
