/*
 * Marks where an issue stands: not yet begun, under way, or ended in success or failure.
 */
namespace LanviMex.Core.Wizard
{
    public enum IssueState
    {
        NotStarted,
        Running,
        Succeeded,
        Failed
    }
}
