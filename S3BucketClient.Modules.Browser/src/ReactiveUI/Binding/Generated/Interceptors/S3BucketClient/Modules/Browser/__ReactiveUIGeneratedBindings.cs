/*
 * Maps the browser module's view models to views and replaces WhenAnyValue calls in
 * BrowserViewModel with fixed observable pipelines. A module initializer hands __TryResolveView to
 * DefaultViewLocator, which then uses it to pick one of eight resolvers by the instance's type.
 * Each resolver returns an AppLocator registration of IViewFor for that view model, or else a new
 * window. Each interceptor forwards only the monitored object and the selector to a builder. The
 * shown builder watches SelectedLocalTab and SelectedRemoteTab, switch-maps them into
 * SelectedEntry, HasSelection and BucketName, drops repeats, and merges all five streams with
 * CombineLatest.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using ReactiveUI;
using ReactiveUI.Binding.Observables;
using ReactiveUI.Primitives.Advanced;
using Splat;

namespace ReactiveUI.Binding.Generated.Interceptors.S3BucketClient.Modules.Browser;

[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static partial class __ReactiveUIGeneratedBindings
{
    /// <summary>
    /// Runs once when the module loads, so the dispatch is in place before the first view lookup in
    /// this assembly.
    /// </summary>
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void __RegisterViewDispatch()
    {
        // The explicit delegate cast selects the Func overload of the setter.
        DefaultViewLocator.SetGeneratedViewDispatch((Func<object, string, IViewFor?>)__TryResolveView);
    }

    /// <summary>
    /// Matches are tried in order and the first type test that succeeds wins. A view model deriving
    /// from one listed earlier would therefore get the earlier view. Any non-empty contract falls
    /// through to null.
    /// </summary>
    private static IViewFor? __TryResolveView(object instance, string contract)
    {
        // Both the type test and the empty contract must hold. A null instance fails every type
        // test, so it reaches the final null without reading contract. A matching instance does
        // read contract.Length, so contract itself must not be null in that case.
        if (instance is global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel __vm_BrowserViewModel && contract.Length == 0)
        {
            return __ResolveView_0(contract);
        }

        if (instance is global::S3BucketClient.Modules.Browser.UI.ViewModels.BucketSettingsViewModel __vm_BucketSettingsViewModel && contract.Length == 0)
        {
            return __ResolveView_1(contract);
        }

        if (instance is global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel __vm_MetadataViewModel && contract.Length == 0)
        {
            return __ResolveView_2(contract);
        }

        if (instance is global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel __vm_PermissionsViewModel && contract.Length == 0)
        {
            return __ResolveView_3(contract);
        }

        if (instance is global::S3BucketClient.Modules.Browser.UI.ViewModels.PointInTimeViewModel __vm_PointInTimeViewModel && contract.Length == 0)
        {
            return __ResolveView_4(contract);
        }

        if (instance is global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel __vm_FilePreviewViewModel && contract.Length == 0)
        {
            return __ResolveView_5(contract);
        }

        if (instance is global::S3BucketClient.Modules.Browser.UI.ViewModels.ShareLinkViewModel __vm_ShareLinkViewModel && contract.Length == 0)
        {
            return __ResolveView_6(contract);
        }

        // The eight branches pair each view model with a resolver by index, from __ResolveView_0
        // for BrowserViewModel through __ResolveView_7 here. Adding a view model means adding both
        // a branch and a resolver, and a derived type's branch has to sit before its base type's
        // branch.
        if (instance is global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel __vm_VersionHistoryViewModel && contract.Length == 0)
        {
            return __ResolveView_7(contract);
        }

        // With a MetadataViewModel and the contract "compact", for example, the MetadataViewModel
        // branch and all the others are skipped. The lookup then ends here with null and never
        // consults AppLocator.
        return null;
    }

    /// <summary>
    /// Reached only with an empty contract, so the locator is always queried with a null contract
    /// here.
    /// </summary>
    private static IViewFor? __ResolveView_0(string contract)
    {
        // For an empty contract the ternary yields null rather than an empty string, so the lookup
        // targets the registration made without a contract. Any other contract would be passed
        // through unchanged.
        var __contractArg = contract.Length == 0 ? null : contract;
        // The service type is the closed IViewFor of BrowserViewModel, so the lookup is for
        // exactly that interface and contract pair. A view registered under another view model
        // type is not returned here.
        var __viewForVm = AppLocator.Current.GetService<IViewFor<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel>>(__contractArg);
        // A registered view takes precedence over the built-in window. That lets a registration
        // replace the window without touching this dispatch.
        if (__viewForVm is not null)
        {
            // When a registration exists, it is returned as is and no BrowserView is constructed.
            return __viewForVm;
        }

        // Without a registration, every call constructs a new window, so two lookups never share
        // an instance.
        return new global::S3BucketClient.Modules.Browser.UI.Views.BrowserView();
    }

    /// <summary>
    /// Resolves BucketSettingsViewModel in the same order as the first resolver: an AppLocator
    /// registration of IViewFor for that view model wins, otherwise a new BucketSettingsWindow is
    /// returned. Its only caller is the dispatch branch, which has already required an empty
    /// contract.
    /// </summary>
    private static IViewFor? __ResolveView_1(string contract)
    {
        // Because of that caller, __contractArg is always null here. The non-null arm of the
        // ternary only matters if some other caller passes a non-empty contract.
        var __contractArg = contract.Length == 0 ? null : contract;
        var __viewForVm = AppLocator.Current.GetService<IViewFor<global::S3BucketClient.Modules.Browser.UI.ViewModels.BucketSettingsViewModel>>(__contractArg);
        if (__viewForVm is not null)
        {
            // A registered view is handed back untouched, so its lifetime is whatever the
            // registration gives it. If it was registered as a constant, for example, every lookup
            // gets that one shared instance.
            return __viewForVm;
        }

        // The fallback is a fresh BucketSettingsWindow on each call. It is returned as IViewFor,
        // so the window type has to implement that interface for this line to compile.
        return new global::S3BucketClient.Modules.Browser.UI.Views.BucketSettingsWindow();
    }

    /// <summary>
    /// Resolves MetadataViewModel: a registered IViewFor for it first, else a new MetadataWindow.
    /// </summary>
    private static IViewFor? __ResolveView_2(string contract)
    {
        var __contractArg = contract.Length == 0 ? null : contract;
        var __viewForVm = AppLocator.Current.GetService<IViewFor<global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel>>(__contractArg);
        if (__viewForVm is not null)
        {
            return __viewForVm;
        }

        // Two lookups without a registration give two separate MetadataWindow instances, so state
        // set on one window does not appear in the other.
        return new global::S3BucketClient.Modules.Browser.UI.Views.MetadataWindow();
    }

    /// <summary>
    /// Resolves PermissionsViewModel with the same registration-first order, falling back to
    /// PermissionsWindow.
    /// </summary>
    private static IViewFor? __ResolveView_3(string contract)
    {
        var __contractArg = contract.Length == 0 ? null : contract;
        // A registration made under a contract is not matched here. The dispatch only calls this
        // resolver with an empty contract, and the ternary turns that into null.
        var __viewForVm = AppLocator.Current.GetService<IViewFor<global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel>>(__contractArg);
        if (__viewForVm is not null)
        {
            return __viewForVm;
        }

        return new global::S3BucketClient.Modules.Browser.UI.Views.PermissionsWindow();
    }

    /// <summary>
    /// Resolves PointInTimeViewModel, with PointInTimeWindow as the fallback.
    /// </summary>
    private static IViewFor? __ResolveView_4(string contract)
    {
        var __contractArg = contract.Length == 0 ? null : contract;
        // The generic GetService call types its result as IViewFor of PointInTimeViewModel. A
        // non-null result therefore already fits the return type and short-circuits before any
        // window is built.
        var __viewForVm = AppLocator.Current.GetService<IViewFor<global::S3BucketClient.Modules.Browser.UI.ViewModels.PointInTimeViewModel>>(__contractArg);
        if (__viewForVm is not null)
        {
            return __viewForVm;
        }

        return new global::S3BucketClient.Modules.Browser.UI.Views.PointInTimeWindow();
    }

    /// <summary>
    /// Resolves FilePreviewViewModel. Its fallback is PreviewWindow, a name that does not mirror
    /// the view model's, so search for this type when tracing which window a preview opens.
    /// </summary>
    private static IViewFor? __ResolveView_5(string contract)
    {
        var __contractArg = contract.Length == 0 ? null : contract;
        var __viewForVm = AppLocator.Current.GetService<IViewFor<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel>>(__contractArg);
        if (__viewForVm is not null)
        {
            return __viewForVm;
        }

        return new global::S3BucketClient.Modules.Browser.UI.Views.PreviewWindow();
    }

    /// <summary>
    /// Resolves ShareLinkViewModel: a registration first, and a new ShareLinkWindow otherwise.
    /// </summary>
    private static IViewFor? __ResolveView_6(string contract)
    {
        var __contractArg = contract.Length == 0 ? null : contract;
        var __viewForVm = AppLocator.Current.GetService<IViewFor<global::S3BucketClient.Modules.Browser.UI.ViewModels.ShareLinkViewModel>>(__contractArg);
        if (__viewForVm is not null)
        {
            return __viewForVm;
        }

        // Each call made without a registration produces a separate ShareLinkWindow instance.
        return new global::S3BucketClient.Modules.Browser.UI.Views.ShareLinkWindow();
    }

    /// <summary>
    /// This is the last resolver, for VersionHistoryViewModel. The dispatch tests this type after
    /// the seven others, so a VersionHistoryViewModel that also derived from one of them would
    /// never get here.
    /// </summary>
    private static IViewFor? __ResolveView_7(string contract)
    {
        var __contractArg = contract.Length == 0 ? null : contract;
        var __viewForVm = AppLocator.Current.GetService<IViewFor<global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel>>(__contractArg);
        if (__viewForVm is not null)
        {
            return __viewForVm;
        }

        // As with the other resolvers, this fallback is built only when AppLocator returns null.
        return new global::S3BucketClient.Modules.Browser.UI.Views.VersionHistoryWindow();
    }

    /// <summary>
    /// The expression and caller arguments are never read. The observed chain is fixed in the body
    /// below, so a changed lambda at the call site still observes the old properties until this
    /// body matches it.
    /// </summary>
    [InterceptsLocationAttribute(1, @"AIoxoLHzfJsNG1aZFKQuTwoKAABCcm93c2VyVmlld01vZGVsLmNz")]
    internal static IObservable<bool> __Intercept_WhenAnyValue_7FFFF0B90FC54062(
        this global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel objectToMonitor,
        Expression<Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel>> property1,
        Expression<Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel>> property2,
        Expression<Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel>> property3,
        Expression<Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel, bool>> property4,
        Expression<Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel, string>> property5,
        Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel, bool, string, bool> selector,
        [CallerArgumentExpression("property1")] string? property1Expression = "",
        [CallerArgumentExpression("property2")] string? property2Expression = "",
        [CallerArgumentExpression("property3")] string? property3Expression = "",
        [CallerArgumentExpression("property4")] string? property4Expression = "",
        [CallerArgumentExpression("property5")] string? property5Expression = "",
        [CallerFilePath] string? callerFilePath = "",
        [CallerLineNumber] int callerLineNumber = 0)
    {
        // Only the monitored object and the selector reach the observable builder.
        return __WhenAnyValue_7FFFF0B90FC54062(
            objectToMonitor,
            selector);
    }

    /// <summary>
    /// Builds the bool stream for the first interceptor. Five sources are assembled in selector
    /// order: the local pane, that pane's SelectedEntry, the remote pane, that pane's HasSelection,
    /// and its BucketName. Each pane property is read through a separate subscription for every
    /// chain that needs it. Each source is chosen between a plugin observable and a default
    /// PropertyObservable before the five are combined.
    /// </summary>
    private static IObservable<bool> __WhenAnyValue_7FFFF0B90FC54062(
        global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel obj,
        Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel, bool, string, bool> selector)
    {
        // This default source is used only when no plugin outranks it for SelectedLocalTab.
        var __source_SelectedLocalTab = new global::ReactiveUI.Binding.Observables.PropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel>(obj, "SelectedLocalTab", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel)__o).SelectedLocalTab, beforeChanged: false);
        // A plugin that outranks affinity 10 for this property on the runtime type replaces the
        // default observable. When several plugins tie, no exception is thrown.
        var __higherAffinity_SelectedLocalTab = global::ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "SelectedLocalTab", 10, throwOnAmbiguous: false);
        // The plugin branch passes the plugin, the object, the member access body
        // e.SelectedLocalTab, the property name and a static getter. The default branch uses the
        // source built just above as is, so that source is kept only when no plugin is found.
        IObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel> __src_SelectedLocalTab = __higherAffinity_SelectedLocalTab is not null
            ? new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel>(
                __higherAffinity_SelectedLocalTab,
                obj,
                ((Expression<Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel>>)(__e => __e.SelectedLocalTab)).Body,
                "SelectedLocalTab",
                static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel)__o).SelectedLocalTab,
                beforeChanged: false,
                isChaining: true)
            : __source_SelectedLocalTab;
        // The entry chain has its own pane source so that SelectedEntry is read from the pane that
        // has just been set.
        var __source_selectedEntry_1 = new global::ReactiveUI.Binding.Observables.PropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel>(obj, "SelectedLocalTab", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel)__o).SelectedLocalTab, beforeChanged: false);
        // This check uses the same arguments as the first local pane check: the type,
        // SelectedLocalTab and threshold 10. Changing the property or threshold in one place but
        // not the other would let the pane passed to the selector and the pane whose entry is
        // watched come from different kinds of observable.
        var __higherAffinity_selectedEntry_1 = global::ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "SelectedLocalTab", 10, throwOnAmbiguous: false);
        // This source is the outer stream for the switch map below, not a value for the selector.
        IObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel> __src_selectedEntry_1 = __higherAffinity_selectedEntry_1 is not null
            ? new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel>(
                __higherAffinity_selectedEntry_1,
                obj,
                ((Expression<Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel>>)(__e => __e.SelectedLocalTab)).Body,
                "SelectedLocalTab",
                static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel)__o).SelectedLocalTab,
                beforeChanged: false,
                isChaining: true)
            : __source_selectedEntry_1;
        // Switching to another local pane drops the subscription to the old pane's SelectedEntry.
        // Equal consecutive entries are suppressed, so reselecting the same entry does not rerun
        // the selector.
        var __signal_selectedEntry_1 = new global::ReactiveUI.Primitives.Advanced.UniqueSignal<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel>(
            new global::ReactiveUI.Primitives.Advanced.SwitchMapSignal<global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel>(
                __src_selectedEntry_1,
                static __v => new global::ReactiveUI.Binding.Observables.PropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel>(__v, "SelectedEntry", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel)__o).SelectedEntry, beforeChanged: false)),
            System.Collections.Generic.EqualityComparer<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel>.Default);
        // This is the remote pane itself, passed to the selector. Its HasSelection and BucketName
        // are observed separately below.
        var __source_SelectedRemoteTab = new global::ReactiveUI.Binding.Observables.PropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel>(obj, "SelectedRemoteTab", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel)__o).SelectedRemoteTab, beforeChanged: false);
        // Like all five checks here, this asks for a plugin above affinity 10 on obj.GetType(). A
        // BrowserViewModel subclass can therefore be matched by a different plugin than the base
        // type.
        var __higherAffinity_SelectedRemoteTab = global::ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "SelectedRemoteTab", 10, throwOnAmbiguous: false);
        // Suppose SelectedRemoteTab moves from pane A to pane B, and both panes have HasSelection
        // true and the same BucketName. The two deduplicated chains filter out their repeated
        // values, but this source emits B, so the selector still reruns once with the new pane.
        IObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel> __src_SelectedRemoteTab = __higherAffinity_SelectedRemoteTab is not null
            ? new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel>(
                __higherAffinity_SelectedRemoteTab,
                obj,
                ((Expression<Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel>>)(__e => __e.SelectedRemoteTab)).Body,
                "SelectedRemoteTab",
                static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel)__o).SelectedRemoteTab,
                beforeChanged: false,
                isChaining: true)
            : __source_SelectedRemoteTab;
        // The HasSelection chain keeps its own pane source, separate from the one passed to the
        // selector.
        var __source_selectedEntry_2 = new global::ReactiveUI.Binding.Observables.PropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel>(obj, "SelectedRemoteTab", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel)__o).SelectedRemoteTab, beforeChanged: false);
        // This and the check for the BucketName chain are the third and fourth lookups on
        // SelectedRemoteTab. Each chain gets its own affinity check and subscription, so one
        // SelectedRemoteTab change notifies the HasSelection and BucketName chains separately.
        var __higherAffinity_selectedEntry_2 = global::ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "SelectedRemoteTab", 10, throwOnAmbiguous: false);
        // Feeds only the HasSelection switch map. Its pane values never reach the selector
        // directly.
        IObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel> __src_selectedEntry_2 = __higherAffinity_selectedEntry_2 is not null
            ? new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel>(
                __higherAffinity_selectedEntry_2,
                obj,
                ((Expression<Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel>>)(__e => __e.SelectedRemoteTab)).Body,
                "SelectedRemoteTab",
                static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel)__o).SelectedRemoteTab,
                beforeChanged: false,
                isChaining: true)
            : __source_selectedEntry_2;
        // This follows HasSelection of whichever remote pane is current. Repeated equal flags are
        // filtered out, so the selector runs only when the value flips.
        var __signal_selectedEntry_2 = new global::ReactiveUI.Primitives.Advanced.UniqueSignal<bool>(
            new global::ReactiveUI.Primitives.Advanced.SwitchMapSignal<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel, bool>(
                __src_selectedEntry_2,
                static __v => new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(__v, "HasSelection", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel)__o).HasSelection, beforeChanged: false)),
            System.Collections.Generic.EqualityComparer<bool>.Default);
        // A third remote pane source, this one feeding the BucketName chain.
        var __source_SelectedTab_3 = new global::ReactiveUI.Binding.Observables.PropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel>(obj, "SelectedRemoteTab", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel)__o).SelectedRemoteTab, beforeChanged: false);
        // The same affinity query again, this time for the BucketName chain.
        var __higherAffinity_SelectedTab_3 = global::ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "SelectedRemoteTab", 10, throwOnAmbiguous: false);
        // If BucketName changes from "a" to "A" on the same pane, the comparer treats the two as
        // different and the selector reruns. A change from "a" to "a" is dropped.
        IObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel> __src_SelectedTab_3 = __higherAffinity_SelectedTab_3 is not null
            ? new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel>(
                __higherAffinity_SelectedTab_3,
                obj,
                ((Expression<Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel>>)(__e => __e.SelectedRemoteTab)).Body,
                "SelectedRemoteTab",
                static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel)__o).SelectedRemoteTab,
                beforeChanged: false,
                isChaining: true)
            : __source_SelectedTab_3;
        // This follows BucketName of the current remote pane, with the same switching and
        // duplicate filtering as the other chains. Equality is the default string comparison,
        // which is ordinal and case-sensitive.
        var __signal_SelectedTab_3 = new global::ReactiveUI.Primitives.Advanced.UniqueSignal<string>(
            new global::ReactiveUI.Primitives.Advanced.SwitchMapSignal<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel, string>(
                __src_SelectedTab_3,
                static __v => new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(__v, "BucketName", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel)__o).BucketName, beforeChanged: false)),
            System.Collections.Generic.EqualityComparer<string>.Default);

        // CombineLatest emits nothing until each of the five sources has produced a value. After
        // that, any change reruns the selector with the latest value of every source.
        return global::ReactiveUI.Primitives.LinqExtensions.CombineLatest<global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel, bool, string, bool>(__src_SelectedLocalTab, __signal_selectedEntry_1, __src_SelectedRemoteTab, __signal_selectedEntry_2, __signal_SelectedTab_3, selector);
    }

    /// <summary>
    /// The second overload observes the remote pane first, then the local pane. Its observable
    /// builder receives only the object and the selector, like the first overload.
    /// </summary>
    [InterceptsLocationAttribute(1, @"AIoxoLHzfJsNG1aZFKQuT2MMAABCcm93c2VyVmlld01vZGVsLmNz")]
    internal static IObservable<bool> __Intercept_WhenAnyValue_7FFFF0B9372EA54B(
        this global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel objectToMonitor,
        Expression<Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel>> property1,
        Expression<Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel>> property2,
        Expression<Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel>> property3,
        Expression<Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserViewModel, string>> property4,
        Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.LocalPaneViewModel, string, bool> selector,
        [CallerArgumentExpression("property1")] string? property1Expression = "",
        [CallerArgumentExpression("property2")] string? property2Expression = "",
        [CallerArgumentExpression("property3")] string? property3Expression = "",
        [CallerArgumentExpression("property4")] string? property4Expression = "",
        [CallerFilePath] string? callerFilePath = "",
        [CallerLineNumber] int callerLineNumber = 0)
    {
        // The four expressions and the caller details stop here. This selector has four inputs and
        // none of them is a bool, unlike the five-input selector of the first overload, so the two
        // builders have different signatures and are kept as separate methods.
        return __WhenAnyValue_7FFFF0B9372EA54B(
            objectToMonitor,
            selector);
    }
}
