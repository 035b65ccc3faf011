using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LanviMex.Core.Issues;

namespace LanviMex.Core.Server
{
    /// <summary>Keeps the sign-in token for each server address.</summary>
    public interface ITokenStore
    {
        /// <summary>The stored token, or null when there is none.</summary>
        string Read(string serverUrl);
        void Write(string serverUrl, string token);
        void Delete(string serverUrl);
    }

    /// <summary>The sign-in to one server, as the wizard's Project step uses it.</summary>
    public interface IServerSession
    {
        string ServerUrl { get; }
        bool HasStoredSignIn { get; }
        Task<MeDto> ResumeAsync(CancellationToken ct);
        Task<MeDto> SignInAsync(CancellationToken ct);
        void SignOut();
        Task<List<ProjectDto>> ProjectsAsync(string organisationId, CancellationToken ct);
        IIssueDestination Destination(ProjectBinding binding);
    }

    /// <summary>A destination that can send a transmittal with the issue.</summary>
    public interface ITransmittalDestination
    {
        ProjectBinding Binding { get; }
        TransmittalRequest Transmittal { get; set; }
        TransmittalOutcome TransmittalOutcome { get; }
        bool SentForReview { get; }
        Task<TransmittalSetup> LoadSetupAsync(CancellationToken ct);
    }

    /// <summary>Where a project's issue profiles are kept.</summary>
    public interface IProfileStore
    {
        Task<List<IssueProfileDto>> ProfilesAsync(CancellationToken ct);
        Task<IssueProfileDto> SaveProfileAsync(string profileId, string name, ProfileChoicesDto choices, CancellationToken ct);
        Task DeleteProfileAsync(string profileId, CancellationToken ct);
    }
}
