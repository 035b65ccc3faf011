using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using LanviMex.Core.Issues;

namespace LanviMex.Core.Server
{
    /// <summary>
    /// Files an issue on a LanviMex server. The exported files reach the server first (each to the
    /// address the server hands back for it), and only when they have all arrived is the issue
    /// committed.
    /// </summary>
    public sealed class ServerDestination : ITransmittalDestination, IIssueDestination, IIssueSink, IIssueHistory, IProfileStore
    {
        private readonly LanviMexClient _client;

        public ServerDestination(LanviMexClient client, ProjectBinding binding)
        {
            _client = client;
            Binding = binding;
        }

        public ProjectBinding Binding { get; }
        ProjectBinding IIssueDestination.Binding { get { return Binding; } }
        public string Description { get { return "LanviMex project " + Binding.Label + " (" + Binding.OrganisationName + ")"; } }
        public bool ResultIsLink { get { return true; } }

        /// <summary>
        /// What to send to the distribution list, when the issue is to go out as one.
        /// </summary>
        public TransmittalRequest Transmittal { get; set; }

        /// <summary>What the server said about <see cref="Transmittal"/> (null when there was none).</summary>
        public TransmittalOutcome TransmittalOutcome { get; private set; }

        /// <summary>True when the issue went to a reviewer rather than onto the register.</summary>
        public bool SentForReview { get; private set; }

        /// <summary>
        /// A transmittal counts only with at least one recipient, the same rule CompleteIssueAsync
        /// applies.
        /// </summary>
        private bool Sending { get { return Transmittal != null && Transmittal.Recipients.Count > 0; } }

        public async Task<TransmittalSetup> LoadSetupAsync(CancellationToken ct)
        {
            // All three requests start before any await, so they run at once. The first failure to
            // be awaited is the one thrown.
            Task<SettingsDto> settings = _client.SettingsAsync(Binding.OrganisationId, ct);
            Task<List<ContactDto>> contacts = _client.ContactsAsync(Binding.OrganisationId, ct);
            Task<List<DistributionListDto>> lists = _client.DistributionListsAsync(Binding.OrganisationId, Binding.ProjectId, ct);
            // Archived contacts are dropped from the picker.
            return new TransmittalSetup
            {
                Settings = await settings.ConfigureAwait(false),
                Contacts = (await contacts.ConfigureAwait(false)).Where(c => !c.Archived).ToList(),
                Lists = await lists.ConfigureAwait(false)
            };
        }

        /// <summary>The revision profiles saved on the server for this project.</summary>
        public Task<List<IssueProfileDto>> ProfilesAsync(CancellationToken ct)
        {
            return _client.ProfilesAsync(Binding.OrganisationId, Binding.ProjectId, ct);
        }

        /// <summary>Creates a profile when <paramref name="profileId"/> is null, otherwise updates that profile.</summary>
        public Task<IssueProfileDto> SaveProfileAsync(string profileId, string name, ProfileChoicesDto choices, CancellationToken ct)
        {
            return _client.SaveProfileAsync(Binding.OrganisationId, Binding.ProjectId, profileId, name, choices, ct);
        }

        public Task DeleteProfileAsync(string profileId, CancellationToken ct)
        {
            return _client.DeleteProfileAsync(Binding.OrganisationId, Binding.ProjectId, profileId, ct);
        }

        public IReadOnlyList<IssuedSheetRecord> ForProject(string projectKey)
        {
            List<IssuedSheetDto> sheets = Run(() => _client.IssuedSheetsAsync(Binding.OrganisationId, Binding.ProjectId));
            // Every record carries Binding.ProjectId as its ProjectKey. An IssuedAt that does not
            // parse becomes default(DateTime).
            return sheets.Select(s => new IssuedSheetRecord
            {
                ProjectKey = Binding.ProjectId,
                SheetNumber = s.SheetNumber,
                RevisionCode = s.RevisionCode,
                RevisionUniqueId = s.RevisionUniqueId,
                IssueId = s.IssueId,
                ServerIssueId = s.ServerIssueId,
                ModelCentralPath = string.IsNullOrWhiteSpace(s.ModelCentralPath) ? null : s.ModelCentralPath,
                IssuedUtc = DateTime.TryParse(s.IssuedAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime at)
                    ? at : default(DateTime)
            }).ToList();
        }

