namespace Trail.Engine.Food;

/// <summary>식품 영양정보 하나</summary>
public sealed record Nutrient(string Name, string? Unit, decimal? Value);

/// <summary>재가열 안내</summary>
public sealed record Reheat(string? Appliance, string? Temp, string? Time, string? Text);

/// <summary>안내 섹션 하나 — 제목과 본문</summary>
public sealed record NoteSection(string Heading, string? Text);
