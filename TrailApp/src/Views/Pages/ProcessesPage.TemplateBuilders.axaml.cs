/*
 * Builds, in code, the controls for several item templates on the processes page, each returning a
 * fresh control tree whose bindings resolve against the item it is given as data context. Two
 * methods make small wrapping text (a name with a detail in parentheses, or the item itself), one
 * makes a chevron-shaped flow step with a label and title, and one makes a list of links followed
 * by a slot button. The slot button is the only part that reaches outside its item: its command
 * and half of its visibility come from the MainViewModel found on the nearest enclosing
 * UserControl.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;

using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class ProcessesPage : UserControl
{
	private partial class TemplateBuilders
	{
		/// <summary>
		/// Produces one TextBlock of four runs, in the order they are added: bound name, literal "
		/// (", bound detail, literal ")". Values "Build" and "3 steps" display as "Build  (3
		/// steps)".
		/// </summary>
		public static Control BuildNameWithDetail()
		{
			var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
			text.Classes.Add("small");

			var name = new Run();
			name.Bind(Run.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
				.Property(XamlIlHelpers.afjx(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
				.Build()));
			text.Inlines!.Add(name);

			text.Inlines.Add(new Run("  ("));

			var detail = new Run();
			detail.Bind(Run.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
				.Property(XamlIlHelpers.afka(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
				.Build()));
			text.Inlines.Add(detail);

			text.Inlines.Add(new Run(")"));
			return text;
		}

		public static Control BuildPlainText()
		{
			var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
			text.Classes.Add("small");
			// A binding with no path targets the data context itself, so the item object is shown.
			text.Bind(TextBlock.TextProperty, new CompiledBindingExtension());
			return text;
		}

		/// <summary>
		/// Returns an 84-high Panel; the four-unit right margin spaces consecutive steps apart.
		/// </summary>
		public static Control BuildFlowStep()
		{
			var panel = new Panel
			{
				Height = 84d,
				Margin = new Thickness(0d, 0d, 4d, 0d)
			};

			// Added first, so the Panel draws it beneath the text. No geometry is set here, so its
			// look depends on styles matching the "chevron" and "step" classes.
			var chevron = new Avalonia.Controls.Shapes.Path();
			chevron.Classes.Add("chevron");
			chevron.Classes.Add("step");
			panel.Children.Add(chevron);

			var content = new StackPanel
			{
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Center,
				Margin = new Thickness(22d, 0d, 22d, 0d),
				Spacing = 2d
			};
			panel.Children.Add(content);

			var label = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
			label.Classes.Add("small");
			content.Children.Add(label);
			// Bound as a resource observable rather than read once, so the colour follows later
			// changes to "ProcessesAccentBrush".
			label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("ProcessesAccentBrush"));
			label.Bind(TextBlock.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
				.Property(XamlIlHelpers.afmb(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
				.Build()));

			var title = new TextBlock
			{
				HorizontalAlignment = HorizontalAlignment.Center,
				TextAlignment = TextAlignment.Center,
				TextWrapping = TextWrapping.Wrap
			};
			title.Classes.Add("section");
			content.Children.Add(title);
			title.Bind(TextBlock.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
				.Property(XamlIlHelpers.afme(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
				.Build()));

			return panel;
		}

		public static Control BuildFlowLinks()
		{
			var panel = new StackPanel
			{
				Margin = new Thickness(0d, 0d, 12d, 0d),
				Spacing = 2d
			};

			var links = new ItemsControl();
			panel.Children.Add(links);
			links.Bind(ItemsControl.ItemsSourceProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
				.Property(XamlIlHelpers.afmj(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
				.Build()));
			// Each link item is rendered with the "FlowLink" resource as its template.
			links.Bind(ItemsControl.ItemTemplateProperty, links.GetResourceObservable("FlowLink"));

			var slot = new Button();
			slot.Classes.Add("slot");
			panel.Children.Add(slot);

			slot.Bind(ContentControl.ContentProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
				.Property(XamlIlHelpers.afml(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
				.Build()));

			// Passes the item itself, so the shared command can tell which item's slot was
			// pressed.
			slot.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());

			// Walks to the nearest UserControl ancestor, casts its DataContext to MainViewModel,
			// then follows two properties to reach the command.
			slot.Bind(Button.CommandProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
				.Ancestor(typeof(UserControl), 0)
				.Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
				.TypeCast<MainViewModel>()
				.Property(XamlIlHelpers.zfd(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
				.Property(XamlIlHelpers.afmn(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
				.Build()));

			// BoolConverters.And shows the slot only while both bound values are true: one from
			// the page's view model, one from the item.
			var visibility = new MultiBinding { Converter = BoolConverters.And };
			visibility.Bindings.Add(new CompiledBindingExtension(new CompiledBindingPathBuilder()
				.Ancestor(typeof(UserControl), 0)
				.Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
				.TypeCast<MainViewModel>()
				.Property(XamlIlHelpers.zfd(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
				.Property(XamlIlHelpers.afcc(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
				.Build()));
			visibility.Bindings.Add(new CompiledBindingExtension(new CompiledBindingPathBuilder()
				.Property(XamlIlHelpers.afmp(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
				.Build()));
			slot.Bind(Visual.IsVisibleProperty, visibility);

			return panel;
		}
	}
}
