namespace Trail.Data;

using Microsoft.EntityFrameworkCore.Design;

/// <summary>
/// Lets EF tooling read the model without running the app.
/// </summary>
public sealed class DesignTimeFactory : IDesignTimeDbContextFactory<TrailDb> {
  /// <summary>
  /// The file lives in the temp folder and is only used by the tooling, never by the running app.
  /// </summary>
  public TrailDb CreateDbContext(string[] args) => TrailDb.Create(
    Path.Combine(Path.GetTempPath(), "trail-design.db"));
}
