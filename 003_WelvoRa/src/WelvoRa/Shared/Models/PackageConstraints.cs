using WelvoRa.Shared.Enums;

namespace WelvoRa.Shared.Models
{
    /// <summary>
    /// Represents constraints that must be satisfied for a software package installation
    /// </summary>
    public sealed record PackageConstraints
    {
        /// <summary>
        /// Gets the minimum OS version required for installation, or null if no minimum
        /// </summary>
        public string? MinOsVersion { get; init; }

        /// <summary>
        /// Gets the required privileges for installation
        /// </summary>
        public RequiredPrivileges RequiredPrivileges { get; init; } = RequiredPrivileges.Admin;
    }
}
