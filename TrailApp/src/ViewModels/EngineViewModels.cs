using System.Collections.Generic;
using System.Linq;
using Trail.Data;
using Trail.Engine.Food;
using Trail.Sync;

namespace TrailApp.ViewModels {
    /// <summary>A picture opposite an entry. <see cref="Picture"/> may be null.</summary>
    public sealed record DashboardEntry(PlanEntryView Entry, PictureView Picture) {
        /// <summary>
        /// A missing picture and a picture whose IsHere is false both count as absent, so a null
        /// Picture yields false instead of throwing.
        /// </summary>
        public bool HasPicture => Picture?.IsHere ?? false;
    }

    /// <summary>One day of the dashboard.</summary>
    public sealed record DashboardDay(string Label, bool IsToday,
        IReadOnlyList<DashboardEntry> Entries);

    /// <summary>One bar of the Activity card, built from one activity bucket.</summary>
    public sealed record ActivityBar(ActivityBucket Bucket, double Height,
        string Axis, string Tip, bool IsLast) { public bool IsEmpty => Bucket.Count == 0; }

    /// <summary>A meal's result: what it is, and its detail.</summary>
    public sealed record ActivityRow(string Meal, string Detail);
}
