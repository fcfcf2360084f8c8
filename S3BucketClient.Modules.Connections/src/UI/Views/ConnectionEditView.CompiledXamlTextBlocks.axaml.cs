/*
 * Creates TextBlock controls whose Text is bound to a view-model property. Five static builders
 * each pass a different property descriptor from XamlIlHelpers to one shared helper, which builds
 * a compiled binding path over that property, turns it into a binding through the given service
 * provider and binds it to Text.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using CompiledAvaloniaXaml;
using ReactiveUI.Avalonia;
using S3BucketClient.Modules.Connections.UI.ViewModels;

namespace S3BucketClient.Modules.Connections.UI.Views;

public partial class ConnectionEditView : ReactiveUserControl<ConnectionEditViewModel>
{
    private partial class XamlClosure_1
    {
        /// <summary>
        /// Build_6 to Build_10 differ only in the property descriptor they pass; each returns
        /// object, but the value is always a new TextBlock.
        /// </summary>
        public static object Build_6(IServiceProvider serviceProvider)
        {
            return BuildBoundTextBlock(serviceProvider, XamlIlHelpers.beu());
        }

        public static object Build_7(IServiceProvider serviceProvider)
        {
            return BuildBoundTextBlock(serviceProvider, XamlIlHelpers.bfr());
        }

        public static object Build_8(IServiceProvider serviceProvider)
        {
            return BuildBoundTextBlock(serviceProvider, XamlIlHelpers.bgh());
        }

        public static object Build_9(IServiceProvider serviceProvider)
        {
            return BuildBoundTextBlock(serviceProvider, XamlIlHelpers.bhs());
        }

        public static object Build_10(IServiceProvider serviceProvider)
        {
            return BuildBoundTextBlock(serviceProvider, XamlIlHelpers.bib());
        }

        private static TextBlock BuildBoundTextBlock(IServiceProvider serviceProvider, IPropertyInfo property)
        {
            var textBlock = new TextBlock();
            // The path has one step, read through an INotifyPropertyChanged accessor, so the text
            // changes only when the source raises PropertyChanged for that property.
            var bindingExtension = new CompiledBindingExtension(
                new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            // ProvideValue needs the caller's service provider to produce the binding.
            CompiledBinding binding = bindingExtension.ProvideValue(serviceProvider);
            textBlock.Bind(TextBlock.TextProperty, binding);
            return textBlock;
        }
    }
}
