using System.Collections.Generic;

namespace LanviMex.Core.Issues
{
    /// <summary>The transmittal that goes with an issue to a server project.</summary>
    public sealed class TransmittalRequest
    {
        public string Message { get; set; } = "";
        public bool IncludeDwg { get; set; }
        public List<IssueRecipient> Recipients { get; set; } = new List<IssueRecipient>();
    }

    /// <summary>One person a transmittal goes to: a contact by id, or someone typed in.</summary>
    public sealed class IssueRecipient
    {
        public string ContactId { get; set; }
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
        public string Company { get; set; } = "";
    }

    /// <summary>What the server said about a transmittal.</summary>
    public sealed class TransmittalOutcome
    {
        /// <summary>Kept back until a reviewer approves the issue.</summary>
        public bool Held { get; set; }
        /// <summary>The server reported a transmittal: it was neither held nor failed.</summary>
        public bool Sent => !Held && Error == null;
        /// <summary>It had gone on an earlier attempt at the same issue.</summary>
        public bool AlreadySent { get; set; }
        public string Number { get; set; }
        public int? RecipientCount { get; set; }
        /// <summary>Recipients an earlier send did not include, as "Name (email)".</summary>
        public List<string> NotSentTo { get; set; } = new List<string>();
        public string Error { get; set; }
    }

    public enum CheckSeverity
    {
        /// <summary>Shown, and recorded in the manifest, but the issue goes ahead.</summary>
        Warning,
        /// <summary>Stops the issue.</summary>
        Block
    }
}
