// Part of the stand-in for the LanviMex server (stubs/LanviMexServer): the seed, and all it holds in
// memory while it runs (sign-ins, issues, profiles, transmittals), behind one lock.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LanviMex.StubServer;

/// <summary>An answer other than 2xx: {"error":{"code":…,"message":…}} with this status.</summary>
public sealed class ApiError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

record Seed(List<SeedUser> Users, List<SeedOrg> Organisations);
record SeedUser(string Id, string Name, string Email, Dictionary<string, string> Roles);
record SeedOrg(string Id, string Name, JsonObject Settings, List<SeedProject> Projects, JsonArray Contacts);
record SeedProject(string Id, string Number, string Name, JsonArray DistributionLists);
record Recipient(string Name, string Email, string? Company);
record Transmittal(bool IncludeDwg, string Message, List<Recipient> Recipients);
record Sent(string Id, string Number, List<string> RecipientEmails);
record IssueSheet(string SheetNumber, string SheetName, string RevisionCode);
sealed class IssueFile { public string FileName = "", Sha256 = ""; public long Bytes; public bool Received; }
sealed class Issue
{
    public string Id = "", OrgId = "", ProjectId = "", ClientIssueId = "", State = "";
    public string? DecidedAt, CompletedAt, TransmittalError;
    public int Submission; public bool ReviewRequired; public List<string> ClientIds = [];
    public JsonObject Manifest = []; public List<IssueSheet> Sheets = []; public List<IssueFile> Files = [];
    public object? SubmittedBy, DecidedBy, LatestReview; public Transmittal? Held; public Sent? Sent;
    public bool InFlight => State is "awaiting_upload" or "uploading";
    public string this[params string[] path] => ServerState.Str(Manifest, path) ?? "";
}

/// <summary>The server's state; a test reaches it through app.Services or StubServer.State.</summary>
public sealed class ServerState
{
    readonly object _gate = new();
    readonly Seed _seed;
    readonly HashSet<string> _seated = [];
    readonly Dictionary<string, (SeedUser User, string RedirectUri, string Challenge, DateTime Expires)> _codes = [];
    readonly Dictionary<string, (SeedUser User, DateTime Expires)> _tokens = [];
    readonly List<Issue> _issues = [];
    readonly Dictionary<string, List<JsonObject>> _profiles = [];
    readonly Dictionary<string, int> _transmittalCounts = [];
    int _nextIssue, _nextProfile, _nextTransmittal;

