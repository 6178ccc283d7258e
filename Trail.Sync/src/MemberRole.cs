/*
 * Serializes the three member roles as the lowercase JSON strings "owner", "editor" and "reader".
 */
using System.Text.Json.Serialization;

namespace Trail.Sync;

[JsonConverter(typeof(JsonStringEnumConverter<MemberRole>))]
public enum MemberRole
{
	[JsonStringEnumMemberName("owner")] Owner,
	[JsonStringEnumMemberName("editor")] Editor,
	[JsonStringEnumMemberName("reader")] Reader,
}
