/*
 * Defines the JSON shapes exchanged with the LanviMex server as DataContract classes, each member
 * bound to its camelCase wire name by DataMember so that property names can differ. Most types are
 * public; ProfileRequestDto, CompleteRequest, TransmittalRequestDto and RecipientDto are internal.
 * Initialisers only fill objects built in code with empty strings and new lists.
 * DataContractJsonSerializer creates objects without running constructors or initialisers, so a
 * member missing from the JSON reads as null, false or zero. Members marked EmitDefaultValue =
 * false are left out of written JSON when null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LanviMex.Core.Server
{
    /// <summary>
    /// Identity of the signed-in user, carried inside both MeDto and TokenDto.
    /// </summary>
    [DataContract]
    public sealed class UserDto
    {
        [DataMember(Name = "id")] public string Id { get; set; } = "";
        [DataMember(Name = "email")] public string Email { get; set; } = "";
        [DataMember(Name = "name")] public string Name { get; set; } = "";
    }

    /// <summary>
    /// One organisation the user belongs to, with their role, seat and read-only state; ToString
    /// returns Name, so anything showing the object as text shows the organisation's name.
    /// </summary>
    [DataContract]
    public sealed class OrganisationDto
    {
        [DataMember(Name = "id")] public string Id { get; set; } = "";
        [DataMember(Name = "name")] public string Name { get; set; } = "";
        [DataMember(Name = "role")] public string Role { get; set; } = "";
        [DataMember(Name = "hasSeat")] public bool HasSeat { get; set; }
        [DataMember(Name = "status")] public string Status { get; set; }
        [DataMember(Name = "readOnly")] public bool ReadOnly { get; set; }
        [DataMember(Name = "readOnlyReason")] public string ReadOnlyReason { get; set; }

        /// <summary>
        /// Issuing needs all three: not read-only, a seat, and one of three roles matched exactly.
        /// Role "issuer" with HasSeat true and ReadOnly false gives true; "Admin" with a capital, a
        /// null Role, or ReadOnly true with any role gives false.
        /// </summary>
        public bool CanIssue => !ReadOnly && HasSeat
            && (Role == "owner" || Role == "admin" || Role == "issuer");

        public override string ToString() => Name;
    }

    /// <summary>
    /// The user with every organisation membership; TokenDto carries the same pair, so a fresh
    /// sign-in already has them.
    /// </summary>
    [DataContract]
    public sealed class MeDto
    {
        [DataMember(Name = "user")] public UserDto User { get; set; } = new UserDto();
        [DataMember(Name = "organisations")] public List<OrganisationDto> Organisations { get; set; } = new List<OrganisationDto>();
    }

    /// <summary>
    /// Result of exchanging a sign-in code, as returned by BrowserSignIn.SignInAsync: the session
    /// token, its expiry kept as the string the server sent, the user and their organisations.
    /// </summary>
    [DataContract]
    public sealed class TokenDto
    {
        [DataMember(Name = "token")] public string Token { get; set; } = "";
        [DataMember(Name = "expiresAt")] public string ExpiresAt { get; set; } = "";
        [DataMember(Name = "user")] public UserDto User { get; set; } = new UserDto();
        [DataMember(Name = "organisations")] public List<OrganisationDto> Organisations { get; set; } = new List<OrganisationDto>();
    }

    [DataContract]
    public sealed class ProjectDto
    {
        [DataMember(Name = "id")] public string Id { get; set; } = "";
        [DataMember(Name = "number")] public string Number { get; set; } = "";
        [DataMember(Name = "name")] public string Name { get; set; } = "";

        /// <summary>
        /// Joins number and name with one space: Number "1042" and Name "Library" give "1042
        /// Library"; an empty Number leaves a leading space, and ToString returns the same text.
        /// </summary>
        public string Label => Number + " " + Name;
        public override string ToString() => Label;
    }

    /// <summary>
    /// One sheet at one revision recorded against an issue; the three members without an
    /// initialiser start null on objects built in code, the other strings empty.
    /// </summary>
    [DataContract]
    public sealed class IssuedSheetDto
    {
        [DataMember(Name = "status")] public string Status { get; set; }
        // Set once the server has completed or failed this issue. Absent while one is still in flight.
        [DataMember(Name = "serverIssueId")] public string ServerIssueId { get; set; }
        // The issue's Revit model — the name the model has on the LanviMex project list.
        [DataMember(Name = "modelCentralPath")] public string ModelCentralPath { get; set; }
        [DataMember(Name = "sheetNumber")] public string SheetNumber { get; set; } = "";
        [DataMember(Name = "revisionCode")] public string RevisionCode { get; set; } = "";
        [DataMember(Name = "revisionUniqueId")] public string RevisionUniqueId { get; set; } = "";
        [DataMember(Name = "issueId")] public string IssueId { get; set; } = "";
        [DataMember(Name = "issuedAt")] public string IssuedAt { get; set; } = "";
    }

    /// <summary>
    /// One file belonging to an issue: its name, size, SHA-256 text, an upload target and a
    /// Received flag.
    /// </summary>
    [DataContract]
    public sealed class IssueFileDto
    {
        [DataMember(Name = "fileName")] public string FileName { get; set; } = "";
        /// <summary>
        /// A long rather than an int, so sizes above 2,147,483,647 bytes still fit.
        /// </summary>
        [DataMember(Name = "bytes")] public long Bytes { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; } = "";
        // Present on first claim and when the server asks for a file again (received: false).
        [DataMember(Name = "uploadUrl")] public string UploadUrl { get; set; } = "";
        [DataMember(Name = "received")] public bool Received { get; set; }
    }

    /// <summary>
    /// The server's view of an issue during upload and after. IsFiled compares State by exact
    /// match, so "issued" or "pending_review" give true and every other state, including
    /// "complete", gives false.
    /// </summary>
    [DataContract]
    public sealed class IssueDto
    {
        [DataMember(Name = "id")] public string Id { get; set; } = "";
        // 'awaiting_upload' | 'uploading' | 'complete' | 'failed' | 'issued' | 'pending_review' | 'rejected'
        [DataMember(Name = "state")] public string State { get; set; } = "";
        [DataMember(Name = "files")] public List<IssueFileDto> Files { get; set; } = new List<IssueFileDto>();
        [DataMember(Name = "registerUrl")] public string RegisterUrl { get; set; }
        [DataMember(Name = "transmittal")] public TransmittalSentDto Transmittal { get; set; }
        // The files are with LanviMex; the transmittal is what failed, and is retried as its own request.
        [DataMember(Name = "transmittalError")] public string TransmittalError { get; set; }
        [DataMember(Name = "reviewRequired")] public bool ReviewRequired { get; set; }
        [DataMember(Name = "reviewUrl")] public string ReviewUrl { get; set; }
        // Held for client approval rather than sent.
        [DataMember(Name = "transmittalHeld")] public bool TransmittalHeld { get; set; }
        /// <summary>
        /// Nullable, so a response without this member reads as null rather than as zero reviewers
        /// notified.
        /// </summary>
        [DataMember(Name = "reviewersNotified")] public int? ReviewersNotified { get; set; }

        /// <summary>True once the issue holds files — both finished states carry them.</summary>
        public bool IsFiled => State == "issued" || State == "pending_review";
    }

    [DataContract]
    public sealed class PersonDto
    {
        [DataMember(Name = "name")] public string Name { get; set; } = "";
        [DataMember(Name = "email")] public string Email { get; set; } = "";
    }

    /// <summary>
    /// A reviewer's note on one sheet, keyed by sheet number.
    /// </summary>
    [DataContract]
    public sealed class SheetCommentDto
    {
        [DataMember(Name = "sheetNumber")] public string SheetNumber { get; set; } = "";
        [DataMember(Name = "comment")] public string Comment { get; set; } = "";
    }

    /// <summary>
    /// One review decision on a numbered submission; SheetComments and Reviewer are null whenever
    /// the JSON leaves them out, so check them before use.
    /// </summary>
    [DataContract]
    public sealed class ReviewDto
    {
        [DataMember(Name = "submission")] public int Submission { get; set; }
        // 'approved' | 'changes_requested' | 'decision_recorded'
        [DataMember(Name = "decision")] public string Decision { get; set; } = "";
        [DataMember(Name = "comment")] public string Comment { get; set; } = "";
        [DataMember(Name = "sheetComments")] public List<SheetCommentDto> SheetComments { get; set; }
        [DataMember(Name = "reviewer")] public PersonDto Reviewer { get; set; }
        [DataMember(Name = "decidedAt")] public string DecidedAt { get; set; } = "";
    }

    /// <summary>
    /// The revision an issue recorded: its unique id, description and date, the date kept as the
    /// server's string.
    /// </summary>
    [DataContract]
    public sealed class IssueRevisionDto
    {
        [DataMember(Name = "uniqueId")] public string UniqueId { get; set; } = "";
        [DataMember(Name = "description")] public string Description { get; set; } = "";
        [DataMember(Name = "date")] public string Date { get; set; } = "";
    }

    [DataContract]
    public sealed class IssueModelDto
    {
        [DataMember(Name = "title")] public string Title { get; set; } = "";
        [DataMember(Name = "path")] public string Path { get; set; } = "";
    }

    /// <summary>
    /// One sheet within an issue summary, with the revision code it was issued at.
    /// </summary>
    [DataContract]
    public sealed class IssueSheetDto
    {
        [DataMember(Name = "sheetNumber")] public string SheetNumber { get; set; } = "";
        [DataMember(Name = "sheetName")] public string SheetName { get; set; } = "";
        [DataMember(Name = "revisionCode")] public string RevisionCode { get; set; } = "";
    }

    // GET /v1/issues/{id} — the recorded issue. The files are already with LanviMex, so 'rejected'
    // means issue again, not "upload the files again".
    [DataContract]
    public sealed class IssueSummaryDto
    {
        [DataMember(Name = "id")] public string Id { get; set; } = "";
        [DataMember(Name = "clientIssueId")] public string ClientIssueId { get; set; } = "";
        // 'issued' | 'pending_review' | 'rejected' | 'superseded'
        [DataMember(Name = "state")] public string State { get; set; } = "";
        [DataMember(Name = "issueReason")] public string IssueReason { get; set; } = "";
        [DataMember(Name = "reviewRequired")] public bool ReviewRequired { get; set; }
        [DataMember(Name = "submission")] public int Submission { get; set; }
        [DataMember(Name = "revision")] public IssueRevisionDto Revision { get; set; } = new IssueRevisionDto();
        /// <summary>
        /// Model, SubmittedBy, DecidedBy, DecidedAt and LatestReview have no initialiser and may be
        /// null on any summary.
        /// </summary>
        [DataMember(Name = "model")] public IssueModelDto Model { get; set; }
        [DataMember(Name = "sheets")] public List<IssueSheetDto> Sheets { get; set; } = new List<IssueSheetDto>();
        [DataMember(Name = "submittedBy")] public PersonDto SubmittedBy { get; set; }
        [DataMember(Name = "decidedBy")] public PersonDto DecidedBy { get; set; }
        [DataMember(Name = "decidedAt")] public string DecidedAt { get; set; }
        // The decision in force: the client's for a submission group, the marker's on their own.
        [DataMember(Name = "latestReview")] public ReviewDto LatestReview { get; set; }
    }

    /// <summary>
    /// Organisation-wide settings; ReasonsForIssue keeps the reasons as plain strings in the order
    /// the server sent them.
    /// </summary>
    [DataContract]
    public sealed class SettingsDto
    {
        [DataMember(Name = "tradingName")] public string TradingName { get; set; } = "";
        [DataMember(Name = "reasonsForIssue")] public List<string> ReasonsForIssue { get; set; } = new List<string>();
        [DataMember(Name = "fileNameTemplate")] public string FileNameTemplate { get; set; } = "";
        [DataMember(Name = "transmittalNumberTemplate")] public string TransmittalNumberTemplate { get; set; } = "";
        // The organisation's defaults — each profile inherits any of these it leaves unset.
        [DataMember(Name = "exportDwg")] public bool ExportDwg { get; set; }
        [DataMember(Name = "dwgExportSetup")] public string DwgExportSetup { get; set; }
        [DataMember(Name = "reviewRequired")] public bool ReviewRequired { get; set; }
        [DataMember(Name = "requiredSheetFields")] public List<string> RequiredSheetFields { get; set; }
        [DataMember(Name = "sheetNumberPatterns")] public List<string> SheetNumberPatterns { get; set; }
        [DataMember(Name = "copyFolderTemplate")] public string CopyFolderTemplate { get; set; }
        [DataMember(Name = "copyByDefault")] public bool CopyByDefault { get; set; }
    }

    /// <summary>
    /// A saved issue profile: an id, the Name that ToString shows, and the choices it applies.
    /// </summary>
    [DataContract]
    public sealed class IssueProfileDto
    {
        [DataMember(Name = "id")] public string Id { get; set; } = "";
        [DataMember(Name = "name")] public string Name { get; set; } = "";
        [DataMember(Name = "choices")] public ProfileChoicesDto Choices { get; set; } = new ProfileChoicesDto();
        public override string ToString() => Name;
    }

    /// <summary>
    /// The choices one profile stores; the same type is read from IssueProfileDto and sent inside
    /// ProfileRequestDto.
    /// </summary>
    [DataContract]
    public sealed class ProfileChoicesDto
    {
        [DataMember(Name = "revisionDescription")] public string RevisionDescription { get; set; } = "";
        [DataMember(Name = "sheetSetName")] public string SheetSetName { get; set; }
        [DataMember(Name = "sheetNumbers")] public List<string> SheetNumbers { get; set; } = new List<string>();
        [DataMember(Name = "exportDwg")] public bool ExportDwg { get; set; }
        [DataMember(Name = "dwgExportSetup")] public string DwgExportSetup { get; set; }
        [DataMember(Name = "reasonForIssue")] public string ReasonForIssue { get; set; } = "";
        [DataMember(Name = "distributionListId")] public string DistributionListId { get; set; }
        // People from the address book, whose details are today's; the person an issue actually went to is
        // carried by the transmittal itself.
        [DataMember(Name = "contactIds")] public List<string> ContactIds { get; set; } = new List<string>();
        // People typed on the profile rather than saved as contacts.
        [DataMember(Name = "otherRecipients")] public List<ProfileRecipientDto> OtherRecipients { get; set; } = new List<ProfileRecipientDto>();
        [DataMember(Name = "copyToFolder")] public bool CopyToFolder { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; } = "";
        // Defaults on.
        [DataMember(Name = "includeDwg")] public bool IncludeDwg { get; set; } = true;
    }

    /// <summary>
    /// A recipient typed on a profile, kept by name, email and company with no contact id.
    /// </summary>
    [DataContract]
    public sealed class ProfileRecipientDto
    {
        [DataMember(Name = "name")] public string Name { get; set; } = "";
        [DataMember(Name = "email")] public string Email { get; set; } = "";
        [DataMember(Name = "company")] public string Company { get; set; } = "";
    }

    /// <summary>
    /// Request body for a profile: the same name and choices as IssueProfileDto, without the id.
    /// </summary>
    [DataContract]
    internal sealed class ProfileRequestDto
    {
        [DataMember(Name = "name")] public string Name { get; set; } = "";
        [DataMember(Name = "choices")] public ProfileChoicesDto Choices { get; set; } = new ProfileChoicesDto();
    }

    /// <summary>
    /// An address-book contact; Archived reads false when the member is absent.
    /// </summary>
    [DataContract]
    public sealed class ContactDto
    {
        [DataMember(Name = "id")] public string Id { get; set; } = "";
        [DataMember(Name = "name")] public string Name { get; set; } = "";
        [DataMember(Name = "email")] public string Email { get; set; } = "";
        [DataMember(Name = "company")] public string Company { get; set; } = "";
        [DataMember(Name = "role")] public string Role { get; set; } = "";
        [DataMember(Name = "archived")] public bool Archived { get; set; }
    }

    /// <summary>
    /// A named group of contacts held by id; DefaultForReason stays null when the server sends
    /// none.
    /// </summary>
    [DataContract]
    public sealed class DistributionListDto
    {
        [DataMember(Name = "id")] public string Id { get; set; } = "";
        [DataMember(Name = "name")] public string Name { get; set; } = "";
        [DataMember(Name = "contactIds")] public List<string> ContactIds { get; set; } = new List<string>();
        [DataMember(Name = "defaultForReason")] public string DefaultForReason { get; set; }
    }

    /// <summary>
    /// What the server reports for a sent transmittal: its id and number, a nullable recipient
    /// count so absence differs from zero, whether it had been sent before, and the addresses.
    /// </summary>
    [DataContract]
    public sealed class TransmittalSentDto
    {
        [DataMember(Name = "id")] public string Id { get; set; } = "";
        [DataMember(Name = "number")] public string Number { get; set; } = "";
        [DataMember(Name = "recipientCount")] public int? RecipientCount { get; set; }
        [DataMember(Name = "alreadySent")] public bool AlreadySent { get; set; }
        [DataMember(Name = "recipientEmails")] public List<string> RecipientEmails { get; set; }
    }

    /// <summary>
    /// The only member is omitted when null, so a CompleteRequest with no Transmittal serialises as
    /// {} rather than {"transmittal":null}.
    /// </summary>
    [DataContract]
    internal sealed class CompleteRequest
    {
        [DataMember(Name = "transmittal", EmitDefaultValue = false)] public TransmittalRequestDto Transmittal { get; set; }
    }

    /// <summary>
    /// IncludeDwg has no initialiser here and starts false, unlike ProfileChoicesDto.IncludeDwg, so
    /// copy the value across explicitly.
    /// </summary>
    [DataContract]
    internal sealed class TransmittalRequestDto
    {
        [DataMember(Name = "includeDwg")] public bool IncludeDwg { get; set; }
        [DataMember(Name = "message")] public string Message { get; set; } = "";
        [DataMember(Name = "recipients")] public List<RecipientDto> Recipients { get; set; } = new List<RecipientDto>();
    }

    /// <summary>
    /// Each member is left out of the JSON when null, so a recipient set by contact id alone
    /// serialises as {"contactId":"c1"}; empty strings are not null and are still written.
    /// </summary>
    [DataContract]
    internal sealed class RecipientDto
    {
        [DataMember(Name = "contactId", EmitDefaultValue = false)] public string ContactId { get; set; }
        [DataMember(Name = "name", EmitDefaultValue = false)] public string Name { get; set; }
        [DataMember(Name = "email", EmitDefaultValue = false)] public string Email { get; set; }
        [DataMember(Name = "company", EmitDefaultValue = false)] public string Company { get; set; }
    }

    /// <summary>
    /// Error body shaped {"error":{"code":...,"message":...}}; Error is null when the JSON has no
    /// error member.
    /// </summary>
    [DataContract]
    public sealed class ErrorEnvelopeDto
    {
        [DataMember(Name = "error")] public ErrorDto Error { get; set; }
    }

    [DataContract]
    public sealed class ErrorDto
    {
        [DataMember(Name = "code")] public string Code { get; set; } = "";
        [DataMember(Name = "message")] public string Message { get; set; } = "";
    }
}
