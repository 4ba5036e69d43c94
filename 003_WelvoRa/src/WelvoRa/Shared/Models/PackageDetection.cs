using WelvoRa.Shared.Enums;

namespace WelvoRa.Shared.Models
{
    /// <summary>
    /// Defines how to detect whether a software package is installed
    /// </summary>
    /// <remarks>
    /// <see cref="Kind"/> determines which of the other fields are relevant.
    /// </remarks>
    public sealed record PackageDetection
    {
        /// <summary>
        /// Gets the detection method kind
        /// </summary>
        public required DetectionKind Kind { get; init; }

        /// <summary>
        /// Gets whether to search user scope, machine scope, or both
        /// </summary>
        public DetectionScopeMode? Scope { get; init; }

        /// <summary>
        /// Gets the maximum time to wait for detection to complete, in seconds
        /// </summary>
        public int? TimeoutSeconds { get; init; }

        /// <summary>
        /// Gets the registry hive to search
        /// </summary>
        public string? Hive { get; init; }

        /// <summary>
        /// Gets the registry key or file path
        /// </summary>
        public string? Path { get; init; }

        /// <summary>
        /// Gets the registry value name to check
        /// </summary>
        public string? ValueName { get; init; }

        /// <summary>
        /// Gets the comparison operator for value checks
        /// </summary>
        public DetectionOp Op { get; init; }

        /// <summary>
        /// Gets the value to compare against
        /// </summary>
        public string? Value { get; init; }

        /// <summary>
        /// Gets the MSI product code
        /// </summary>
        public string? ProductCode { get; init; }

        /// <summary>
        /// Gets the WMI query to execute
        /// </summary>
        public string? Query { get; init; }

        /// <summary>
        /// Gets the Appx package identity or family name
        /// </summary>
        public string? PackageId { get; init; }

        /// <summary>
        /// Gets which registry source to check for uninstall keys
        /// </summary>
        public string? Source { get; init; }

        /// <summary>
        /// Gets the GUID or key name of the uninstall entry
        /// </summary>
        public string? UninstallKey { get; init; }

        /// <summary>
        /// Gets a regex pattern to match the display name
        /// </summary>
        public string? DisplayNameRegex { get; init; }

        /// <summary>
        /// Gets the version resource used for detection
        /// </summary>
        public string? VersionResource { get; init; }
    }
}
