/*
 * Holds a version string with optional per-architecture string entries and notes, as a private
 * type nested inside Program.
 */
namespace OTBReviewer.Updater;

internal partial class Program
{
    private class VersionManifest
    {
        /// <summary>
        /// Starts empty rather than null, unlike the optional entries below.
        /// </summary>
        public string Version { get; set; } = "";
        public string? X64 { get; set; }
        public string? Arm64 { get; set; }
        public string? X64_FD { get; set; }
        public string? X64_SC { get; set; }
        public string? Arm64_FD { get; set; }
        public string? Arm64_SC { get; set; }
        public string? Notes { get; set; }
    }
}
