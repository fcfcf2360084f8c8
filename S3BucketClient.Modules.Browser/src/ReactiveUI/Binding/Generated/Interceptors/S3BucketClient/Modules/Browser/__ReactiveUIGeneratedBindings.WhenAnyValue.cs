/*
 * Replaces particular WhenAnyValue calls on ShareLinkViewModel and VersionHistoryViewModel with
 * methods that watch fixed, named properties. Each internal interceptor carries InterceptsLocation
 * attributes that name the call sites it stands in for. It passes only the monitored object, and
 * the selector where there is one, to a private builder. Each builder asks
 * ObservationAffinityChecker for a plugin matching the object's runtime type and property; when
 * none is found it reads the property directly through a PropertyObservable, and otherwise it
 * wraps the plugin in a PluginPropertyObservable. The two-property builders then join both streams
 * through CombineLatestSignal and the caller's selector.
 */
#pragma warning disable
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace ReactiveUI.Binding.Generated.Interceptors.S3BucketClient.Modules.Browser;

internal static partial class __ReactiveUIGeneratedBindings
{
    /// <summary>
    /// Stands in for one WhenAnyValue call that watches a single string property of
    /// ShareLinkViewModel; because interception replaces the call at compile time, this signature
    /// must stay compatible with the intercepted overload, caller-info defaults included.
    /// </summary>
    [global::System.Runtime.CompilerServices.InterceptsLocation(1, "1lw1tHVOHF5bo23THaWwFM0VAABTaGFyZUxpbmtWaWV3TW9kZWwuY3M=")]
    internal static global::System.IObservable<string> __Intercept_WhenAnyValue_7FFFFEDD8CA5BF25(this global::S3BucketClient.Modules.Browser.UI.ViewModels.ShareLinkViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.ShareLinkViewModel, string>> property1, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // Delegates to the builder, which needs only the object because the watched property,
        // CurlCommand, is fixed there.
        return __WhenAnyValue_7FFFFEDD8CA5BF25(objectToMonitor);
    }

