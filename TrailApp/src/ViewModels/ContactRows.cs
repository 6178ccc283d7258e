
/*
 * Defines display rows: DetailRow exposes kind, label and value as properties that raise change
 * notifications, starting from its constructor arguments, while RelatedOrderRow is a fixed record
 * of text fields.
 */
namespace TrailApp.ViewModels;

public partial class DetailRow(FilterChoice<string> kind, string label, string value)
	: CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
	/// <summary>
	/// The toolkit generates a public Kind property from this field.
	/// </summary>
	[CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
	private FilterChoice<string> _kind = kind;

	[CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
	private string _label = label;

	[CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
	private string _value = value;
}

public record RelatedOrderRow(string Path, string Title, string When,
	string Total, string Dishes);