        public string Publish(IssueManifest manifest, string stagingFolder)
        {
            // Reset on each publish so an earlier publish's outcome cannot show through.
            TransmittalOutcome = null;
            SentForReview = false;
            return Run(async () =>
            {
                try
                {
                    // Local failures from PublishOnce, such as a missing file or the DWG refusal,
                    // are not API errors, so they also go through the lookup. When nothing landed,
                    // the original exception is rethrown.
                    return await PublishOnce(manifest, stagingFolder).ConfigureAwait(false);
                }
                catch (Exception ex) when (!IsDefiniteRejection(ex))
                {
                    // The connection dropped after the request may have gone through (a proxy
                    // timeout, a reset, no answer at all). Sending it again could file the
                    // issue twice, so ask the server what landed rather than guess.
                    IssueDto landed;
                    try
                    {
                        // manifest.IssueId is the id the server files the issue under for this
                        // client, so a lost response can still be matched.
                        landed = await _client.IssueByClientIdAsync(Binding.OrganisationId, manifest.IssueId).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // Status 0 with "unknown": neither the publish nor the check gave an
                        // answer, so the user must look before trying again.
                        throw new LanviMexApiException((HttpStatusCode)0, "unknown", ex.Message
                            + " LanviMex could not then check whether the issue reached the server."
                            + " Look at the project's register before issuing again.");
                    }
                    // Only an issue that is "issued" or "pending_review" and has its URL counts as
                    // landed. Any other state, or a missing URL, rethrows the original error.
                    string url = landed?.State == "issued" ? landed.RegisterUrl : landed?.State == "pending_review" ? landed.ReviewUrl : null;
                    if (landed != null && url != null)
                    {
                        SentForReview = landed.State == "pending_review";
                        if (Sending)
                        {
                            // The first response was lost, so the transmittal outcome is fetched
                            // again.
                            await ConfirmTransmittal(landed.Id).ConfigureAwait(false);
                        }
                        return url;
                    }
                    // A bare throw keeps the original exception and its stack.
                    throw;
                }
            });
        }

        /// <summary>
        /// True when the server gave a definite refusal: a client error other than a request
        /// timeout (408) or too many requests (429). Such a request did not go through, so
        /// there is nothing to ask about.
        /// </summary>
        private static bool IsDefiniteRejection(Exception error)
        {
            LanviMexApiException api = error as LanviMexApiException;
            if (api == null)
            {
                return false;
            }
            int status = (int)api.Status;
            // For example 404 and 403 are rejections (no lookup), while 408, 429, 500 and 0 are
            // not.
            return status >= 400 && status < 500 && status != 408 && status != 429;
        }

        private async Task<string> PublishOnce(IssueManifest manifest, string stagingFolder)
        {
            IssueDto issue = await _client.StartIssueAsync(Binding.OrganisationId, Binding.ProjectId, manifest.ToJson()).ConfigureAwait(false);

            // A server that does not list the DWG checksums among the expected files cannot
            // take DWGs.
            HashSet<string> expected = new HashSet<string>(issue.Files.Select(f => f.Sha256), StringComparer.OrdinalIgnoreCase);
            if (manifest.Sheets.Any(s => s.HasDwg && !expected.Contains(s.DwgSha256)))
            {
                throw new InvalidOperationException("This LanviMex server does not accept DWG files yet. Untick \"Also export DWG\" and issue again, or ask your administrator to update LanviMex.");
            }

            // Files the server already holds are skipped, so a repeat start sends only what is
            // missing.
            foreach (IssueFileDto file in issue.Files.Where(f => !f.Received))
            {
                // The manifest knows which exported file each checksum came from; the file
                // name is how the staging folder is keyed.
                string name = manifest.Sheets.SelectMany(s => s.HasDwg
                        ? new[] { (s.PdfSha256, s.PdfFileName), (s.DwgSha256, s.DwgFileName) }
                        : new[] { (s.PdfSha256, s.PdfFileName) })
                    .Where(f => string.Equals(f.Item1, file.Sha256, StringComparison.OrdinalIgnoreCase))
                    .Select(f => f.Item2).FirstOrDefault();
                if (name == null)
                {
                    throw new InvalidOperationException("The server asked for a file this issue does not contain.");
                }
                // The upload address comes from the server, so a server that answered with
                // someone else's host is cut short rather than handed our file.
                if (!file.UploadUrl.StartsWith(_client.ServerUrl + "/", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("The server gave an upload address on another host (" + file.UploadUrl + ").");
                }
                string path = Path.Combine(stagingFolder, name);
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("The exported file " + name + " is missing.", path);
                }
                await _client.UploadAsync(file.UploadUrl, path).ConfigureAwait(false);
            }
            // The issue is committed only after every outstanding file has uploaded. Any upload
            // failure throws before this point.
            IssueDto done = await _client.CompleteIssueAsync(Binding.OrganisationId, issue.Id, Sending ? Transmittal : null).ConfigureAwait(false);
            // When the server reports the issue not filed, nothing counts as issued, even though
            // the files were uploaded.
            if (!done.IsFiled)
            {
                throw new InvalidOperationException("The issue was " + (done.State == "withdrawn" ? "withdrawn on the web" : "not accepted (" + done.State + ")") + " while it uploaded, so nothing was issued.");
            }
            SentForReview = done.State == "pending_review";
            if (Sending)
            {
                TransmittalOutcome = OutcomeOf(done, Transmittal);
            }
            // Falls back to the server root when no URL comes back, so the caller always gets a
            // link.
            return (SentForReview ? done.ReviewUrl : done.RegisterUrl) ?? _client.ServerUrl;
        }

