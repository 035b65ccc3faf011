using System;
using System.Collections.Generic;

namespace LanviMex.Core.Issues
{
    /// <summary>Where a finished issue is filed.</summary>
    public interface IIssueSink
    {
        /// <summary>Files the staged packet and returns the folder, or the link, it now lives at.</summary>
        string Publish(IssueManifest manifest, string stagingFolder);
    }

    /// <summary>The record of sheets already issued, read before issuing again.</summary>
    public interface IIssueHistory
    {
        IReadOnlyList<IssuedSheetRecord> ForProject(string projectKey);
    }

    /// <summary>A place the wizard can send an issue to: a local folder or a server project.</summary>
    public interface IIssueDestination : IIssueSink, IIssueHistory
    {
        string Description { get; }
        /// <summary>The server project the model is bound to by issuing here, or null for a local folder.</summary>
        ProjectBinding Binding { get; }
        /// <summary>Whether Publish hands back a web address rather than a folder.</summary>
        bool ResultIsLink { get; }
    }

    /// <summary>Carries out a plan against the model, filing the result with a destination.</summary>
    public interface IIssueExecutor
    {
        IssueResult Execute(IssuePlan plan, IIssueDestination destination, Action<IssueProgress> progress);
    }
}
