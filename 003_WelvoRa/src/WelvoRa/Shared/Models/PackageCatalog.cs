namespace WelvoRa.Shared.Models
{
    /// <summary>
    /// Represents a catalog of software packages with schema version information
    /// </summary>
    public sealed record PackageCatalog
    {
        /// <summary>
        /// Gets the schema version of the catalog
        /// </summary>
        public required int SchemaVersion { get; init; }

        /// <summary>
        /// Gets the list of software packages in the catalog
        /// </summary>
        public required IReadOnlyList<SoftwarePackage> Packages { get; init; }
    }
}
