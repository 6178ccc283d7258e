namespace TrailApp.Services
{
    /// <summary>The outcome of putting a guidebook out: what the run added, changed and removed, how many
    /// lines could not be put out, and the error when the run did not go through.</summary>
    /// <param name="Added">Lines the guidebook gained.</param>
    /// <param name="Changed">Lines that moved.</param>
    /// <param name="Removed">Lines that left.</param>
    /// <param name="Failed">Lines that could not be put out.</param>
    /// <param name="Error">The run that did not go through, or empty.</param>
    public sealed record PublishResult(int Added, int Changed, int Removed, int Failed, string Error)
    {
        /// <summary>Whether the run went through at all.</summary>
        public bool Ran => Error.Length == 0;
    }
}
