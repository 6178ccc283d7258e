/*
 * Builds, in code, the card for one food log entry. An open button spans the card and shows when
 * the entry occurred, its store, a not-delivered chip, its location, its detail and its amount; a
 * small icon button beside it records a delivery. Text fields bind to the entry itself, which the
 * card takes as its DataContext. Both commands bind through PageBinding to the page's view model
 * and receive the entry as their parameter. Localized text and the icon come from markup
 * extensions resolved with the given service provider, and SetProvided applies them whether they
 * yield a value or a binding.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using TrailApp.Localization;

namespace TrailApp.Views.Pages;
public partial class FoodPage : UserControl {
	private static Control BuildFoodLogCard(IServiceProvider serviceProvider) {
		Border card = new Border {
			Padding = new Thickness(0.0, 0.0, 0.0, 0.0),
			HorizontalAlignment = HorizontalAlignment.Stretch
		};
		card.Classes.Add("card");

		// Column 0 gives the open button the full remaining width, and the Auto column 1 holds the
		// record-delivery button, so the two sit side by side rather than one inside the other.
		Grid cardGrid = new Grid {
			ColumnDefinitions = new ColumnDefinitions("*,Auto")
		};
		card.Child = cardGrid;

		Button openButton = new Button {
			Padding = new Thickness(16.0, 12.0, 16.0, 12.0)
		};
		openButton.Classes.Add("entryOpen");
		// The command lives on the page, not on the entry, so the path is resolved from the
		// enclosing UserControl's DataContext.
		openButton.Bind(Button.CommandProperty, PageBinding("Food.Log.OpenFoodEntryCommand"));
		// An empty-path Binding yields the current DataContext, so the command receives the entry
		// this card shows.
		openButton.Bind(Button.CommandParameterProperty, new Binding());
		cardGrid.Children.Add(openButton);

		Grid entryGrid = new Grid {
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			ColumnSpacing = 12.0
		};
		openButton.Content = entryGrid;

		StackPanel details = new StackPanel {
			Spacing = 3.0
		};
		entryGrid.Children.Add(details);

		StackPanel headline = new StackPanel {
			Orientation = Orientation.Horizontal,
			Spacing = 8.0
		};
		details.Children.Add(headline);

		TextBlock occurredText = new TextBlock {
			FontWeight = FontWeight.SemiBold
		};
		occurredText.Bind(TextBlock.TextProperty, new Binding("Occurred"));
		headline.Children.Add(occurredText);

		TextBlock storeText = new TextBlock();
		storeText.Classes.Add("soft");
		storeText.Bind(TextBlock.TextProperty, new Binding("Store"));
		storeText.Bind(Visual.IsVisibleProperty, new Binding("HasStore"));
		headline.Children.Add(storeText);

		Border notDeliveredChip = new Border();
		notDeliveredChip.Classes.Add("chip");
		// The leading "!" negates the bound value, so the chip appears only while IsDelivered is
		// false.
		notDeliveredChip.Bind(Visual.IsVisibleProperty, new Binding("!IsDelivered"));
		headline.Children.Add(notDeliveredChip);

		TextBlock notDeliveredText = new TextBlock();
		notDeliveredText.Classes.Add("small");
		// ProvideValue may return either a binding or a plain string, and SetProvided handles
		// both.
		SetProvided(notDeliveredText, TextBlock.TextProperty, new LocExtension("food.notDelivered").ProvideValue(serviceProvider));
		notDeliveredChip.Child = notDeliveredText;

		TextBlock locationText = new TextBlock();
		locationText.Classes.Add("muted");
		locationText.Classes.Add("small");
		locationText.Bind(TextBlock.TextProperty, new Binding("DisplayLocation"));
		details.Children.Add(locationText);

		TextBlock detailText = new TextBlock {
			TextWrapping = TextWrapping.Wrap
		};
		detailText.Classes.Add("small");
		detailText.Classes.Add("soft");
		detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
		details.Children.Add(detailText);

		TextBlock amountText = new TextBlock {
			FontWeight = FontWeight.SemiBold,
			VerticalAlignment = VerticalAlignment.Top
		};
		// Column 1 of the inner grid is sized Auto and keeps the amount at the right, while the
		// star column gives the details the rest of the width and lets the detail text wrap.
		Grid.SetColumn(amountText, 1);
		amountText.Classes.Add("figure");
		amountText.Bind(TextBlock.TextProperty, new Binding("Amount"));
		entryGrid.Children.Add(amountText);

		Button recordDeliveryButton = new Button {
			Margin = new Thickness(0.0, 8.0, 8.0, 0.0),
			VerticalAlignment = VerticalAlignment.Top
		};
		Grid.SetColumn(recordDeliveryButton, 1);
		recordDeliveryButton.Classes.Add("icon");
		SetProvided(recordDeliveryButton, ToolTip.TipProperty, new LocExtension("food.recordDelivery").ProvideValue(serviceProvider));
		recordDeliveryButton.Bind(Button.CommandProperty, PageBinding("Food.Log.MarkTransactionDeliveredCommand"));
		recordDeliveryButton.Bind(Button.CommandParameterProperty, new Binding());
		// Visibility comes from the page's CanRecordDelivery, not from the entry, so the button
		// shows on every card or on none, delivered entries included.
		recordDeliveryButton.Bind(Visual.IsVisibleProperty, PageBinding("Food.CanRecordDelivery"));
		cardGrid.Children.Add(recordDeliveryButton);

		PathIcon plusIcon = new PathIcon {
			Width = 14.0,
			Height = 14.0
		};
		SetProvided(plusIcon, PathIcon.DataProperty, new StaticResourceExtension("PlusIcon").ProvideValue(serviceProvider));
		recordDeliveryButton.Content = plusIcon;

		return card;
	}

	/// <summary>
	/// Finds the nearest ancestor of type UserControl and binds to a path under its DataContext. If
	/// the card were hosted inside another UserControl nearer than the page, the path would resolve
	/// there instead.
	/// </summary>
	private static Binding PageBinding(string path) {
		return new Binding("DataContext." + path) {
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
				AncestorType = typeof(UserControl)
			}
		};
	}

	/// <summary>
	/// A binding must be attached with Bind so that it keeps updating; any other value is set once
	/// with SetValue.
	/// </summary>
	private static void SetProvided(AvaloniaObject target, AvaloniaProperty property, object value) {
		if (value is BindingBase binding) {
			target.Bind(property, binding);
		}
		else {
			target.SetValue(property, value);
		}
	}
}
