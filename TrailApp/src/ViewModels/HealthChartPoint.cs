/*
 * One chart sample: a moment and its decimal value.
 */
using System;

namespace TrailApp.ViewModels;

public sealed record HealthChartPoint(DateTimeOffset At, decimal Value);