        /// <summary>
        /// Asks the server again for the transmittal after a dropped response, with the
        /// recipient list that reached it, so whatever the server sent first time comes back
        /// marked as already sent.
        /// </summary>
        private async Task ConfirmTransmittal(string issueId)
        {
            try
            {
                IssueDto done = await _client.CompleteIssueAsync(Binding.OrganisationId, issueId, Transmittal).ConfigureAwait(false);
                TransmittalOutcome = OutcomeOf(done, Transmittal);
            }
            catch (Exception ex)
            {
                // The issue is already filed by now, so a failure here is reported only in the
                // outcome and does not fail the publish.
                TransmittalOutcome = new TransmittalOutcome
                {
                    Error = "LanviMex could not confirm the transmittal went (" + ex.Message + "). Check the project's transmittals before sending it again."
                };
            }
        }

        /// <summary>
        /// What the server's answer says about the transmittal.
        /// </summary>
        private static TransmittalOutcome OutcomeOf(IssueDto done, TransmittalRequest wanted)
        {
            // An issue awaiting review has no transmittal number or count yet: it is either held
            // for the reviewer or reported as an error.
            if (done.State == "pending_review")
            {
                return done.TransmittalHeld
                    ? new TransmittalOutcome { Held = true }
                    : new TransmittalOutcome { Error = done.TransmittalError ?? "The server did not keep the transmittal for the reviewer. Send it from the register once the issue is approved." };
            }
            if (done.Transmittal != null)
            {
                TransmittalOutcome outcome = new TransmittalOutcome
                {
                    Number = done.Transmittal.Number,
                    RecipientCount = done.Transmittal.RecipientCount,
                    AlreadySent = done.Transmittal.AlreadySent
                };
                if (done.Transmittal.AlreadySent && done.Transmittal.RecipientEmails != null)
                {
                    // The recipients a re-send did not go to.
                    HashSet<string> sentTo = new HashSet<string>(done.Transmittal.RecipientEmails, StringComparer.OrdinalIgnoreCase);
                    // Emails are compared trimmed and ignoring case. For example, three wanted
                    // recipients with two of their emails in the server's list leaves the third in
                    // NotSentTo, shown as "Name (email)", or the email alone when the name is
                    // blank.
                    outcome.NotSentTo = wanted.Recipients.Where(r => !sentTo.Contains(r.Email.Trim()))
                        .Select(r => r.Name.Trim().Length > 0 ? r.Name.Trim() + " (" + r.Email.Trim() + ")" : r.Email.Trim())
                        .ToList();
                }
                return outcome;
            }
            return new TransmittalOutcome { Error = done.TransmittalError ?? "The server did not say whether the transmittal went. Check the project's transmittals." };
        }

        private static T Run<T>(Func<Task<T>> work)
        {
            // Task.Run moves the async work onto the thread pool, so blocking on it cannot
            // deadlock a UI synchronisation context. GetResult rethrows the original exception
            // rather than an AggregateException.
            return Task.Run(work).GetAwaiter().GetResult();
        }
    }
}
