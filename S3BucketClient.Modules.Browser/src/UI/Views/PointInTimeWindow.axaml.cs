using System;
using System.Reactive.Linq;
using Avalonia.Controls;
using S3BucketClient.Modules.Browser.UI.ViewModels;

namespace S3BucketClient.Modules.Browser.UI.Views
{
    public partial class PointInTimeWindow : ReactiveUI.Avalonia.ReactiveWindow<PointInTimeViewModel>
    {
        /// <summary>
        /// Leaves DataContext unset, so nothing here closes the window.
        /// </summary>
        public PointInTimeWindow()
        {
            InitializeComponent();
        }

        public PointInTimeWindow(PointInTimeViewModel viewModel)
            : this()
        {
            // Set after this() has run InitializeComponent, so the compiled bindings resolve
            // against this view model.
            DataContext = viewModel;

            // Close the window with the selected point in time once the view model asks for it.
            viewModel.CloseRequested.Take(1).Subscribe(selected => Close(selected));
        }
    }
}
