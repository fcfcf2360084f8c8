/*
 * Builds, in code, the panel that shows a connection test result and the row used for each test
 * step. BuildTestResultPanel creates a bordered panel whose style classes, texts, icons and
 * visibility are all bound by property name to the data context it inherits, so it sets no data
 * context itself. BuildTestStepItem is the item template for the bound Steps collection, so its
 * bindings resolve against each ConnectionTestStepViewModel. Both stack status icons from
 * CreateStatusIcon in one cell, each shown only while its flag property is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

using ReactiveUI.Avalonia;

using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Modules.Connections.UI.ViewModels;

namespace S3BucketClient.Modules.Connections.UI.Views;

public partial class ConnectionEditView : ReactiveUserControl<ConnectionEditViewModel>
{
  private Control BuildTestResultPanel()
  {
    var border = new Border();
    border.Classes.Add("panel");
    border.Classes.Add("testResult");
    // Each flag toggles a style class on the border, so styles keyed on these classes can recolour
    // the panel for the current outcome.
    border.BindClass("passed", new Binding("IsPassed"), null);
    border.BindClass("warning", new Binding("IsWarning"), null);
    border.BindClass("failed", new Binding("IsFailed"), null);

    var content = new StackPanel { Spacing = 14 };
    border.Child = content;

    // Status icon beside title and message
    var header = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("Auto,*"),
      ColumnSpacing = 12,
    };
    content.Children.Add(header);

    // A plain Panel draws its children on top of each other, so the icons share one spot and their
    // visibility bindings decide which is seen.
    var statusIcons = new Panel
    {
      VerticalAlignment = VerticalAlignment.Top,
      Margin = new Thickness(0, 2, 0, 0),
    };
    statusIcons.Children.Add(this.CreateStatusIcon("passed", "Icon.CheckLine", "IsPassed"));
    statusIcons.Children.Add(this.CreateStatusIcon("warning", "Icon.ErrorWarningLine", "IsWarning"));
    // Warning and failed use the same geometry here, so only their style classes tell them apart.
    statusIcons.Children.Add(this.CreateStatusIcon("failed", "Icon.ErrorWarningLine", "IsFailed"));
    header.Children.Add(statusIcons);

    var texts = new StackPanel { Spacing = 4 };
    Grid.SetColumn(texts, 1);
    header.Children.Add(texts);

    var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
    title.Classes.Add("panelTitle");
    title.Bind(TextBlock.TextProperty, new Binding("Headline"));
    texts.Children.Add(title);

    var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
    message.Bind(TextBlock.TextProperty, new Binding("Detail"));
    // Binding to the resource observable, rather than reading the brush once, lets the colour
    // follow later changes to that resource.
    message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("TextMutedBrush"));
    message.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
    texts.Children.Add(message);

    // Fix hint with an action that applies the fix and tests again
    var fixBorder = new Border();
    fixBorder.Classes.Add("inset");
    // The whole fix section hides when there is no hint, while the button below has its own HasFix
    // flag, so a hint can appear without an action.
    fixBorder.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
    content.Children.Add(fixBorder);

    var fixPanel = new StackPanel { Spacing = 10 };
    fixBorder.Child = fixPanel;

    var fixLabel = new TextBlock { Text = Strings.HowToFix };
    fixLabel.Classes.Add("formLabel");
    fixPanel.Children.Add(fixLabel);

    var fixHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
    fixHint.Bind(TextBlock.TextProperty, new Binding("Hint"));
    fixPanel.Children.Add(fixHint);

    var fixButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
    fixButton.Classes.Add("primary");
    fixButton.Classes.Add("small");
    fixButton.Bind(Visual.IsVisibleProperty, new Binding("HasFix"));
    fixButton.Bind(Button.CommandProperty, new Binding("ApplyFixCommand"));
    // The button hands the bound Fix value to ApplyFixCommand as its parameter.
    fixButton.Bind(Button.CommandParameterProperty, new Binding("Fix"));
    fixPanel.Children.Add(fixButton);

    var fixButtonContent = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Spacing = 8,
    };
    fixButton.Content = fixButtonContent;

    // The geometry is looked up once, when the panel is built; if the key is not found, the cast
    // yields null and the icon has no shape.
    fixButtonContent.Children.Add(new PathIcon { Data = this.FindResource("Icon.CheckLine") as Geometry });

    var fixButtonText = new TextBlock();
    fixButtonText.Bind(TextBlock.TextProperty, new Binding("FixLabel"));
    fixButtonContent.Children.Add(fixButtonText);

    // The button reads as the bound fix label followed by the dimmed fixed suffix.
    fixButtonContent.Children.Add(new TextBlock
    {
      Text = Strings.AndTestAgain,
      Opacity = 0.75,
    });

    // Individual test steps
    var steps = new ItemsControl
    {
      ItemTemplate = new FuncDataTemplate<ConnectionTestStepViewModel>((_, _) => this.BuildTestStepItem()),
    };
    // The template ignores its item argument and builds a fresh row per item; the row's bindings
    // then resolve against that step.
    steps.Bind(ItemsControl.ItemsSourceProperty, new Binding("Steps"));
    steps.Bind(Visual.IsVisibleProperty, new Binding("HasSteps"));
    content.Children.Add(steps);

    // Raw details
    var details = new SelectableTextBlock
    {
      TextWrapping = TextWrapping.Wrap,
      FontSize = 11,
    };
    details.Bind(TextBlock.TextProperty, new Binding("TechnicalDetails"));
    details.Bind(Visual.IsVisibleProperty, new Binding("HasTechnicalDetails"));
    // The monospace font and subtle brush come from resources and track their changes, like the
    // message brush above.
    details.Bind(TextBlock.FontFamilyProperty, details.GetResourceObservable("MonoFontFamily"));
    details.Bind(TextBlock.ForegroundProperty, details.GetResourceObservable("TextSubtleBrush"));
    content.Children.Add(details);

    return border;
  }

  /// <summary>
  /// One step row: the status icon, then the step's title and its detail in a subtler colour.
  /// </summary>
  private Control BuildTestStepItem()
  {
    // The first column is a fixed 22 units for the icon, so step texts line up whatever the icon;
    // the text takes the rest.
    var grid = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("22,*"),
      Margin = new Thickness(0, 3, 0, 3),
    };
    var icons = new Panel
    {
      VerticalAlignment = VerticalAlignment.Top,
      Margin = new Thickness(0, 2, 0, 0),
    };
    icons.Children.Add(this.CreateStatusIcon("passed", "Icon.CheckLine", "IsPassed"));
    icons.Children.Add(this.CreateStatusIcon("warning", "Icon.ErrorWarningLine", "IsWarning"));
    // Steps use a distinct close icon for failure and add a fourth, skipped state that the overall
    // result does not have.
    icons.Children.Add(this.CreateStatusIcon("failed", "Icon.CloseLine", "IsFailed"));
    icons.Children.Add(this.CreateStatusIcon("skipped", "Icon.ArrowRightLine", "IsSkipped"));
    grid.Children.Add(icons);

    var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
    Grid.SetColumn(text, 1);
    var title = new Run();
    title.Bind(Run.TextProperty, new Binding("Title"));
    // Title and detail are runs in one TextBlock, so the detail wraps on straight after the title
    // instead of on its own line.
    text.Inlines!.Add(title);
    var detail = new Run();
    detail.Bind(Run.TextProperty, new Binding("DetailSuffix"));
    detail.Bind(TextElement.ForegroundProperty, detail.GetResourceObservable("TextSubtleBrush"));
    text.Inlines.Add(detail);
    grid.Children.Add(text);
    return grid;
  }

  /// <summary>
  /// Returns an icon carrying the given style class, with geometry found from this control's
  /// resources at call time and visibility bound to the named flag.
  /// </summary>
  private PathIcon CreateStatusIcon(string className, string iconKey, string visibilityPath)
  {
    var icon = new PathIcon { Data = this.FindResource(iconKey) as Geometry };
    icon.Classes.Add(className);
    icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
    return icon;
  }
}
