/*
 * Checks file-name templates, copy-folder validation and token filling, and how an issue is copied
 * out. FileNameTemplate turns brace tokens into sheet values and rejects templates it cannot parse
 * or render. IssueCopy.Problem returns null for a usable folder and a message otherwise, and
 * Resolve fills a folder template with sanitized values. The last test follows a kept copy from
 * Retain through CopyKept and Copy, and checks that no copy lands on another issue's folder.
 */
using LanviMex.Core.Issues;
using LanviMex.Core.Naming;
using Xunit;

namespace LanviMex.Tests;

public class NamingAndCopyTests
{
    [Fact]
    public void File_name_template_renders_tokens_and_refuses_bad_ones()
    {
        var values = new SheetNameValues { SheetNumber = "A-101", SheetName = "Plan/Section", Rev = "B", ProjectNumber = "1042" };
        // Token names match in any case and spaces inside the braces are ignored, so
        // "{projectnumber}" gives 1042; the "/" in "Plan/Section" becomes "_".
        Assert.Equal("1042 A-101-Plan_Section[B]", FileNameTemplate.Parse("{projectnumber} {SheetNumber}-{ SheetName }[{Rev}]").Render(values));
        // A doubled brace renders as a literal brace instead of starting a token.
        Assert.Equal("{Rev} A-101", FileNameTemplate.Parse("{{Rev}} {SheetNumber}").Render(values));

        // An unclosed brace, a stray closing brace, the unknown token Level and a blank template
        // are all rejected in Parse, before any render.
        Assert.Throws<FormatException>(() => FileNameTemplate.Parse("{SheetNumber"));
        Assert.Throws<FormatException>(() => FileNameTemplate.Parse("A}"));
        Assert.Throws<FormatException>(() => FileNameTemplate.Parse("{Level}"));
        Assert.Throws<FormatException>(() => FileNameTemplate.Parse("  "));
        // Nothing but dots and spaces is no name at all.
        Assert.Throws<FormatException>(() => FileNameTemplate.Parse(" {Rev}. ").Render(new SheetNameValues { Rev = "." }));
    }

    [Fact]
    public void Copy_folder_problems_are_named()
    {
        // Two dots inside a segment name are accepted; only a whole ".." segment is refused, as
        // the later check shows.
        Assert.Null(IssueCopy.Problem(@"\\srv\Projects\1042 v1..final"));
        Assert.Null(IssueCopy.Problem(@"P:\Issues"));
        Assert.Equal("Enter the folder to copy the issue to.", IssueCopy.Problem(null!));
        Assert.Contains("device path", IssueCopy.Problem(@"\\?\C:\x"));
        Assert.Contains("network path", IssueCopy.Problem("relative/path"));
        // A drive letter with no separator counts as relative, not as a rooted path.
        Assert.Contains("network path", IssueCopy.Problem("P:"));
        Assert.Contains("can't contain /", IssueCopy.Problem(@"P:\a|b"));
        Assert.Equal("The folder still has a token in it: {Phase}.", IssueCopy.Problem(@"P:\{Phase}\x"));
        Assert.Contains("\"..\"", IssueCopy.Problem(@"P:\a\..\b"));
        Assert.Contains("too long", IssueCopy.Problem(@"P:\" + new string('a', 200)));
    }

    [Fact]
    public void Copy_folder_template_resolves_with_safe_values()
    {
        var folder = IssueCopy.Resolve(@" \\srv\{PROJECTNUMBER} {ProjectName}\{Date} {Reason} ", "1042", "Depot {Date} $1",
            "For review/comment", new DateTime(2026, 3, 4));
        // The template is trimmed and token names match in any case. Inserted values are not
        // expanded again: the braces of "{Date}" in the project name become "-", and "$1" stays
        // literal. The "/" in the reason becomes "-", and the date renders as 2026-03-04.
        Assert.Equal(@"\\srv\1042 Depot -Date- $1\2026-03-04 For review-comment", folder);
        Assert.Null(IssueCopy.Problem(folder));
    }

    [Fact]
    public void Kept_copy_is_moved_once_the_folder_can_be_reached_and_never_over_another_issue()
    {
        using var temp = new TempDir();
        var manifest = Files.Manifest(temp.Path("staging"), "A-101");
        // Retain stores the staged files in a folder under "kept" named by the issue's IssueId.
        var kept = IssueCopy.Retain(manifest, temp.Path("staging"), temp.Path("kept"));
        Assert.Equal(manifest.IssueId, Path.GetFileName(kept));

        // The target already holds another issue, so this one goes beside it.
        var target = temp.Path("share", "Issue");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "issue.json"), "{\n  \"issueId\": \"other\"\n}");
        // The target's issue.json names a different issue, so CopyKept picks target + " (2)" and
        // then removes the kept folder.
        var copied = IssueCopy.CopyKept(kept, target);
        Assert.Equal(target + " (2)", copied);
        Assert.True(File.Exists(Path.Combine(copied, "A-101.pdf")));
        Assert.False(Directory.Exists(kept));

        // Copying the same issue again reuses its own folder.
        Assert.Equal(copied, IssueCopy.Copy(manifest, temp.Path("staging"), target));
        // The kept folder was removed by the first CopyKept, so a second call finds nothing to
        // copy.
        Assert.Throws<FileNotFoundException>(() => IssueCopy.CopyKept(kept, target));

        File.Delete(Path.Combine(temp.Path("staging"), "A-101.pdf"));
        // With a staged PDF missing, Copy fails before creating the target folder.
        Assert.Throws<FileNotFoundException>(() => IssueCopy.Copy(manifest, temp.Path("staging"), temp.Path("share", "New")));
        Assert.False(Directory.Exists(temp.Path("share", "New")));
    }
}
