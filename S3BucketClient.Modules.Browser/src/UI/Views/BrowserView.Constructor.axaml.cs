/*
 * Builds the reactive view bound to BrowserViewModel; the constructor only loads its markup.
 */
using System.Reactive;
using Avalonia.Input;
using ReactiveUI;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Browser.UI.ViewModels;

namespace S3BucketClient.Modules.Browser.UI.Views;

public partial class BrowserView : ReactiveUserControl<BrowserViewModel>
{
    public BrowserView()
    {
        // Creates the controls declared in the markup, so it must run before any of them are used.
        this.InitializeComponent();
    }
}
