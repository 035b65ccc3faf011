/*
 * Wraps one HttpClient to call the LanviMex web API. Each public method builds a path under /api,
 * and SendAsync prepends ServerUrl, attaches the bearer token when one is set, sends, and reads
 * the JSON reply into a typed object. Every non-success status goes through EnsureOk, which raises
 * LanviMexApiException with the HTTP status and, when the body holds a LanviMex error envelope,
 * the server's own code and message. SendAsync turns a request that cannot be sent at all into a
 * status-0 "unreachable" exception. UploadAsync and DeleteProfileAsync call _http themselves, so
 * HttpRequestException passes through them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanviMex.Core.Issues;

namespace LanviMex.Core.Server
{
    /// <summary>
    /// A typed client for the LanviMex web API.
    /// </summary>
    public sealed class LanviMexClient : IDisposable
    {
        /// <summary>
        /// One HttpClient serves every request, so the ten-minute timeout set in the constructor
        /// covers ordinary API calls as well as uploads.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Set in the constructor; Dispose checks it before disposing _http.
        /// </summary>
        private readonly bool _ownsHttp;

        public string ServerUrl { get; }
        /// <summary>
        /// Authorise reads this on every request, so changing it between calls (as ServerSession
        /// does on sign-in and sign-out) changes the header from the next call on. A null or empty
        /// value sends no Authorization header.
        /// </summary>
        public string Token { get; set; }

        public LanviMexClient(string serverUrl, string token = null, HttpMessageHandler handler = null)
        {
            ServerUrl = serverUrl.TrimEnd('/');
            Token = token;
            // Uploads and result generation can take a while over a slow link.
            _http = handler == null ? new HttpClient() : new HttpClient(handler);
            _http.Timeout = TimeSpan.FromMinutes(10);
            _ownsHttp = true;
        }

        public Task<MeDto> MeAsync(CancellationToken ct = default)
        {
            return GetAsync<MeDto>("/api/me", ct);
        }

        public Task<List<ProjectDto>> ProjectsAsync(string organisationId, CancellationToken ct = default)
        {
            return GetAsync<List<ProjectDto>>("/api/orgs/" + organisationId + "/projects", ct);
        }

        public Task<List<IssuedSheetDto>> IssuedSheetsAsync(string organisationId, string projectId, CancellationToken ct = default)
        {
            return GetAsync<List<IssuedSheetDto>>("/api/orgs/" + organisationId + "/projects/" + projectId + "/issued-sheets", ct);
        }

        /// <summary>
        /// Swaps the one-use code from the browser for a bearer token.
        /// </summary>
        public Task<TokenDto> ExchangeCodeAsync(string code, string codeVerifier, string redirectUri, string deviceName, CancellationToken ct = default)
        {
            // Sent through SendAsync like any other call, so a bearer header is added only if
            // Token is already set.
            string body = Json.Write(new TokenRequest
            {
                Code = code,
                CodeVerifier = codeVerifier,
                RedirectUri = redirectUri,
                DeviceName = deviceName
            });
            return SendAsync<TokenDto>(HttpMethod.Post, "/api/addin/token", body, ct);
        }

        /// <summary>Opens a server issue and gets back an upload address per file.</summary>
        public Task<IssueDto> StartIssueAsync(string organisationId, string projectId, string manifestJson, CancellationToken ct = default)
        {
            // manifestJson is spliced in as raw text, so it must already be one complete JSON
            // value: a manifest of {"sheets":[]} becomes the body {"manifest":{"sheets":[]}}.
            string body = "{\"manifest\":" + manifestJson + "}";
            return SendAsync<IssueDto>(HttpMethod.Post, "/api/orgs/" + organisationId + "/projects/" + projectId + "/issues", body, ct);
        }

        /// <summary>
        /// Asks the server what happened to an issue this client sent but never heard back
        /// for. Null when the server has no such issue, which means the request never got
        /// in and sending it again is safe.
        /// </summary>
        public async Task<IssueDto> IssueByClientIdAsync(string organisationId, string clientIssueId, CancellationToken ct = default)
        {
            try
            {
                // The client id is escaped because it forms a single path segment.
                return await GetAsync<IssueDto>("/api/orgs/" + organisationId + "/issues/by-client/" + Uri.EscapeDataString(clientIssueId), ct).ConfigureAwait(false);
            }
            catch (LanviMexApiException ex) when (ex.Status == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        /// <summary>Says every file has arrived, and files the issue (plus the transmittal when asked).</summary>
        public Task<IssueDto> CompleteIssueAsync(string organisationId, string issueId, TransmittalRequest transmittal = null, CancellationToken ct = default)
        {
            CompleteRequest body = new CompleteRequest();
            // A transmittal with an empty recipient list is treated like null, and
            // body.Transmittal is left unset.
            if (transmittal != null && transmittal.Recipients.Count > 0)
            {
                body.Transmittal = new TransmittalRequestDto
                {
                    Message = transmittal.Message,
                    IncludeDwg = transmittal.IncludeDwg
                };
                foreach (IssueRecipient rec in transmittal.Recipients)
                {
                    // A recipient with a ContactId is sent by id alone. Otherwise name and email
                    // go as given, and a blank company is sent as null rather than as an empty or
                    // whitespace string.
                    body.Transmittal.Recipients.Add(rec.ContactId != null
                        ? new RecipientDto { ContactId = rec.ContactId }
                        : new RecipientDto
                        {
                            Name = rec.Name,
                            Email = rec.Email,
                            Company = string.IsNullOrWhiteSpace(rec.Company) ? null : rec.Company
                        });
                }
            }
            return SendAsync<IssueDto>(HttpMethod.Post, "/api/orgs/" + organisationId + "/issues/" + issueId + "/complete", Json.Write(body), ct);
        }

        public Task<List<IssueSummaryDto>> ProjectIssuesAsync(string organisationId, string projectId, CancellationToken ct = default)
        {
            return GetAsync<List<IssueSummaryDto>>("/api/orgs/" + Uri.EscapeDataString(organisationId) + "/projects/" + Uri.EscapeDataString(projectId) + "/issues", ct);
        }

        public Task<SettingsDto> SettingsAsync(string organisationId, CancellationToken ct = default)
        {
            return GetAsync<SettingsDto>("/api/orgs/" + organisationId + "/settings", ct);
        }

        public Task<List<ContactDto>> ContactsAsync(string organisationId, CancellationToken ct = default)
        {
            return GetAsync<List<ContactDto>>("/api/orgs/" + organisationId + "/contacts", ct);
        }

        public Task<List<DistributionListDto>> DistributionListsAsync(string organisationId, string projectId, CancellationToken ct = default)
        {
            return GetAsync<List<DistributionListDto>>("/api/orgs/" + organisationId + "/projects/" + projectId + "/distribution-lists", ct);
        }

        public async Task<List<IssueProfileDto>> ProfilesAsync(string organisationId, string projectId, CancellationToken ct = default)
        {
            // An older server has no profiles route; the tab simply shows none.
            try
            {
                return await GetAsync<List<IssueProfileDto>>(ProfilesPath(organisationId, projectId), ct).ConfigureAwait(false);
            }
            catch (LanviMexApiException ex) when (ex.Status == HttpStatusCode.NotFound && ex.Code == "http-404")
            {
                return new List<IssueProfileDto>();
            }
        }

        public Task<IssueProfileDto> SaveProfileAsync(string organisationId, string projectId, string profileId, string name, ProfileChoicesDto choices, CancellationToken ct = default)
        {
            string body = Json.Write(new ProfileRequestDto { Name = name, Choices = choices });
            // A null profileId POSTs to the collection to create a profile. Any other id PUTs to
            // that escaped id to update it.
            return profileId == null
                ? SendAsync<IssueProfileDto>(HttpMethod.Post, ProfilesPath(organisationId, projectId), body, ct)
                : SendAsync<IssueProfileDto>(HttpMethod.Put, ProfilesPath(organisationId, projectId) + "/" + Uri.EscapeDataString(profileId), body, ct);
        }

        public async Task DeleteProfileAsync(string organisationId, string projectId, string profileId, CancellationToken ct = default)
        {
            // Network failures here surface as HttpRequestException, not as the "unreachable"
            // LanviMexApiException that SendAsync raises.
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Delete, ServerUrl + ProfilesPath(organisationId, projectId) + "/" + Uri.EscapeDataString(profileId)))
            {
                Authorise(request);
                using (HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false))
                {
                    // A non-success status still becomes a LanviMexApiException; on success the
                    // body is never read.
                    await EnsureOk(response).ConfigureAwait(false);
                }
            }
        }

        private static string ProfilesPath(string organisationId, string projectId)
        {
            return "/api/orgs/" + Uri.EscapeDataString(organisationId) + "/projects/" + Uri.EscapeDataString(projectId) + "/issue-profiles";
        }

        /// <summary>
        /// PUTs one staged file to the address the server gave for it.
        /// </summary>
        public async Task UploadAsync(string uploadUrl, string path, CancellationToken ct = default)
        {
            // The stream stays open until the response arrives because StreamContent reads from it
            // while sending. A missing path fails here with the usual file exceptions, before any
            // request is made.
            using (FileStream stream = File.OpenRead(path))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, uploadUrl))
            {
                request.Content = new StreamContent(stream);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // The bearer token goes on the upload too, even though uploadUrl is a full address
                // supplied by the server rather than a path under ServerUrl.
                Authorise(request);
                using (HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false))
                {
                    await EnsureOk(response).ConfigureAwait(false);
                }
            }
        }

        private Task<T> GetAsync<T>(string path, CancellationToken ct)
        {
            return SendAsync<T>(HttpMethod.Get, path, null, ct);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string path, string jsonBody, CancellationToken ct)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(method, ServerUrl + path))
            {
                if (jsonBody != null)
                {
                    // GET requests pass null and so carry no content or content type.
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                }
                Authorise(request);

                HttpResponseMessage response;
                try
                {
                    // Only HttpRequestException is translated below. A cancelled token or the
                    // ten-minute timeout surfaces as a TaskCanceledException unchanged.
                    response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    // Status 0 stands for "no HTTP answer at all", which callers can tell apart
                    // from any real status code.
                    throw new LanviMexApiException((HttpStatusCode)0, "unreachable",
                        "LanviMex could not reach the server at " + ServerUrl + ". " + ex.Message);
                }
                // The response is disposed after the body is read, whether EnsureOk throws or not.
                using (response)
                {
                    await EnsureOk(response).ConfigureAwait(false);
                    // The success body must deserialize as T; nothing here catches what Json.Read
                    // throws on a bad body.
                    return Json.Read<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
        }

        private void Authorise(HttpRequestMessage request)
        {
            if (!string.IsNullOrEmpty(Token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            }
        }

        private static async Task EnsureOk(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }
            string body = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The fallback code and message come from the status line. A 502 Bad Gateway, for
            // example, gives code "http-502" and the message "The LanviMex server answered 502 Bad
            // Gateway.".
            string code = "http-" + ((int)response.StatusCode);
            string message = "The LanviMex server answered " + (int)response.StatusCode + " " + response.ReasonPhrase + ".";
            try
            {
                // An envelope without an error object leaves the status-derived code and message
                // in place. Only SerializationException is caught, so any other exception from
                // Json.Read propagates.
                ErrorDto error = Json.Read<ErrorEnvelopeDto>(body).Error;
                if (error != null)
                {
                    code = error.Code;
                    message = error.Message;
                }
            }
            catch (SerializationException)
            {
                // Not our JSON (a proxy or an IIS error page); keep the HTTP reason.
            }
            // Only a 401 that carries the server's own "unauthorised" code gets the sign-in
            // wording. A 401 from a proxy keeps its HTTP message.
            if (response.StatusCode == HttpStatusCode.Unauthorized && code == "unauthorised")
            {
                message = "Your LanviMex sign-in has expired. Sign in again.";
            }
            throw new LanviMexApiException(response.StatusCode, code, message);
        }

        public void Dispose()
        {
            if (_ownsHttp)
            {
                _http.Dispose();
            }
        }

        /// <summary>
        /// Serialized with the camelCase names in each DataMember. ExchangeCodeAsync sets all four
        /// properties, so the empty-string defaults matter only when the type is built another way.
        /// </summary>
        [DataContract] private sealed class TokenRequest
        {
            [DataMember(Name = "code")] public string Code { get; set; } = "";
            [DataMember(Name = "codeVerifier")] public string CodeVerifier { get; set; } = "";
            [DataMember(Name = "redirectUri")] public string RedirectUri { get; set; } = "";
            [DataMember(Name = "deviceName")] public string DeviceName { get; set; } = "";
        }
    }
}
