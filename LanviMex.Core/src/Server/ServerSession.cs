/*
 * Ties one LanviMexClient to a token store keyed by server URL. The constructor loads any saved
 * token into the client, SignInAsync stores a new one, and SignOut or a rejected resume deletes
 * it. ResumeAsync checks a stored token by calling /api/me, while the remaining methods pass
 * straight through to the same client. That client is also shared with every ServerDestination
 * that Destination creates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LanviMex.Core.Issues;

namespace LanviMex.Core.Server
{
    /// <summary>
    /// Holds the sign-in and answers the add-in's questions about it. The token comes
    /// from ITokenStore.
    /// </summary>
    public sealed class ServerSession : IServerSession, IDisposable
    {
        private readonly LanviMexClient _client;
        private readonly ITokenStore _tokens;
        private readonly Action<string> _openBrowser;

        public ServerSession(string serverUrl, ITokenStore tokens, Action<string> openBrowser)
        {
            _client = new LanviMexClient(serverUrl, tokens.Read(serverUrl));
            _tokens = tokens;
            _openBrowser = openBrowser;
        }

        public string ServerUrl { get { return _client.ServerUrl; } }
        /// <summary>
        /// This only checks that a token is held, not that the server still accepts it; ResumeAsync
        /// does that.
        /// </summary>
        public bool HasStoredSignIn { get { return !string.IsNullOrEmpty(_client.Token); } }

        public async Task<MeDto> ResumeAsync(CancellationToken ct)
        {
            if (string.IsNullOrEmpty(_client.Token))
            {
                return null;
            }
            try
            {
                return await _client.MeAsync(ct).ConfigureAwait(false);
            }
            catch (LanviMexApiException ex) when (ex.Status == System.Net.HttpStatusCode.Unauthorized)
            {
                _tokens.Delete(ServerUrl);
                _client.Token = null;
                return null;
            }
        }

        public async Task<MeDto> SignInAsync(CancellationToken ct)
        {
            TokenDto token = await new BrowserSignIn(_client, _openBrowser).SignInAsync(ct).ConfigureAwait(false);
            // The token is written to the store before the client starts using it, so the saved
            // and in-memory tokens agree from here on.
            _tokens.Write(ServerUrl, token.Token);
            _client.Token = token.Token;
            // Built from the token response, so no /api/me round trip is needed straight after
            // sign-in.
            return new MeDto { User = token.User, Organisations = token.Organisations };
        }

        public void SignOut()
        {
            _tokens.Delete(ServerUrl);
            _client.Token = null;
        }

        public Task<List<ProjectDto>> ProjectsAsync(string organisationId, CancellationToken ct)
        {
            return _client.ProjectsAsync(organisationId, ct);
        }

        public IIssueDestination Destination(ProjectBinding binding)
        {
            // Every destination shares this session's client. A later SignOut clears the token
            // they send, and Dispose disposes the HttpClient they use.
            return new ServerDestination(_client, binding);
        }

        public Task<List<IssueSummaryDto>> ProjectIssuesAsync(ProjectBinding binding, CancellationToken ct)
        {
            return _client.ProjectIssuesAsync(binding.OrganisationId, binding.ProjectId, ct);
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
