using System;
using System.Text.Json;

namespace Trail.Engine.Health;

/// <summary>A visit to the doctor on <paramref name="Day"/>, with the <paramref name="Doctor"/>, the
/// <paramref name="Questions"/> to ask and a <paramref name="Note"/>.</summary>
public sealed record Visit(Guid Id, Guid Person, string Day, string Doctor = "", string Questions = "", string Note = "");

/// <summary>One day's blood pressure: morning and evening systolic and diastolic, the pulse, and how
/// many readings went in.</summary>
public sealed record PressureDay(string Day, decimal? MorningSystolic, decimal? MorningDiastolic,
    decimal? EveningSystolic, decimal? EveningDiastolic, decimal? Pulse, int Count);