    public ServerState(string seedPath, string uploadFolder)
    {
        _seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), JsonSerializerOptions.Web)!;
        if (_seed.Users is not [_, ..]) throw new InvalidDataException("The seed " + seedPath + " has no users.");
        UploadFolder = Path.GetFullPath(uploadFolder);
    }

    /// <summary>Uploads go to {UploadFolder}/{issue id}/{submission}/{file name}.</summary>
    public string UploadFolder { get; }
    /// <summary>One JSON line per transmittal sent.</summary>
    public string TransmittalLogPath => Path.Combine(UploadFolder, "transmittals.log");

    /// <summary>Seats are billing: every organisation is unpaid (read-only) until a test's own code calls this.</summary>
    public void GrantSeats(string organisationId)
    {
        lock (_gate)
            _seated.Add(_seed.Organisations.Any(o => o.Id == organisationId) ? organisationId
                : throw new ArgumentException("No organisation " + organisationId + " in the seed.", nameof(organisationId)));
    }

    static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
    static string Now() => Iso(DateTime.UtcNow);
    static string Random(int bytes) => B64Url(RandomNumberGenerator.GetBytes(bytes));
    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static JsonNode? At(JsonNode? n, params string[] path) { foreach (var k in path) n = n is JsonObject o ? o[k] : null; return n; }
    internal static string? Str(JsonNode? n, params string[] path) => At(n, path) is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    static bool True(JsonNode? n, params string[] path) => At(n, path)?.GetValueKind() == JsonValueKind.True;
    static ApiError Bad(string code, string message) => new(400, code, message);
    static ApiError Conflict(string code, string message) => new(409, code, message);
    static ApiError NotFound(string what) => new(404, "not_found", what + " was not found.");
    static object Person(SeedUser u) => new { name = u.Name, email = u.Email };

    // Sign-in: the seed's first user, PKCE S256.
    internal string Authorize(string? redirectUri, string? state, string? challenge, string? method)
    {
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var uri) || uri.Scheme != "http" || !uri.IsLoopback)
            throw Bad("invalid_request", "redirect_uri must be an http address on this computer's loopback.");
        if (method != "S256" || challenge is not { Length: >= 43 and <= 128 })
            throw Bad("invalid_request", "A code_challenge with code_challenge_method S256 is required.");
        var code = Random(24);
        lock (_gate) _codes[code] = (_seed.Users[0], redirectUri, challenge, DateTime.UtcNow.AddMinutes(5));
        return redirectUri + (redirectUri.Contains('?') ? "&" : "?") + "code=" + code + (string.IsNullOrEmpty(state) ? "" : "&state=" + Uri.EscapeDataString(state));
    }

    internal object Token(JsonNode? body)
    {
        lock (_gate)
        {
            // One use: the code goes whatever this attempt's outcome.
            if (!_codes.Remove(Str(body, "code") ?? "", out var grant) || grant.Expires < DateTime.UtcNow)
                throw Bad("invalid_grant", "The sign-in code is unknown, used or expired. Sign in again.");
            if (grant.RedirectUri != Str(body, "redirectUri")) throw Bad("invalid_grant", "The redirect URI is not the one signed in with.");
            if (B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(Str(body, "codeVerifier") ?? ""))) != grant.Challenge)
                throw Bad("invalid_grant", "The code verifier does not match the code challenge.");
            var token = Random(32);
            var expires = DateTime.UtcNow.AddDays(30);
            _tokens[token] = (grant.User, expires);
            return new { token, expiresAt = Iso(expires), user = UserDto(grant.User), organisations = Orgs(grant.User) };
        }
    }

    internal SeedUser UserFor(string? authorization)
    {
        var token = authorization is { } a && a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? a[7..].Trim() : "";
        lock (_gate)
            return _tokens.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow ? t.User
                : throw new ApiError(401, "unauthorised", "Sign in to LanviMex: the token is missing, unknown or expired.");
    }

    static object UserDto(SeedUser u) => new { id = u.Id, email = u.Email, name = u.Name };

    // An unpaid organisation reads as a trial that has ended; the client words that itself.
    List<object> Orgs(SeedUser u) => _seed.Organisations.Where(o => u.Roles.ContainsKey(o.Id)).Select(o => (paid: _seated.Contains(o.Id), o)).Select(x => (object)new
    {
        id = x.o.Id, name = x.o.Name, role = u.Roles[x.o.Id], hasSeat = x.paid, status = x.paid ? "active" : "trial_ended", readOnly = !x.paid, readOnlyReason = (string?)null
    }).ToList();

    internal object Me(SeedUser u) { lock (_gate) return new { user = UserDto(u), organisations = Orgs(u) }; }

    // The organisation, when the user is a member; with change, also when they may issue and it is paid.
    SeedOrg Org(SeedUser u, string orgId, bool change = false)
    {
        var org = _seed.Organisations.FirstOrDefault(o => o.Id == orgId) ?? throw NotFound("The organisation " + orgId);
        if (!u.Roles.TryGetValue(orgId, out var role)) throw new ApiError(403, "forbidden", "You are not a member of " + org.Name + ".");
        if (change && role is not ("owner" or "admin" or "issuer")) throw new ApiError(403, "forbidden", "You need the issuer, admin or owner role in " + org.Name + ".");
        if (change && !_seated.Contains(orgId)) throw new ApiError(403, "read_only", "The LanviMex trial of " + org.Name + " has ended: it is read-only.");
        return org;
    }

    static SeedProject Project(SeedOrg org, string id) => org.Projects.FirstOrDefault(p => p.Id == id) ?? throw NotFound("The project " + id);

    internal object Projects(SeedUser u, string o) { lock (_gate) return Org(u, o).Projects.Select(p => new { id = p.Id, number = p.Number, name = p.Name }).ToList(); }
    internal object Settings(SeedUser u, string o) { lock (_gate) return Org(u, o).Settings; }
    internal object Contacts(SeedUser u, string o) { lock (_gate) return Org(u, o).Contacts; }
    internal object Lists(SeedUser u, string o, string p) { lock (_gate) return Project(Org(u, o), p).DistributionLists; }
    internal object Profiles(SeedUser u, string o, string p) { lock (_gate) { Project(Org(u, o), p); return _profiles.GetValueOrDefault(o + "/" + p) ?? []; } }

    internal object SaveProfile(SeedUser u, string o, string p, string? id, JsonNode? body)
    {
        lock (_gate)
        {
            Project(Org(u, o, change: true), p);
            var name = Str(body, "name")?.Trim();
            if (string.IsNullOrEmpty(name)) throw Bad("invalid_profile", "A profile needs a name.");
            var list = _profiles.TryGetValue(o + "/" + p, out var l) ? l : _profiles[o + "/" + p] = [];
            var profile = id == null ? null : list.FirstOrDefault(x => Str(x, "id") == id) ?? throw NotFound("The profile " + id);
            if (profile == null) list.Add(profile = new JsonObject { ["id"] = "prof-" + ++_nextProfile });
            profile["name"] = name;
            profile["choices"] = (At(body, "choices") as JsonObject)?.DeepClone() ?? new JsonObject();
            return profile;
        }
    }

    internal void DeleteProfile(SeedUser u, string o, string p, string id)
    {
        lock (_gate)
        {
            Project(Org(u, o, change: true), p);
            if (_profiles.GetValueOrDefault(o + "/" + p)?.RemoveAll(x => Str(x, "id") == id) is not > 0) throw NotFound("The profile " + id);
        }
    }

    Issue Find(string o, string id) => _issues.FirstOrDefault(i => i.OrgId == o && i.Id == id) ?? throw NotFound("The issue " + id);

    internal object StartIssue(SeedUser u, string o, string p, JsonNode? body, string baseUrl)
    {
        var m = At(body, "manifest") as JsonObject ?? throw Bad("invalid_manifest", "The body must be {\"manifest\":{…}}.");
        var clientId = Str(m, "issueId");
        if (string.IsNullOrWhiteSpace(clientId)) throw Bad("invalid_manifest", "The manifest has no issueId.");
        lock (_gate)
        {
            var org = Org(u, o);
            Project(org, p);
            // A start repeated (its answer lost) gets the issue already begun.
            if (_issues.FirstOrDefault(i => i.OrgId == o && i.ClientIds.Contains(clientId)) is { } known) return Dto(known, baseUrl);
            Org(u, o, change: true);

            var sheets = new List<IssueSheet>();
            var files = new List<IssueFile>();
            foreach (var s in At(m, "sheets") as JsonArray ?? [])
            {
                var number = Str(s, "sheetNumber");
                if (string.IsNullOrWhiteSpace(number)) throw Bad("invalid_manifest", "A sheet has no sheetNumber.");
                sheets.Add(new(number, Str(s, "sheetName") ?? "", Str(s, "rev") ?? ""));
                foreach (var kind in new[] { "pdf", "dwg" })
                {
                    if (kind == "dwg" && At(s, kind) is not JsonObject) continue;
                    var name = Path.GetFileName(Str(s, kind, "filename") ?? "");
                    var sha = Str(s, kind, "sha256")?.ToLowerInvariant() ?? "";
                    long bytes = At(s, kind, "bytes") is JsonValue v && v.TryGetValue(out long n) ? n : -1;
                    if (name is "" or "." or ".." || !Regex.IsMatch(sha, "^[0-9a-f]{64}$") || bytes < 0 || files.Any(x => x.FileName.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        throw Bad("invalid_manifest", number + ": a " + kind + " without filename, sha256 or bytes, or a file name used twice.");
                    files.Add(new IssueFile { FileName = name, Sha256 = sha, Bytes = bytes });
                }
            }
            if (sheets.Count == 0) throw Bad("invalid_manifest", "The manifest has no sheets.");

            var resubmitOf = Str(m, "resubmitOf");
            Issue issue;
            if (string.IsNullOrEmpty(resubmitOf)) _issues.Add(issue = new Issue { Id = "iss-" + ++_nextIssue, OrgId = o, ProjectId = p });
            else
            {
                // A resubmission continues the sent-back issue as its next submission.
                issue = _issues.FirstOrDefault(i => i.OrgId == o && i.ProjectId == p && i.Id == resubmitOf) ?? throw NotFound("The issue resubmitted (" + resubmitOf + ")");
                if (issue.State != "rejected") throw Conflict("not_sent_back", resubmitOf + " is " + issue.State + ", not sent back.");
                (issue.CompletedAt, issue.TransmittalError, issue.Held, issue.Sent) = (null, null, null, null);
            }
            issue.Submission++;
            issue.ClientIds.Add(clientId);
            issue.ReviewRequired = True(org.Settings, "reviewRequired") || issue.Submission > 1;
            (issue.State, issue.ClientIssueId, issue.Manifest, issue.Sheets, issue.Files, issue.SubmittedBy) = ("awaiting_upload", clientId, (JsonObject)m.DeepClone(), sheets, files, Person(u));
            return Dto(issue, baseUrl);
        }
    }

    internal async Task<object> Upload(SeedUser u, string o, string id, int submission, int index, Stream body)
    {
        IssueFile file;
        lock (_gate)
        {
            Org(u, o);
            var issue = Find(o, id);
            if (!issue.InFlight || submission != issue.Submission) throw Conflict("not_uploading", "Issue " + id + " is not waiting for this file.");
            file = (uint)index < (uint)issue.Files.Count ? issue.Files[index] : throw NotFound("The file");
        }
        var folder = Directory.CreateDirectory(Path.Combine(UploadFolder, id, submission.ToString())).FullName;
        var temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".part");
        await using (var output = File.Create(temp)) await body.CopyToAsync(output);
        long length = new FileInfo(temp).Length;
        string sha;
        await using (var input = File.OpenRead(temp)) sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(input));
        if (length != file.Bytes || sha != file.Sha256)
        {
            File.Delete(temp);
            throw Bad(length != file.Bytes ? "size_mismatch" : "checksum_mismatch", file.FileName + " arrived as " + length + " bytes, SHA-256 " + sha + ".");
        }
        File.Move(temp, Path.Combine(folder, file.FileName), overwrite: true);
        lock (_gate)
        {
            file.Received = true;
            if (Find(o, id) is { State: "awaiting_upload" } issue) issue.State = "uploading";
        }
        return new { fileName = file.FileName, bytes = file.Bytes, sha256 = file.Sha256, received = true };
    }

    internal object Complete(SeedUser u, string o, string id, JsonNode? body, string baseUrl)
    {
        lock (_gate)
        {
            var org = Org(u, o);
            var issue = Find(o, id);
            var recipients = new List<Recipient>();
            string? error = null;
            foreach (var r in At(body, "transmittal", "recipients") as JsonArray ?? [])
            {
                var contactId = Str(r, "contactId");
                var c = contactId == null ? r : org.Contacts.FirstOrDefault(x => Str(x, "id") == contactId);
                var rec = c == null ? null : new Recipient(Str(c, "name")?.Trim() ?? "", Str(c, "email")?.Trim() ?? "", Str(c, "company")?.Trim());
                if (rec == null) error ??= "there is no contact " + contactId + ".";
                else if (!Regex.IsMatch(rec.Email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) error ??= "\"" + rec.Email + "\" is not an email address.";
                else if (!recipients.Any(x => x.Email.Equals(rec.Email, StringComparison.OrdinalIgnoreCase))) recipients.Add(rec);
            }
            if (issue.InFlight)
            {
                var missing = issue.Files.Where(f => !f.Received).Select(f => f.FileName).ToList();
                if (missing.Count > 0) throw Conflict("files_missing", "These files have not arrived yet: " + string.Join(", ", missing) + ".");
                (issue.State, issue.CompletedAt) = (issue.ReviewRequired ? "pending_review" : "issued", Now());
            }
            bool sentNow = false;
            // A transmittal sent or held already stands; a repeat gets it back marked alreadySent.
            if (issue.Sent != null || issue.Held != null) { }
            else if (error != null) issue.TransmittalError = "The transmittal was not sent: " + error;
            else if (recipients.Count > 0)
            {
                var request = new Transmittal(True(body, "transmittal", "includeDwg"), Str(body, "transmittal", "message") ?? "", recipients);
                if (issue.State == "pending_review") issue.Held = request;
                else if (issue.State == "issued") { Send(issue, request); sentNow = true; }
            }
            return Dto(issue, baseUrl, sentNow);
        }
    }

    // Numbered from the organisation's transmittalNumberTemplate: {n} its next transmittal number,
    // {n:000} the same zero-padded to as many digits as zeros, {project} the project number, {yyyy} the year.
    void Send(Issue issue, Transmittal request)
    {
        var org = _seed.Organisations.First(o => o.Id == issue.OrgId);
        var project = Project(org, issue.ProjectId);
        int n = _transmittalCounts[org.Id] = _transmittalCounts.GetValueOrDefault(org.Id) + 1;
        var number = Regex.Replace(Str(org.Settings, "transmittalNumberTemplate") is { Length: > 0 } t ? t : "TR-{n:000}", @"\{(n(?::(0+))?|project|yyyy)\}", g =>
            g.Groups[1].Value == "project" ? project.Number : g.Groups[1].Value == "yyyy" ? DateTime.UtcNow.Year.ToString()
            : n.ToString().PadLeft(g.Groups[2].Length, '0'), RegexOptions.IgnoreCase);
        issue.Sent = new("tr-" + ++_nextTransmittal, number, request.Recipients.Select(r => r.Email).ToList());
        issue.TransmittalError = null;
        Directory.CreateDirectory(UploadFolder);
        File.AppendAllText(TransmittalLogPath, JsonSerializer.Serialize(new
        {
            at = Now(), id = issue.Sent.Id, number, organisationId = org.Id, projectId = project.Id, issueId = issue.Id, issue.Submission, request.IncludeDwg, request.Message, request.Recipients
        }, JsonSerializerOptions.Web) + "\n");
    }

    object Dto(Issue i, string baseUrl, bool sentNow = false) => new
    {
        id = i.Id, state = i.State,
        files = i.Files.Select((f, n) => new { fileName = f.FileName, bytes = f.Bytes, sha256 = f.Sha256, received = f.Received, uploadUrl = $"{baseUrl}/api/orgs/{i.OrgId}/issues/{i.Id}/files/{i.Submission}/{n}" }),
        registerUrl = $"{baseUrl}/register/{i.OrgId}/{i.Id}",
        reviewUrl = i.ReviewRequired ? $"{baseUrl}/review/{i.OrgId}/{i.Id}" : null,
        reviewRequired = i.ReviewRequired,
        transmittal = i.Sent is { } t ? new { id = t.Id, number = t.Number, recipientCount = t.RecipientEmails.Count, alreadySent = !sentNow, recipientEmails = t.RecipientEmails } : null,
        transmittalError = i.Sent == null ? i.TransmittalError : null,
        transmittalHeld = i.State == "pending_review" && i.Held != null
    };

    internal object ByClient(SeedUser u, string o, string clientId, string baseUrl)
    {
        lock (_gate)
        {
            Org(u, o);
            return Dto(_issues.FirstOrDefault(i => i.OrgId == o && i.ClientIds.Contains(clientId)) ?? throw NotFound("The issue with client id " + clientId), baseUrl);
        }
    }

    static string ModelPath(Issue i) => i["model", "centralPath"] is { Length: > 0 } central ? central : i["model", "path"];

    static object Summary(Issue i) => new
    {
        id = i.Id, clientIssueId = i.ClientIssueId, state = i.InFlight ? "uploading" : i.State, issueReason = i["issueReason"],
        reviewRequired = i.ReviewRequired, submission = i.Submission,
        revision = new { uniqueId = i["revision", "uniqueId"], description = i["revision", "description"], date = i["revision", "date"] },
        model = new { title = i["model", "title"], path = ModelPath(i) },
        sheets = i.Sheets, submittedBy = i.SubmittedBy, decidedBy = i.DecidedBy, decidedAt = i.DecidedAt, latestReview = i.LatestReview
    };

    internal object ProjectIssues(SeedUser u, string o, string p)
    {
        lock (_gate) { Project(Org(u, o), p); return _issues.Where(i => i.OrgId == o && i.ProjectId == p).Select(Summary).ToList(); }
    }

    internal object IssuedSheets(SeedUser u, string o, string p)
    {
        lock (_gate)
        {
            Project(Org(u, o), p);
            return _issues.Where(i => i.OrgId == o && i.ProjectId == p && i.CompletedAt != null).SelectMany(i => i.Sheets.Select(s => new
            {
                status = i.State, serverIssueId = i.Id, modelCentralPath = i["model", "centralPath"] is { Length: > 0 } c ? c : null, sheetNumber = s.SheetNumber,
                revisionCode = s.RevisionCode, revisionUniqueId = i["revision", "uniqueId"], issueId = i.ClientIssueId, issuedAt = i.CompletedAt
            })).ToList();
        }
    }

    // A reviewer's decision, which the real service takes on its website.
    internal object Decide(SeedUser u, string o, string id, JsonNode? body)
    {
        var decision = Str(body, "decision");
        if (decision is not ("approved" or "changes_requested")) throw Bad("invalid_decision", "decision must be \"approved\" or \"changes_requested\".");
        var comments = (At(body, "sheetComments") as JsonArray ?? []).Select(c => new { sheetNumber = Str(c, "sheetNumber") ?? "", comment = Str(c, "comment") ?? "" }).ToList();
        lock (_gate)
        {
            Org(u, o);
            var issue = Find(o, id);
            if (issue.State != "pending_review") throw Conflict("not_pending_review", "Issue " + id + " is " + issue.State + ", not waiting for review.");
            (issue.DecidedBy, issue.DecidedAt, issue.State) = (Person(u), Now(), decision == "approved" ? "issued" : "rejected");
            issue.LatestReview = new { submission = issue.Submission, decision, comment = Str(body, "comment") ?? "", sheetComments = comments, reviewer = issue.DecidedBy, decidedAt = issue.DecidedAt };
            // A held transmittal goes on approval; a send-back drops it, and a resubmission brings its own.
            if (issue.Held != null && decision == "approved") Send(issue, issue.Held);
            issue.Held = null;
            return Summary(issue);
        }
    }

    /// <summary>The plain page behind a register or review address; null when there is no such issue.</summary>
    internal string? Page(string o, string id)
    {
        lock (_gate)
            return _issues.FirstOrDefault(x => x.OrgId == o && x.Id == id) is { } i ? $"<!doctype html><title>LanviMex issue</title><h1>Issue {i.Id}</h1><p>{i.State}, submission {i.Submission}, "
                + WebUtility.HtmlEncode(string.Join(", ", i.Sheets.Select(s => s.SheetNumber + " [" + s.RevisionCode + "]"))) + ".</p><p>LanviMex server stand-in.</p>" : null;
    }
}
