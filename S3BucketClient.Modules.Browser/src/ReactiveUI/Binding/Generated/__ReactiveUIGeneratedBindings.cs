/*
 * Routes WhenAnyValue calls made on the browser view models (operation, permissions, point-in-time
 * and remote pane) to fixed method bodies that watch named properties. Each interceptor has one or
 * more InterceptsLocation attributes, replaces a specific call, and passes only the monitored
 * object and the selector to a private builder. For each property, the builder makes a plain
 * PropertyObservable, or a PluginPropertyObservable when ObservationAffinityChecker returns a
 * plugin for that type and name. It then joins the streams through the selector. Property names,
 * getters and types are written out here, so renaming a view model property means changing the
 * matching strings and lambdas here as well.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;
using ReactiveUI.Binding.Fallback;
using ReactiveUI.Binding.Observables;
using ReactiveUI.Primitives.Signals;
using ReactiveUI.Primitives.Advanced;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Threading;

namespace ReactiveUI.Binding.Generated{
  namespace Interceptors.S3BucketClient.Modules.Browser
  {
    internal static partial class __ReactiveUIGeneratedBindings
    {
      /// <summary>
      /// The attribute names the one call site that this method replaces, so the original
      /// WhenAnyValue does not run there. property1 and the caller-info parameters exist only to
      /// match that call's signature, and the body never reads them.
      /// </summary>
      [global::System.Runtime.CompilerServices.InterceptsLocationAttribute(1, @"FG9+SV+x5DfW4mtxnGCs/OIDAABPcGVyYXRpb25WaWV3TW9kZWwuY3M=")]
      internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_00001AD07F0B5036(this global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationViewModel, bool>> property1, global::System.Func<bool, bool> selector, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")]
    string property1Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
      {
        // Only the object and the selector are passed on; the builder below decides which property
        // is watched, not the property1 expression.
        return __WhenAnyValue_00001AD07F0B5036(objectToMonitor, selector);
      }

      /// <summary>
      /// Builds the IsFinished stream for OperationViewModel. Unlike the multi-property builders,
      /// it constructs the PropertyObservable only when no plugin is found. Its plugin branch
      /// passes false, false as the last two arguments, where the others pass false, true.
      /// </summary>
      private static global::System.IObservable<bool> __WhenAnyValue_00001AD07F0B5036(global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationViewModel obj, global::System.Func<bool, bool> selector)
      {
        // The lookup uses the runtime type of obj through GetType, not the static type, so a
        // subclass can be matched differently from OperationViewModel itself. The name string must
        // equal the real property name, and the same 10 is passed for every property in this
        // class.
        var plugin1 = ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "IsFinished", 10);
        global::System.IObservable<bool> source;
        if (plugin1 is null)
        {
          // Plain path: the getter is typed on object, so it casts back to OperationViewModel
          // before reading IsFinished.
          source = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(obj, "IsFinished", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationViewModel)__o).IsFinished, true);
        }
        else
        {
          // Plugin path: the lambda is built as an expression tree only so that its Body, the
          // member access on IsFinished, can be given to the plugin along with the name and a
          // compiled getter.
          source = new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(plugin1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationViewModel, bool>>)(__e => __e.IsFinished)).Body, "IsFinished", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.OperationViewModel)__o).IsFinished, false, false);
        }
        // Both branches feed the same MapSignal wrapper with the caller's selector, so the caller
        // gets the same return type whichever source was chosen.
        return new MapSignal<bool, bool>(source, selector);
      }

      /// <summary>
      /// Replaces one WhenAnyValue call on PermissionsViewModel that watches two bool properties;
      /// property1, property2 and the caller-info values are accepted only to match the signature.
      /// </summary>
      [global::System.Runtime.CompilerServices.InterceptsLocationAttribute(1, @"adVHWeMOr5Y9KqPizfPgZmUEAABQZXJtaXNzaW9uc1ZpZXdNb2RlbC5jcw==")]
      internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFCC1EA74A8E3F(this global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel, bool>> property1, global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel, bool>> property2, global::System.Func<bool, bool, bool> selector, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")]
    string property1Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")]
    string property2Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
      {
        // Forwards to the builder that watches CanEdit and IsBusy, which line up with the
        // selector's first and second bool.
        return __WhenAnyValue_7FFFCC1EA74A8E3F(objectToMonitor, selector);
      }

      /// <summary>
      /// Builds one stream per property and combines them. The order passed to CombineLatestSignal
      /// must follow the selector's parameter order: CanEdit first, IsBusy second.
      /// </summary>
      private static global::System.IObservable<bool> __WhenAnyValue_7FFFCC1EA74A8E3F(global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel obj, global::System.Func<bool, bool, bool> selector)
      {
        // The plain observable is created before the plugin lookup and kept as the fallback; every
        // plain observable in this class passes true as its last argument.
        var source1 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(obj, "CanEdit", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel)__o).CanEdit, true);
        var plugin1 = ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "CanEdit", 10);
        global::System.IObservable<bool> source11;
        // Chooses the source for CanEdit: if a plugin matches, a PluginPropertyObservable is
        // built; if not, source11 falls back to source1. Each property decides on its own, so
        // CanEdit can use a plugin while IsBusy does not.
        if (plugin1 is not null)
        {
          source11 = new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(plugin1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel, bool>>)(__e => __e.CanEdit)).Body, "CanEdit", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel)__o).CanEdit, false, true);
        }
        else
        {
          source11 = source1;
        }

        // The same steps repeat for IsBusy, with its own name string, getter and plugin lookup.
        var source2 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(obj, "IsBusy", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel)__o).IsBusy, true);
        var plugin2 = ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "IsBusy", 10);
        global::System.IObservable<bool> source23;
        if (plugin2 is not null)
        {
          source23 = new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(plugin2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel, bool>>)(__e => __e.IsBusy)).Body, "IsBusy", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel)__o).IsBusy, false, true);
        }
        else
        {
          source23 = source2;
        }
        // With two sources, this builder calls the CombineLatestSignal constructor directly; the
        // three-source builders go through LinqExtensions.CombineLatest instead.
        return new CombineLatestSignal<bool, bool, bool>(source11, source23, selector);
      }

      /// <summary>
      /// Replaces one call that watches CanEdit, NewGranteeKind and NewGranteeIdentifier; the
      /// expression and caller-info parameters are there only to match that call.
      /// </summary>
      [global::System.Runtime.CompilerServices.InterceptsLocationAttribute(1, @"adVHWeMOr5Y9KqPizfPgZhEFAABQZXJtaXNzaW9uc1ZpZXdNb2RlbC5jcw==")]
      internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFCC1F59AFCC0A(this global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel, bool>> property1, global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.GranteeKindOption>> property2, global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel, string>> property3, global::System.Func<bool, global::S3BucketClient.Modules.Browser.UI.ViewModels.GranteeKindOption, string, bool> selector, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")]
    string property1Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")]
    string property2Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property3")]
    string property3Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
      {
        return __WhenAnyValue_7FFFCC1F59AFCC0A(objectToMonitor, selector);
      }

      /// <summary>
      /// Uses the same per-property pattern as the two-property builder, but with three differently
      /// typed sources: bool, GranteeKindOption and string. Each source's element type must equal
      /// the matching selector parameter, or the CombineLatest call will not compile.
      /// </summary>
      private static global::System.IObservable<bool> __WhenAnyValue_7FFFCC1F59AFCC0A(global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel obj, global::System.Func<bool, global::S3BucketClient.Modules.Browser.UI.ViewModels.GranteeKindOption, string, bool> selector)
      {
        var source1 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(obj, "CanEdit", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel)__o).CanEdit, true);
        var plugin1 = ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "CanEdit", 10);
        global::System.IObservable<bool> source11;
        if (plugin1 is not null)
        {
          source11 = new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(plugin1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel, bool>>)(__e => __e.CanEdit)).Body, "CanEdit", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel)__o).CanEdit, false, true);
        }
        else
        {
          source11 = source1;
        }

        // NewGranteeKind is watched as GranteeKindOption, and the plain observable, the plugin
        // observable and source23 all use that type.
        var source2 = new global::ReactiveUI.Binding.Observables.PropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.GranteeKindOption>(obj, "NewGranteeKind", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel)__o).NewGranteeKind, true);
        var plugin2 = ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "NewGranteeKind", 10);
        global::System.IObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.GranteeKindOption> source23;
        if (plugin2 is not null)
        {
          source23 = new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.GranteeKindOption>(plugin2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.GranteeKindOption>>)(__e => __e.NewGranteeKind)).Body, "NewGranteeKind", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel)__o).NewGranteeKind, false, true);
        }
        else
        {
          source23 = source2;
        }

        // The string from the NewGranteeIdentifier getter is passed on as the selector's third
        // argument.
        var source3 = new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(obj, "NewGranteeIdentifier", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel)__o).NewGranteeIdentifier, true);
        var plugin3 = ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "NewGranteeIdentifier", 10);
        global::System.IObservable<string> source34;
        if (plugin3 is not null)
        {
          source34 = new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<string>(plugin3, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel, string>>)(__e => __e.NewGranteeIdentifier)).Body, "NewGranteeIdentifier", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.PermissionsViewModel)__o).NewGranteeIdentifier, false, true);
        }
        else
        {
          source34 = source3;
        }
        // Joins the three streams in selector order (bool, GranteeKindOption, string) through
        // LinqExtensions.CombineLatest and returns the result as IObservable<bool>.
        return global::ReactiveUI.Primitives.LinqExtensions.CombineLatest<bool, global::S3BucketClient.Modules.Browser.UI.ViewModels.GranteeKindOption, string, bool>(source11, source23, source34, selector);
      }

      /// <summary>
      /// Replaces one call that watches Date and Time on PointInTimeViewModel; both are nullable
      /// value types, so the selector takes DateTime? and TimeSpan?.
      /// </summary>
      [global::System.Runtime.CompilerServices.InterceptsLocationAttribute(1, @"hOZdNtEsuMH6TDldikEYgnsCAABQb2ludEluVGltZVZpZXdNb2RlbC5jcw==")]
      internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_00002B0FF7D81755(this global::S3BucketClient.Modules.Browser.UI.ViewModels.PointInTimeViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.PointInTimeViewModel, global::System.Nullable<global::System.DateTime>>> property1, global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.PointInTimeViewModel, global::System.Nullable<global::System.TimeSpan>>> property2, global::System.Func<global::System.Nullable<global::System.DateTime>, global::System.Nullable<global::System.TimeSpan>, bool> selector, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")]
    string property1Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")]
    string property2Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
      {
        return __WhenAnyValue_00002B0FF7D81755(objectToMonitor, selector);
      }

      private static global::System.IObservable<bool> __WhenAnyValue_00002B0FF7D81755(global::S3BucketClient.Modules.Browser.UI.ViewModels.PointInTimeViewModel obj, global::System.Func<global::System.Nullable<global::System.DateTime>, global::System.Nullable<global::System.TimeSpan>, bool> selector)
      {
        // Date is observed as Nullable<DateTime> throughout. Changing the property's type means
        // changing every generic argument here and in the selector type together.
        var source1 = new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.Nullable<global::System.DateTime>>(obj, "Date", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.PointInTimeViewModel)__o).Date, true);
        var plugin1 = ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "Date", 10);
        global::System.IObservable<global::System.Nullable<global::System.DateTime>> source11;
        if (plugin1 is not null)
        {
          source11 = new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<global::System.Nullable<global::System.DateTime>>(plugin1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.PointInTimeViewModel, global::System.Nullable<global::System.DateTime>>>)(__e => __e.Date)).Body, "Date", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.PointInTimeViewModel)__o).Date, false, true);
        }
        else
        {
          source11 = source1;
        }

        // Time gets its own lookup and fallback, so one plugin decision does not carry over to the
        // other property.
        var source2 = new global::ReactiveUI.Binding.Observables.PropertyObservable<global::System.Nullable<global::System.TimeSpan>>(obj, "Time", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.PointInTimeViewModel)__o).Time, true);
        var plugin2 = ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "Time", 10);
        global::System.IObservable<global::System.Nullable<global::System.TimeSpan>> source23;
        if (plugin2 is not null)
        {
          source23 = new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<global::System.Nullable<global::System.TimeSpan>>(plugin2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.PointInTimeViewModel, global::System.Nullable<global::System.TimeSpan>>>)(__e => __e.Time)).Body, "Time", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.PointInTimeViewModel)__o).Time, false, true);
        }
        else
        {
          source23 = source2;
        }
        // Combines Date and then Time, matching the selector's DateTime? and TimeSpan? parameters.
        return new CombineLatestSignal<global::System.Nullable<global::System.DateTime>, global::System.Nullable<global::System.TimeSpan>, bool>(source11, source23, selector);
      }

      /// <summary>
      /// These three attributes send three separate calls to this one method. All three get the
      /// same IsReady, IsBusy and SelectedEntry stream built below, whatever expressions they pass.
      /// A call that watches different properties or types needs its own interceptor.
      /// </summary>
      [global::System.Runtime.CompilerServices.InterceptsLocationAttribute(1, @"Gn7T8TyLsq0YD/jbJcH0pUULAABSZW1vdGVQYW5lVmlld01vZGVsLmNz")]
      [global::System.Runtime.CompilerServices.InterceptsLocationAttribute(1, @"Gn7T8TyLsq0YD/jbJcH0pV4OAABSZW1vdGVQYW5lVmlld01vZGVsLmNz")]
      [global::System.Runtime.CompilerServices.InterceptsLocationAttribute(1, @"Gn7T8TyLsq0YD/jbJcH0pYwUAABSZW1vdGVQYW5lVmlld01vZGVsLmNz")]
      internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFCB1A15BD5630(this global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel, bool>> property1, global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel, bool>> property2, global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel>> property3, global::System.Func<bool, bool, global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel, bool> selector, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")]
    string property1Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")]
    string property2Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property3")]
    string property3Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
      {
        return __WhenAnyValue_7FFFCB1A15BD5630(objectToMonitor, selector);
      }

      /// <summary>
      /// Every call constructs new observables with new, so the three call sites routed here do not
      /// share observable instances.
      /// </summary>
      private static global::System.IObservable<bool> __WhenAnyValue_7FFFCB1A15BD5630(global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel obj, global::System.Func<bool, bool, global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel, bool> selector)
      {
        var source1 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(obj, "IsReady", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel)__o).IsReady, true);
        // The plugin lookup runs on every call, because this method does not store its result
        // anywhere.
        var plugin1 = ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "IsReady", 10);
        global::System.IObservable<bool> source11;
        if (plugin1 is not null)
        {
          source11 = new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(plugin1, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel, bool>>)(__e => __e.IsReady)).Body, "IsReady", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel)__o).IsReady, false, true);
        }
        else
        {
          source11 = source1;
        }

        var source2 = new global::ReactiveUI.Binding.Observables.PropertyObservable<bool>(obj, "IsBusy", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel)__o).IsBusy, true);
        var plugin2 = ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "IsBusy", 10);
        global::System.IObservable<bool> source23;
        if (plugin2 is not null)
        {
          source23 = new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<bool>(plugin2, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel, bool>>)(__e => __e.IsBusy)).Body, "IsBusy", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel)__o).IsBusy, false, true);
        }
        else
        {
          source23 = source2;
        }

        // SelectedEntry is a BrowserEntryViewModel reference. This stream follows the pane's own
        // SelectedEntry property, observed the same way as the bool properties.
        var source3 = new global::ReactiveUI.Binding.Observables.PropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel>(obj, "SelectedEntry", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel)__o).SelectedEntry, true);
        var plugin3 = ObservationAffinityChecker.FindHigherAffinityPlugin(obj.GetType(), "SelectedEntry", 10);
        global::System.IObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel> source34;
        if (plugin3 is not null)
        {
          source34 = new global::ReactiveUI.Binding.Observables.PluginPropertyObservable<global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel>(plugin3, obj, ((global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel>>)(__e => __e.SelectedEntry)).Body, "SelectedEntry", __o => ((global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel)__o).SelectedEntry, false, true);
        }
        else
        {
          source34 = source3;
        }
        // Combines IsReady, IsBusy and SelectedEntry in selector order and returns the result as
        // IObservable<bool>.
        return global::ReactiveUI.Primitives.LinqExtensions.CombineLatest<bool, bool, global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel, bool>(source11, source23, source34, selector);
      }

      /// <summary>
      /// Replaces one call that watches a bool and a BrowserEntryViewModel on RemotePaneViewModel.
      /// It has a single attribute and its own builder, separate from the three-property
      /// interceptor above.
      /// </summary>
      [global::System.Runtime.CompilerServices.InterceptsLocationAttribute(1, @"Gn7T8TyLsq0YD/jbJcH0pUUMAABSZW1vdGVQYW5lVmlld01vZGVsLmNz")]
      internal static global::System.IObservable<bool> __Intercept_WhenAnyValue_7FFFCB1A72D25FC8(this global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel objectToMonitor, global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel, bool>> property1, global::System.Linq.Expressions.Expression<global::System.Func<global::S3BucketClient.Modules.Browser.UI.ViewModels.RemotePaneViewModel, global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel>> property2, global::System.Func<bool, global::S3BucketClient.Modules.Browser.UI.ViewModels.BrowserEntryViewModel, bool> selector, [global::System.Runtime.CompilerServices.CallerArgumentExpression("property1")]
    string property1Expression = "", [global::System.Runtime.CompilerServices.CallerArgumentExpression("property2")]
    string property2Expression = "", [global::System.Runtime.CompilerServices.CallerFilePath] string callerFilePath = "", [global::System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
      {
        // Passes on only obj and selector, as the other interceptors do; which properties are
        // watched is fixed in that builder.
        return __WhenAnyValue_7FFFCB1A72D25FC8(objectToMonitor, selector);
      }
    }
  }
}
