using Autodesk.Revit.DB;

namespace LanviMex.Revit;

/// <summary>
/// One named transaction around a piece of work, so that every edit the add-in makes is undone as a
/// whole when any part of it fails.
/// </summary>
public static class RevitTransactions
{
    public static void Run(Document doc, string name, Action work) =>
        Run(doc, name, () => { work(); return true; });

    /// <summary>
    /// Committed when the work returns; rolled back, with the work's exception rethrown, when it
    /// throws. Inside a started transaction group this is one step of that group.
    /// </summary>
    public static T Run<T>(Document doc, string name, Func<T> work)
    {
        using var transaction = new Transaction(doc, name);
        transaction.Start();
        T result;
        try
        {
            result = work();
        }
        catch
        {
            if (transaction.GetStatus() == TransactionStatus.Started)
                transaction.RollBack();
            throw;
        }
        // Revit may decline to commit (a failure it could not resolve); the caller must then not
        // carry on as if the change were made.
        var status = transaction.Commit();
        if (status != TransactionStatus.Committed)
            throw new InvalidOperationException("Revit did not keep \"" + name + "\" (" + status + ").");
        return result;
    }
}
