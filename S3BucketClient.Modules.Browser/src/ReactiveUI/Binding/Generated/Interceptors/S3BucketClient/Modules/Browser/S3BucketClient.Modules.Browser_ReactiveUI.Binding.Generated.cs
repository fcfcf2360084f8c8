#pragma warning disable
namespace ReactiveUI.Binding.Generated.Interceptors.S3BucketClient.Modules.Browser
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq.Expressions;
    using System.Reactive;
    using System.Runtime.CompilerServices;

    using ReactiveUI.Binding;
    using ReactiveUI.Binding.Observables;

    /// <summary>
    /// Generated interceptor methods for ReactiveUI bindings.
    /// </summary>
    internal static partial class __ReactiveUIGeneratedBindings
    {
        /// <summary>
        /// Intercepted call to WhenAnyValue.
        /// Named arguments: property1, property2
        /// </summary>
        [global::System.Runtime.CompilerServices.InterceptsLocation(1, "eO15mA8XumKxwATOJ2OYUToGAABGaWxlUHJldmlld1ZpZXdNb2RlbC5jcw==")]
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFF5272083ACB5(
            this global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel objectToMonitor, 
            global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel, int>> property1, 
            global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel, bool>> property2, 
            global::System.Func<int, bool, bool> selector, 
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "", 
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property2))] string property2Expression = "", 
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // The property names are fixed inside the helper, so the property1 and property2
            // expressions and the caller-info parameters are not passed on. Changing the lambdas
            // at the call site without updating the helper would leave PageIndex and IsPdf still
            // observed.
            return __WhenAnyValue_7FFFF5272083ACB5(objectToMonitor, selector);
        }

        /// <summary>
        /// Builds one stream each for PageIndex and IsPdf, then joins them so that selector(int,
        /// bool) yields the bool result. Both streams are created before the combine, so the
        /// combine signal owns the chosen sources.
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_7FFFF5272083ACB5(
            global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel obj, 
            global::System.Func<int, bool, bool> selector)
        {
            // This default observer is built first and kept as the fallback. The static getter
            // captures nothing and casts the INotifyPropertyChanged argument back to
            // FilePreviewViewModel. That cast only holds because obj is the object passed in.
            var signal1 = new global::ReactiveUI.Binding.Observables.PropertyObservable<int>(
                obj,
                "PageIndex",
                static (global::System.ComponentModel.INotifyPropertyChanged observableObject) =>
                    ((global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel)observableObject).PageIndex,
                isObservable: true);

            // Casting to object makes GetType resolve to System.Object.GetType, so the runtime
            // type is checked, including any subclass. With a null obj this call throws
            // NullReferenceException. The 10 and false are passed through as given.
            var higherAffinityPlugin5 = ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(
                ((object)obj).GetType(), "PageIndex", 10, false);
            // A non-null plugin takes precedence, and the PropertyObservable built above is then
            // left out of the returned graph. The expression lambda is cast to MemberExpression
            // through its Body. This only succeeds while the body is a plain member access such as
            // l.PageIndex; a method call there would throw InvalidCastException at run time.
            global::System.IObservable<int> signal1To = higherAffinityPlugin5 is not null
                ? new ReactiveUI.Binding.Observables.PluginPropertyObservable<int>(
                    higherAffinityPlugin5,
                    obj,
                    (global::System.Linq.Expressions.MemberExpression)((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel, int>>)(
                    static (l) =>
                        l.PageIndex
                    )).Body,
                    "PageIndex",
                    static (observableObject) =>
                    (
                        (global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel)observableObject)
                    .PageIndex, false, true)
                : signal1;

            // Observes IsPdf with the same fallback-first pattern as PageIndex. The property name
            // string and the getter must name the same member, or change notifications and read
            // values will disagree.
            var signal2 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(
                obj,
                "IsPdf",
                static (global::System.ComponentModel.INotifyPropertyChanged observableObject) =>
                    ((global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel)observableObject).IsPdf,
                isObservable: true);

            // The affinity lookup is repeated per property, because a plugin may claim PageIndex
            // but not IsPdf. Each signal is therefore decided on its own.
            var higherAffinityPlugin10 = ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(
                ((object)obj).GetType(), "IsPdf", 10, false);
            // Mirrors the PageIndex choice for IsPdf. The MemberExpression body and the string
            // "IsPdf" are passed together, so both must be kept in step if the property is
            // renamed.
            global::System.IObservable<bool> signal2To = higherAffinityPlugin10 is not null
                ? new ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(
                    higherAffinityPlugin10,
                    obj,
                    (global::System.Linq.Expressions.MemberExpression)((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel, bool>>)(
                    static (l) =>
                        l.IsPdf
                    )).Body,
                    "IsPdf",
                    static (observableObject) =>
                    (
                        (global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel)observableObject)
                    .IsPdf, false, true)
                : signal2;

            // The type arguments <int, bool, bool> fix the selector's order: the PageIndex value
            // comes first, IsPdf second, and the result is bool. For example, with PageIndex 3 and
            // IsPdf true, the selector is called as selector(3, true).
            return new ReactiveUI.Primitives.Advanced.CombineLatestSignal<int, bool, bool>(
                signal1To,
                signal2To,
                selector);
        }

        /// <summary>
        /// Intercepted call to WhenAnyValue.
        /// Named arguments: property1, property2, property3
        /// </summary>
        [global::System.Runtime.CompilerServices.InterceptsLocation(1, "eO15mA8XumKxwATOJ2OYUREHAABGaWxlUHJldmlld1ZpZXdNb2RlbC5jcw==")]
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFF527712270A4(
            this global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel objectToMonitor, 
            global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel, int>> property1, 
            global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel, int>> property2, 
            global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel, bool>> property3, 
            global::System.Func<int, int, bool, bool> selector, 
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "", 
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property2))] string property2Expression = "", 
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property3))] string property3Expression = "", 
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // Forwards only the view model and selector. The three expression parameters are
            // matched by position to PageIndex, PageCount and IsPdf inside the helper, not read
            // here.
            return __WhenAnyValue_7FFFF527712270A4(objectToMonitor, selector);
        }

        /// <summary>
        /// Three properties are joined here, so the result comes from selector(int PageIndex, int
        /// PageCount, bool IsPdf). For example, PageIndex 4, PageCount 10 and IsPdf true give
        /// selector(4, 10, true).
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_7FFFF527712270A4(
            global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel obj, 
            global::System.Func<int, int, bool, bool> selector)
        {
            // Observes PageIndex exactly as the two-property helper does. The two helpers build
            // separate observer instances, so each intercepted call subscribes on its own.
            var signal1 = new global::ReactiveUI.Binding.Observables.PropertyObservable<int>(
                obj,
                "PageIndex",
                static (global::System.ComponentModel.INotifyPropertyChanged observableObject) =>
                    ((global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel)observableObject).PageIndex,
                isObservable: true);

            // Queries the plugin for PageIndex on the runtime type of obj. A null result means no
            // higher-affinity plugin, and the PropertyObservable above is used instead.
            var higherAffinityPlugin7 = ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(
                ((object)obj).GetType(), "PageIndex", 10, false);
            // Chooses between the plugin-backed and default observer for PageIndex. The chosen
            // value becomes the first argument of CombineLatest below, so the order of signal1To,
            // signal2To and signal3To must match the selector's parameters.
            global::System.IObservable<int> signal1To = higherAffinityPlugin7 is not null
                ? new ReactiveUI.Binding.Observables.PluginPropertyObservable<int>(
                    higherAffinityPlugin7,
                    obj,
                    (global::System.Linq.Expressions.MemberExpression)((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel, int>>)(
                    static (l) =>
                        l.PageIndex
                    )).Body,
                    "PageIndex",
                    static (observableObject) =>
                    (
                        (global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel)observableObject)
                    .PageIndex, false, true)
                : signal1;

            // Observes PageCount, the second int input. Because PageIndex and PageCount share a
            // type, swapping signal1To and signal2To below would still compile but would hand the
            // selector the wrong values.
            var signal2 = new global::ReactiveUI.Binding.Observables.PropertyObservable<int>(
                obj,
                "PageCount",
                static (global::System.ComponentModel.INotifyPropertyChanged observableObject) =>
                    ((global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel)observableObject).PageCount,
                isObservable: true);

            // A separate affinity lookup for PageCount. The plugin found for PageIndex says
            // nothing about this property.
            var higherAffinityPlugin10 = ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(
                ((object)obj).GetType(), "PageCount", 10, false);
            // Decides the PageCount stream. The cast of the Body to MemberExpression has the same
            // requirement here: the lambda must stay a bare property access.
            global::System.IObservable<int> signal2To = higherAffinityPlugin10 is not null
                ? new ReactiveUI.Binding.Observables.PluginPropertyObservable<int>(
                    higherAffinityPlugin10,
                    obj,
                    (global::System.Linq.Expressions.MemberExpression)((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel, int>>)(
                    static (l) =>
                        l.PageCount
                    )).Body,
                    "PageCount",
                    static (observableObject) =>
                    (
                        (global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel)observableObject)
                    .PageCount, false, true)
                : signal2;

            // Observes IsPdf as the third input. It is the only bool in this group, so its
            // position in the selector is fixed by type as well as by order.
            var signal3 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(
                obj,
                "IsPdf",
                static (global::System.ComponentModel.INotifyPropertyChanged observableObject) =>
                    ((global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel)observableObject).IsPdf,
                isObservable: true);

            // Checks for an IsPdf plugin on the runtime type, passing the same 10 and false as
            // every other lookup in this class.
            var higherAffinityPlugin13 = ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(
                ((object)obj).GetType(), "IsPdf", 10, false);
            // Selects the IsPdf stream. A plugin found here replaces only this one input; the two
            // int inputs keep whatever was chosen for them.
            global::System.IObservable<bool> signal3To = higherAffinityPlugin13 is not null
                ? new ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(
                    higherAffinityPlugin13,
                    obj,
                    (global::System.Linq.Expressions.MemberExpression)((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel, bool>>)(
                    static (l) =>
                        l.IsPdf
                    )).Body,
                    "IsPdf",
                    static (observableObject) =>
                    (
                        (global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel)observableObject)
                    .IsPdf, false, true)
                : signal3;

            // With three sources, this helper uses the LinqExtensions.CombineLatest overload
            // rather than constructing CombineLatestSignal directly as the two-source helpers do.
            // The generic arguments <int, int, bool, bool> give the three input types followed by
            // the result.
            return global::ReactiveUI.Primitives.LinqExtensions.CombineLatest<int, int, bool, bool>(
                signal1To,
                signal2To,
                signal3To,
                selector);
        }

        /// <summary>
        /// Intercepted call to WhenAnyValue.
        /// Named arguments: property1, property2
        /// </summary>
        [global::System.Runtime.CompilerServices.InterceptsLocation(1, "eO15mA8XumKxwATOJ2OYURUIAABGaWxlUHJldmlld1ZpZXdNb2RlbC5jcw==")]
        [global::System.Runtime.CompilerServices.InterceptsLocation(1, "eO15mA8XumKxwATOJ2OYUfQIAABGaWxlUHJldmlld1ZpZXdNb2RlbC5jcw==")]
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFF526E3FCC1CC(
            this global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel objectToMonitor, 
            global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel, string>> property1, 
            global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel, bool>> property2, 
            global::System.Func<string, bool, bool> selector, 
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "", 
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property2))] string property2Expression = "", 
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // Two InterceptsLocation attributes route two separate call sites to this one method.
            // Any change to the observed properties or the selector signature affects both
            // callers.
            return __WhenAnyValue_7FFFF526E3FCC1CC(objectToMonitor, selector);
        }

        /// <summary>
        /// Joins ZoomPercent, a string, with IsPdf. Calling selector(string, bool) yields the bool;
        /// for example, ZoomPercent "150" with IsPdf false calls selector("150", false).
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_7FFFF526E3FCC1CC(
            global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel obj, 
            global::System.Func<string, bool, bool> selector)
        {
            // ZoomPercent is read as a string, so null can reach the selector if the property
            // returns null. The selector, not this helper, has to handle that case.
            var signal1 = new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(
                obj,
                "ZoomPercent",
                static (global::System.ComponentModel.INotifyPropertyChanged observableObject) =>
                    ((global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel)observableObject).ZoomPercent,
                isObservable: true);

            // Looks up a plugin for ZoomPercent. The variable suffix numbers in this class only
            // keep the local names distinct within each helper.
            var higherAffinityPlugin5 = ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(
                ((object)obj).GetType(), "ZoomPercent", 10, false);
            // Picks the ZoomPercent stream. Here the expression type argument is string, and it
            // must match the property's declared type for the lambda to compile.
            global::System.IObservable<string> signal1To = higherAffinityPlugin5 is not null
                ? new ReactiveUI.Binding.Observables.PluginPropertyObservable<string>(
                    higherAffinityPlugin5,
                    obj,
                    (global::System.Linq.Expressions.MemberExpression)((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel, string>>)(
                    static (l) =>
                        l.ZoomPercent
                    )).Body,
                    "ZoomPercent",
                    static (observableObject) =>
                    (
                        (global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel)observableObject)
                    .ZoomPercent, false, true)
                : signal1;

            // Observes IsPdf again, this time for the zoom pairing. The instance is independent of
            // those built in the other FilePreviewViewModel helpers.
            var signal2 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(
                obj,
                "IsPdf",
                static (global::System.ComponentModel.INotifyPropertyChanged observableObject) =>
                    ((global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel)observableObject).IsPdf,
                isObservable: true);

            // Repeats the IsPdf affinity check. Nothing is cached between helpers, so each call
            // queries ObservationAffinityChecker afresh.
            var higherAffinityPlugin10 = ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(
                ((object)obj).GetType(), "IsPdf", 10, false);
            // Chooses the IsPdf stream for this pairing, falling back to signal2 when no plugin is
            // returned.
            global::System.IObservable<bool> signal2To = higherAffinityPlugin10 is not null
                ? new ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(
                    higherAffinityPlugin10,
                    obj,
                    (global::System.Linq.Expressions.MemberExpression)((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel, bool>>)(
                    static (l) =>
                        l.IsPdf
                    )).Body,
                    "IsPdf",
                    static (observableObject) =>
                    (
                        (global::S3BucketClient.Modules.Browser.UI.ViewModels.FilePreviewViewModel)observableObject)
                    .IsPdf, false, true)
                : signal2;

            // Passes ZoomPercent first and IsPdf second, in the same order as the <string, bool,
            // bool> type arguments and the selector's parameters.
            return new ReactiveUI.Primitives.Advanced.CombineLatestSignal<string, bool, bool>(
                signal1To,
                signal2To,
                selector);
        }

        /// <summary>
        /// Intercepted call to WhenAnyValue.
        /// Named arguments: property1, property2
        /// </summary>
        [global::System.Runtime.CompilerServices.InterceptsLocation(1, "BEdgIHYL6hjAjNbOps8Vd+4DAABNZXRhZGF0YVZpZXdNb2RlbC5jcw==")]
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_000016AEEE2CEDEC(
            this global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel objectToMonitor, 
            global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel, bool>> property1, 
            global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel, bool>> property2, 
            global::System.Func<bool, bool, bool> selector, 
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "", 
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property2))] string property2Expression = "", 
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // Intercepts a WhenAnyValue on MetadataViewModel. Only the object and selector flow
            // on; the CanEdit and IsBusy lambdas at the call site are represented by fixed names
            // in the helper.
            return __WhenAnyValue_000016AEEE2CEDEC(objectToMonitor, selector);
        }

        /// <summary>
        /// Combines two bool properties, CanEdit and IsBusy. Both are bool, so only their order in
        /// the combine call tells the selector which is which: for example, CanEdit true and IsBusy
        /// false reach it as selector(true, false).
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_000016AEEE2CEDEC(
            global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel obj, 
            global::System.Func<bool, bool, bool> selector)
        {
            // The getter casts to MetadataViewModel rather than FilePreviewViewModel. Each
            // helper's static lambdas are tied to the view model type of its own parameter.
            var signal1 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(
                obj,
                "CanEdit",
                static (global::System.ComponentModel.INotifyPropertyChanged observableObject) =>
                    ((global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel)observableObject).CanEdit,
                isObservable: true);

            // Runs the plugin lookup for CanEdit on the actual runtime type of the metadata view
            // model.
            var higherAffinityPlugin5 = ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(
                ((object)obj).GetType(), "CanEdit", 10, false);
            // Chooses the CanEdit stream. The plugin variant receives the member expression, the
            // name and a getter, while the fallback receives only the name and getter.
            global::System.IObservable<bool> signal1To = higherAffinityPlugin5 is not null
                ? new ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(
                    higherAffinityPlugin5,
                    obj,
                    (global::System.Linq.Expressions.MemberExpression)((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel, bool>>)(
                    static (l) =>
                        l.CanEdit
                    )).Body,
                    "CanEdit",
                    static (observableObject) =>
                    (
                        (global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel)observableObject)
                    .CanEdit, false, true)
                : signal1;

            // Observes IsBusy as the second input. Reordering signal1To and signal2To in the
            // combine call would silently swap the two flags in the selector.
            var signal2 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(
                obj,
                "IsBusy",
                static (global::System.ComponentModel.INotifyPropertyChanged observableObject) =>
                    ((global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel)observableObject).IsBusy,
                isObservable: true);

            // Separate plugin check for IsBusy, independent of the result for CanEdit.
            var higherAffinityPlugin10 = ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(
                ((object)obj).GetType(), "IsBusy", 10, false);
            // Selects the IsBusy stream, using the plugin-backed observer when one was found and
            // signal2 otherwise.
            global::System.IObservable<bool> signal2To = higherAffinityPlugin10 is not null
                ? new ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(
                    higherAffinityPlugin10,
                    obj,
                    (global::System.Linq.Expressions.MemberExpression)((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel, bool>>)(
                    static (l) =>
                        l.IsBusy
                    )).Body,
                    "IsBusy",
                    static (observableObject) =>
                    (
                        (global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel)observableObject)
                    .IsBusy, false, true)
                : signal2;

            // The type arguments <bool, bool, bool> make the selector receive CanEdit then IsBusy
            // and return bool.
            return new ReactiveUI.Primitives.Advanced.CombineLatestSignal<bool, bool, bool>(
                signal1To,
                signal2To,
                selector);
        }

        /// <summary>
        /// Intercepted call to WhenAnyValue.
        /// Named arguments: property1, property2, property3
        /// </summary>
        [global::System.Runtime.CompilerServices.InterceptsLocation(1, "BEdgIHYL6hjAjNbOps8Vd44EAABNZXRhZGF0YVZpZXdNb2RlbC5jcw==")]
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_000016AEDA980F9C(
            this global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel objectToMonitor, 
            global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel, bool>> property1, 
            global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel, bool>> property2, 
            global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel, string>> property3, 
            global::System.Func<bool, bool, string, bool> selector, 
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "", 
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property2))] string property2Expression = "", 
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property3))] string property3Expression = "", 
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // Forwards to the three-property metadata helper. Besides the two flags, it adds the
            // string NewKey as the third input.
            return __WhenAnyValue_000016AEDA980F9C(objectToMonitor, selector);
        }

        /// <summary>
        /// Joins CanEdit, IsBusy and NewKey. For example, CanEdit true, IsBusy false and NewKey "a"
        /// give selector(true, false, "a"). An empty or null NewKey is passed through unchanged, so
        /// the selector must decide what such values mean.
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_000016AEDA980F9C(
            global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel obj, 
            global::System.Func<bool, bool, string, bool> selector)
        {
            // Builds the CanEdit fallback observer. It is built separately from the one in the
            // two-property metadata helper.
            var signal1 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(
                obj,
                "CanEdit",
                static (global::System.ComponentModel.INotifyPropertyChanged observableObject) =>
                    ((global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel)observableObject).CanEdit,
                isObservable: true);

            // Plugin check for CanEdit within this three-input group.
            var higherAffinityPlugin7 = ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(
                ((object)obj).GetType(), "CanEdit", 10, false);
            // Picks the CanEdit stream as the first argument for the combine below.
            global::System.IObservable<bool> signal1To = higherAffinityPlugin7 is not null
                ? new ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(
                    higherAffinityPlugin7,
                    obj,
                    (global::System.Linq.Expressions.MemberExpression)((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel, bool>>)(
                    static (l) =>
                        l.CanEdit
                    )).Body,
                    "CanEdit",
                    static (observableObject) =>
                    (
                        (global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel)observableObject)
                    .CanEdit, false, true)
                : signal1;

            // Observes IsBusy as the second input, matching the selector's second bool parameter.
            var signal2 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(
                obj,
                "IsBusy",
                static (global::System.ComponentModel.INotifyPropertyChanged observableObject) =>
                    ((global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel)observableObject).IsBusy,
                isObservable: true);

            // Plugin check for IsBusy, done separately because plugin support is decided per
            // property name.
            var higherAffinityPlugin10 = ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(
                ((object)obj).GetType(), "IsBusy", 10, false);
            // Selects the IsBusy stream. The literal "IsBusy" and l.IsBusy must both change
            // together if the property is renamed.
            global::System.IObservable<bool> signal2To = higherAffinityPlugin10 is not null
                ? new ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(
                    higherAffinityPlugin10,
                    obj,
                    (global::System.Linq.Expressions.MemberExpression)((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel, bool>>)(
                    static (l) =>
                        l.IsBusy
                    )).Body,
                    "IsBusy",
                    static (observableObject) =>
                    (
                        (global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel)observableObject)
                    .IsBusy, false, true)
                : signal2;

            // Observes NewKey as a string. It is the only non-bool input, so a type mismatch would
            // be caught at compile time if it were moved.
            var signal3 = new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(
                obj,
                "NewKey",
                static (global::System.ComponentModel.INotifyPropertyChanged observableObject) =>
                    ((global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel)observableObject).NewKey,
                isObservable: true);

            // Plugin lookup for NewKey on the metadata view model's runtime type.
            var higherAffinityPlugin13 = ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(
                ((object)obj).GetType(), "NewKey", 10, false);
            // Chooses the NewKey stream. The expression type argument is string, to match the
            // property and the third selector parameter.
            global::System.IObservable<string> signal3To = higherAffinityPlugin13 is not null
                ? new ReactiveUI.Binding.Observables.PluginPropertyObservable<string>(
                    higherAffinityPlugin13,
                    obj,
                    (global::System.Linq.Expressions.MemberExpression)((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel, string>>)(
                    static (l) =>
                        l.NewKey
                    )).Body,
                    "NewKey",
                    static (observableObject) =>
                    (
                        (global::S3BucketClient.Modules.Browser.UI.ViewModels.MetadataViewModel)observableObject)
                    .NewKey, false, true)
                : signal3;

            // Uses the three-source CombineLatest overload, with the type arguments in the order
            // CanEdit, IsBusy, NewKey, then the bool result.
            return global::ReactiveUI.Primitives.LinqExtensions.CombineLatest<bool, bool, string, bool>(
                signal1To,
                signal2To,
                signal3To,
                selector);
        }

        /// <summary>
        /// Intercepted call to WhenAnyValue.
        /// Named arguments: property1
        /// </summary>
        [global::System.Runtime.CompilerServices.InterceptsLocation(1, "lcvxQQh06C8Lw6LSh2O5y1gFAABPcGVyYXRpb25zVmlld01vZGVsLmNz")]
        internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFE2A1CEE5BE63(
            this global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationsViewModel objectToMonitor, 
            global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationsViewModel, int>> property1, 
            global::System.Func<int, bool> selector, 
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "", 
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // Single-property case: only RunningCount is observed, and the selector turns each int
            // into a bool.
            return __WhenAnyValue_7FFFE2A1CEE5BE63(objectToMonitor, selector);
        }

        /// <summary>
        /// With one property, no combine is needed. The chosen stream is wrapped so that the
        /// selector runs on each RunningCount value; for example, RunningCount 2 reaches it as
        /// selector(2).
        /// </summary>
        private static global::System.IObservable<bool> __WhenAnyValue_7FFFE2A1CEE5BE63(
            global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationsViewModel obj, 
            global::System.Func<int, bool> selector)
        {
            // The lookup runs before any observer is built. This ordering lets a single
            // conditional construct only the observer that will be used.
            var higherAffinityPlugin4 = ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(
                ((object)obj).GetType(), "RunningCount", 10, false);
            // Unlike the multi-property helpers, the fallback PropertyObservable is built only
            // when no plugin is found. The final two arguments to PluginPropertyObservable are
            // false, false here, whereas the combined helpers pass false, true.
            global::System.IObservable<int> signal8 = higherAffinityPlugin4 is null
                ? new ReactiveUI.Binding.Observables.PropertyObservable<int>(
                    obj,
                    "RunningCount",
                    static (global::System.ComponentModel.INotifyPropertyChanged observableObject) =>
                        ((global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationsViewModel)observableObject).RunningCount,
                    isObservable: true)
                : new ReactiveUI.Binding.Observables.PluginPropertyObservable<int>(
                    higherAffinityPlugin4,
                    obj,
                    (global::System.Linq.Expressions.MemberExpression)((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationsViewModel, int>>)(
                    static (l) =>
                        l.RunningCount
                    )).Body,
                    "RunningCount",
                    static (observableObject) =>
                    (
                        (global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationsViewModel)observableObject)
                    .RunningCount, false, false);

            // MapSignal applies the selector to each int from signal8 and emits the bool it
            // returns. The result type is therefore set by the selector's return type.
            return new global::ReactiveUI.Primitives.Signals.MapSignal<int, bool>(signal8, selector);
        }

        /// <summary>
        /// Intercepted call to WhenAnyValue.
        /// Named arguments: property1
        /// </summary>
        [global::System.Runtime.CompilerServices.InterceptsLocation(1, "lcvxQQh06C8Lw6LSh2O5y9EFAABPcGVyYXRpb25zVmlld01vZGVsLmNz")]
        internal static global::System.IObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationFilter> __Intercept_WhenAnyValue_7FFFE2A1D0EF50E7(
            this global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationsViewModel objectToMonitor, 
            global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationsViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationFilter>> property1, 
            [global::System.Runtime.CompilerServices.CallerArgumentExpression(nameof(property1))] string property1Expression = "", 
            [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "",
            [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
        {
            // No selector exists for this call, so only the view model is forwarded, and the
            // result is an IObservable of OperationFilter.
            return __WhenAnyValue_7FFFE2A1D0EF50E7(objectToMonitor);
        }

        /// <summary>
        /// Returns the Filter stream itself, with no mapping or combining step between the property
        /// and the subscriber.
        /// </summary>
        private static global::System.IObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationFilter> __WhenAnyValue_7FFFE2A1D0EF50E7(
            global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationsViewModel obj)
        {
            // Checks for a plugin for Filter before choosing which observer to build. A null obj
            // makes GetType throw here, before any observer exists.
            var higherAffinityPlugin1 = ReactiveUI.Binding.Fallback.ObservationAffinityChecker.FindHigherAffinityPlugin(
                ((object)obj).GetType(), "Filter", 10, false);
            // Builds only the observer that is used: a PropertyObservable when no plugin was
            // found, otherwise a PluginPropertyObservable. Both read Filter through a static
            // getter cast to OperationsViewModel.
            return higherAffinityPlugin1 is null
                ? new ReactiveUI.Binding.Observables.PropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationFilter>(
                    obj,
                    "Filter",
                    static (global::System.ComponentModel.INotifyPropertyChanged observableObject) =>
                        ((global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationsViewModel)observableObject).Filter,
                    isObservable: true)
                : new ReactiveUI.Binding.Observables.PluginPropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationFilter>(
                    higherAffinityPlugin1,
                    obj,
                    (global::System.Linq.Expressions.MemberExpression)((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationsViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationFilter>>)(
                    static (l) =>
                        l.Filter
                    )).Body,
                    "Filter",
                    static (observableObject) =>
                    (
                        (global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationsViewModel)observableObject)
                    .Filter, false, false);
        }
    }
}
