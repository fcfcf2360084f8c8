#pragma warning disable 1591

namespace S3BucketClient.Modules.Browser.UI.Views {
    using System.Diagnostics.CodeAnalysis;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Input;
    using global::Avalonia.Interactivity;
    using global::Avalonia.Layout;
    using global::Avalonia.Markup.Xaml;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using global::Avalonia.Media;
    using global::Avalonia.Media.Imaging;
    using global::Avalonia.Styling;


    public partial class PermissionsWindow {
    }
}
#pragma warning restore 1591
