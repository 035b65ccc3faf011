/*
 * An issue's current stage and its done-of-total counts; Fraction is zero while Total is zero.
 */
namespace LanviMex.Core.Issues
{
    public sealed class IssueProgress
    {
        public string Stage { get; set; } = "";
        public int Done { get; set; }
        public int Total { get; set; }
        public double Fraction => Total > 0 ? (double)Done / Total : 0;
    }
}
