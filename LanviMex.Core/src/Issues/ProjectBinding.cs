using System;

namespace LanviMex.Core.Issues
{
    /// <summary>The server project a model has been bound to.</summary>
    public sealed class ProjectBinding
    {
        public string ServerUrl { get; set; } = "";
        public string OrganisationId { get; set; } = "";
        public string OrganisationName { get; set; } = "";
        public string ProjectId { get; set; } = "";
        public string ProjectNumber { get; set; } = "";
        public string ProjectName { get; set; } = "";
        public string BoundModelPath { get; set; } = "";

        /// <summary>
        /// Trimmed so that a missing number or name leaves no stray space.
        /// </summary>
        public string Label => (ProjectNumber + " " + ProjectName).Trim();

        /// <summary>Same server, organisation and project; the number and name may have changed since.</summary>
        public bool SameProjectAs(ProjectBinding other)
        {
            // Trailing slashes and letter case in the server URL are ignored. The organisation and
            // project ids must match exactly. A null ServerUrl on either side throws.
            return other != null
                && string.Equals(ServerUrl.TrimEnd('/'), other.ServerUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                && OrganisationId == other.OrganisationId
                && ProjectId == other.ProjectId;
        }
    }
}
