/*
 * Builds, in code, a collapsible group panel: a header button above an item list, all bound to a
 * group object from the panel's DataContext. Clicking the header passes that group to a toggle
 * command on the enclosing UserControl's view model. The group's IsExpanded then drives both the
 * chevron's "shut" class and the list's visibility. BuildFirstGroupPanel and BuildSecondGroupPanel
 * produce the same tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel; 
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class ParaPage : UserControl
{
	private Control BuildFirstGroupPanel()
	{
		var root = new StackPanel();

		var header = new Button();
		header.Classes.Add("groupHeader");
		// The command lives on the page's view model rather than on the group, so the binding
		// climbs to the nearest UserControl ancestor and reads its DataContext.Para.
		header.Bind(Button.CommandProperty, new Binding("DataContext.Para.ToggleGroupCommand")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
		});
		// A binding with no path passes the whole DataContext, so the command receives the group
		// whose header was clicked.
		header.Bind(Button.CommandParameterProperty, new Binding());
		root.Children.Add(header);

		var headerContent = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6.0
		};
		header.Content = headerContent;

		var chevron = new PathIcon
		{
			Data = this.FindResource("ChevronDownIcon") as Geometry,
			Width = 12.0,
			Height = 12.0
		};
		// The "!" negates IsExpanded, so the chevron carries the "shut" class exactly while the
		// group is collapsed.
		chevron.BindClass("shut", new Binding("!IsExpanded"), null);
		headerContent.Children.Add(chevron);

		var title = new TextBlock();
		title.Classes.Add("small");
		title.Classes.Add("soft");
		title.Bind(TextBlock.TextProperty, new Binding("Title"));
		headerContent.Children.Add(title);

		var summary = new TextBlock();
		summary.Classes.Add("small");
		summary.Classes.Add("muted");
		summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
		headerContent.Children.Add(summary);

		var items = new ItemsControl();
		items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
		// Collapsing only hides the list, and Items stays bound while it is hidden.
		items.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
		root.Children.Add(items);

		return root;
	}

	private Control BuildSecondGroupPanel()
	{
		var root = new StackPanel();

		var header = new Button();
		header.Classes.Add("groupHeader");
		header.Bind(Button.CommandProperty, new Binding("DataContext.Para.ToggleGroupCommand")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
		});
		// As in the first panel, the clicked group itself is the parameter, so both panels toggle
		// through the same command.
		header.Bind(Button.CommandParameterProperty, new Binding());
		root.Children.Add(header);

		var headerContent = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6.0
		};
		header.Content = headerContent;

		var chevron = new PathIcon
		{
			Data = this.FindResource("ChevronDownIcon") as Geometry,
			Width = 12.0,
			Height = 12.0
		};
		chevron.BindClass("shut", new Binding("!IsExpanded"), null);
		headerContent.Children.Add(chevron);

		var title = new TextBlock();
		title.Classes.Add("small");
		title.Classes.Add("soft");
		title.Bind(TextBlock.TextProperty, new Binding("Title"));
		headerContent.Children.Add(title);

		var summary = new TextBlock();
		summary.Classes.Add("small");
		summary.Classes.Add("muted");
		summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
		headerContent.Children.Add(summary);

		var items = new ItemsControl();
		items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
		items.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
		root.Children.Add(items);

		return root;
	}
}
