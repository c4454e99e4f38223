using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Framealyzer.MainWindow.Pipeline
{
    /// <summary>
    /// A row of buttons, one per pipeline stage, for a StagesViewModel set as DataContext. Each
    /// shows the stage name and, when metrics are present, its time and percentage; a disabled
    /// stage cannot be chosen, and the pressed button is the model's Selected stage.
    /// </summary>
    public class PipelineCutesyButtons : UserControl
    {
        public PipelineCutesyButtons()
        {
            // Item text: "Name  time (percent%)", the metrics hidden until present.
            var metrics = new FrameworkElementFactory(typeof(TextBlock));
            metrics.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
            metrics.SetBinding(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0} ({1}%)",
                Bindings = { new Binding("Time"), new Binding("Percent") },
            });
            metrics.SetBinding(UIElement.VisibilityProperty, new Binding("MetricsPresent") { Converter = new BooleanToVisibilityConverter() });

            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding("Name"));

            var text = new FrameworkElementFactory(typeof(StackPanel));
            text.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            text.AppendChild(name);
            text.AppendChild(metrics);

            // A radio button drawn as a toggle button, pressed while its list item is selected.
            var button = new FrameworkElementFactory(typeof(RadioButton));
            button.SetResourceReference(FrameworkElement.StyleProperty, typeof(ToggleButton));
            button.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
            button.SetValue(Control.PaddingProperty, new Thickness(8, 2, 8, 2));
            button.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsSelected")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1),
                Mode = BindingMode.TwoWay,
            });
            button.AppendChild(text);

            var itemStyle = new Style(typeof(ListBoxItem));
            itemStyle.Setters.Add(new Setter(UIElement.IsEnabledProperty, new Binding("Enabled")));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));

            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            var list = new ListBox();
            list.BorderThickness = new Thickness(0);
            list.ItemsPanel = new ItemsPanelTemplate(row);
            list.ItemTemplate = new DataTemplate { VisualTree = button };
            list.ItemContainerStyle = itemStyle;
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Stages"));
            list.SetBinding(Selector.SelectedItemProperty, new Binding("Selected") { Mode = BindingMode.TwoWay });

            Content = list;
        }
    }
}