    /// <summary>
    /// Returns a single-property stream of CurlCommand.
    /// </summary>
    private static global::System.IObservable<string> __WhenAnyValue_7FFFFEDD8CA5BF25(global::S3BucketClient.Modules.Browser.UI.ViewModels.ShareLinkViewModel obj)
    {
        // The lookup uses obj.GetType() rather than the declared type, so a subclass may match a
        // different plugin; a null result selects the direct path below.
        var __binding_result_0 = global::ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "CurlCommand", 10, false);
        // Direct path: a PropertyObservable with skipChanges: true reads the value through a
        // static lambda that casts back to ShareLinkViewModel, so no closure is captured. Plugin
        // path: the lambda's Body, the member access on CurlCommand, goes to the plugin along with
        // the same getter. The two trailing flags here are false, false, whereas the
        // VersionHistoryViewModel plugin paths pass false, true.
        return __binding_result_0 is null ? new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(obj, "CurlCommand", static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.ShareLinkViewModel)__o).CurlCommand, skipChanges: true) : new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<string>(__binding_result_0, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.ShareLinkViewModel, string>>)(__e => __e.CurlCommand)).Body, "CurlCommand", static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.ShareLinkViewModel)__o).CurlCommand, false, false);
    }

    /// <summary>
    /// Combines IsBusy and SelectedVersion into one bool stream; the selector's parameter types fix
    /// the order, bool first, then ObjectVersionViewModel.
    /// </summary>
    private static global::System.IObservable<bool> __WhenAnyValue_7FFFC9B49BCC64BE(global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel obj, global::System.Func<bool, global::S3BucketClient.Modules.Browser.UI.ViewModels.ObjectVersionViewModel, bool> selector)
    {
        // The direct observable is created before the plugin lookup, so it exists even when a
        // plugin is found, but it is used only when the lookup returns null.
        var __propObs1_Observable_3_1 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(obj, "IsBusy", static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel)__o).IsBusy, skipChanges: true);
        var __binding_result_0 = global::ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "IsBusy", 10, false);
        // The cast gives both branches of the conditional the common type IObservable<bool>,
        // because PropertyObservable and PluginPropertyObservable are different classes.
        var __inferredPropObs1 = __binding_result_0 is null ? (global::System.IObservable<bool>)__propObs1_Observable_3_1 : new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(__binding_result_0, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel, bool>>)(__e => __e.IsBusy)).Body, "IsBusy", static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel)__o).IsBusy, false, true);
        var __propObs2_Observable_3_2 = new global::ReactiveUI.Binding.Observables.PropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.ObjectVersionViewModel>(obj, "SelectedVersion", static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel)__o).SelectedVersion, skipChanges: true);
        // SelectedVersion gets its own plugin lookup, independent of the IsBusy one, so the two
        // properties can end up observed by different mechanisms.
        var __binding_result_1 = global::ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "SelectedVersion", 10, false);
        var __inferredPropObs2 = __binding_result_1 is null ? (global::System.IObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.ObjectVersionViewModel>)__propObs2_Observable_3_2 : new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.ObjectVersionViewModel>(__binding_result_1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.ObjectVersionViewModel>>)(__e => __e.SelectedVersion)).Body, "SelectedVersion", static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel)__o).SelectedVersion, false, true);
        // The generic arguments <bool, ObjectVersionViewModel, bool> tie the first observable to
        // IsBusy and the second to SelectedVersion, so swapping them would not compile.
        return new global::ReactiveUI.Primitives.Advanced.CombineLatestSignal<bool, global::S3BucketClient.Modules.Browser.UI.ViewModels.ObjectVersionViewModel, bool>(__inferredPropObs1, __inferredPropObs2, selector);
    }

    /// <summary>
    /// Same shape as the builder above, but pairs IsBusy with HasMore. Both are bool, so swapping
    /// the two observables or the selector's parameters would still compile; keep IsBusy first.
    /// </summary>
    private static global::System.IObservable<bool> __WhenAnyValue_7FFFC9B4BA15C22C(global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel obj, global::System.Func<bool, bool, bool> selector)
    {
        // Built eagerly before the lookup, as in the builder above, and discarded if a plugin is
        // found.
        var __propObs1_Observable_3_1 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(obj, "IsBusy", static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel)__o).IsBusy, skipChanges: true);
        var __binding_result_0 = global::ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "IsBusy", 10, false);
        var __inferredPropObs1 = __binding_result_0 is null ? (global::System.IObservable<bool>)__propObs1_Observable_3_1 : new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(__binding_result_0, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel, bool>>)(__e => __e.IsBusy)).Body, "IsBusy", static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel)__o).IsBusy, false, true);
        var __propObs2_Observable_3_2 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(obj, "HasMore", static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel)__o).HasMore, skipChanges: true);
        // HasMore is looked up separately, so it may use a plugin while IsBusy does not, or the
        // other way round.
        var __binding_result_1 = global::ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "HasMore", 10, false);
        var __inferredPropObs2 = __binding_result_1 is null ? (global::System.IObservable<bool>)__propObs2_Observable_3_2 : new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(__binding_result_1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel, bool>>)(__e => __e.HasMore)).Body, "HasMore", static __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel)__o).HasMore, false, true);
        // CombineLatestSignal<bool, bool, bool> receives IsBusy as the first stream and HasMore as
        // the second, in the same order as the selector's arguments.
        return new global::ReactiveUI.Primitives.Advanced.CombineLatestSignal<bool, bool, bool>(__inferredPropObs1, __inferredPropObs2, selector);
    }

    /// <summary>
    /// Three attributes send three separate call sites that share this overload shape to one
    /// method; each call still brings its own selector, so their results can differ.
    /// </summary>
    [global::System.Runtime.CompilerServices.InterceptsLocation(1, "5SyRaVahgXPprNMx4h83hlkFAABWZXJzaW9uSGlzdG9yeVZpZXdNb2RlbC5jcw==")]
    [global::System.Runtime.CompilerServices.InterceptsLocation(1, "5SyRaVahgXPprNMx4h83hhoGAABWZXJzaW9uSGlzdG9yeVZpZXdNb2RlbC5jcw==")]
    [global::System.Runtime.CompilerServices.InterceptsLocation(1, "5SyRaVahgXPprNMx4h83hvkGAABWZXJzaW9uSGlzdG9yeVZpZXdNb2RlbC5jcw==")]
    internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFC9B49BCC64BE(
        this global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel objectToMonitor,
        global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel, bool>> property1, 
        global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.ObjectVersionViewModel>> property2, 
        global::System.Func<bool, global::S3BucketClient.Modules.Browser.UI.ViewModels.ObjectVersionViewModel, bool> selector, 
        [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", 
        [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")] string property2Expression = "", 
        [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", 
        [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // Only the selector is forwarded with the object, so all three call sites observe the same
        // two properties but map them through their own logic.
        return __WhenAnyValue_7FFFC9B49BCC64BE(objectToMonitor, selector);
    }

    /// <summary>
    /// Intercepts a single call site whose two expressions both produce bool, which sends it to the
    /// IsBusy/HasMore builder rather than the SelectedVersion one.
    /// </summary>
    [global::System.Runtime.CompilerServices.InterceptsLocation(1, "5SyRaVahgXPprNMx4h83hjYIAABWZXJzaW9uSGlzdG9yeVZpZXdNb2RlbC5jcw==")]
    internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFC9B4BA15C22C(
        this global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel objectToMonitor,
        global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel, bool>> property1, 
        global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.VersionHistoryViewModel, bool>> property2, 
        global::System.Func<bool, bool, bool> selector, 
        [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")] string property1Expression = "", 
        [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")] string property2Expression = "", 
        [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", 
        [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
        // Forwards the object and selector; the builder decides from scratch, on every call,
        // whether each property is observed directly or through a plugin.
        return __WhenAnyValue_7FFFC9B4BA15C22C(objectToMonitor, selector);
    }
}
