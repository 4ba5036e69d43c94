namespace WelvoRa.Shared.Models
{
    /// <summary>
    /// Represents dependency relationships between software packages
    /// </summary>
    public sealed record PackageDependencies
    {
        /// <summary>
        /// Gets the list of package IDs that this package requires
        /// </summary>
        public IReadOnlyList<string> Requires { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Gets the list of package IDs that conflict with this package
        /// </summary>
        public IReadOnlyList<string> Conflicts { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Gets the list of package IDs that this package supersedes
        /// </summary>
        public IReadOnlyList<string> Supersedes { get; init; } = Array.Empty<string>();
    }
}
