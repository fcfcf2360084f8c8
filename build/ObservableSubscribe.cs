// Settles the one clash between System.Reactive and ReactiveUI.Primitives: both give IObservable<T> a
// Subscribe extension, and both are in scope where a file imports ReactiveUI.Primitives (System comes
// from ImplicitUsings). Extensions declared in the enclosing namespace S3BucketClient are found before
// the file's usings, so these forwards win without an edit to the files that call Subscribe. Compiled only into the
// parts that reference System.Reactive (UsesSystemReactive in their project file).
namespace S3BucketClient;

internal static class ObservableSubscribe
{
    public static IDisposable Subscribe<T>(this IObservable<T> source) =>
        ObservableExtensions.Subscribe(source);

    public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext) =>
        ObservableExtensions.Subscribe(source, onNext);

    public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action<Exception> onError) =>
        ObservableExtensions.Subscribe(source, onNext, onError);

    public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action onCompleted) =>
        ObservableExtensions.Subscribe(source, onNext, onCompleted);

    public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action<Exception> onError, Action onCompleted) =>
        ObservableExtensions.Subscribe(source, onNext, onError, onCompleted);

    // SelectMany clashes the same way (ReactiveUI.Primitives' LinqExtensions against System.Reactive.Linq).
    public static IObservable<TResult> SelectMany<TSource, TResult>(this IObservable<TSource> source, Func<TSource, IObservable<TResult>> selector) =>
        global::System.Reactive.Linq.Observable.SelectMany(source, selector);
}
