/*
 * Represents one segment of a breadcrumb trail: its label, its path, and whether it is the final
 * segment.
 */
using System;
using System.Threading.Tasks;
using ReactiveUI;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

public sealed class BreadcrumbViewModel : ViewModelBase
{
    public BreadcrumbViewModel(
        string name,
        string path,
        bool isLast,
        Func<string, Task> navigate)
    {
        Name = name;
        Path = path;
        IsLast = isLast;
        // When run, the command awaits the caller's navigate delegate with this segment's Path.
        NavigateCommand = ReactiveCommand.CreateFromTask(() => navigate(Path));
    }

    public string Name { get; }

    public string Path { get; }

    public bool IsLast { get; }

    public ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> NavigateCommand { get; }
}
