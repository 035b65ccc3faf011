/*
 * Checks that LocalOutbox and the issue manifest record an issue once. Publish files an issue
 * under a project folder, writes issue.json beside the PDFs and adds one index row per sheet.
 * Publishing the same issue again reuses its folder, and a failed publish leaves no folder or row
 * behind. ToJson writes the schema version, keeps notes text intact, writes dwg as null when a
 * sheet has none and caps both the warning count and the message length.
 */
using System.Text.Json;
using LanviMex.Core.Issues;
using Xunit;

namespace LanviMex.Tests;

public class OutboxAndManifestTests
{
    [Fact]
    public void Outbox_files_each_issue_once_and_indexes_its_sheets_by_project()
    {
        using var temp = new TempDir();
        var outbox = new LocalOutbox(temp.Path("out"));
        var manifest = Files.Manifest(temp.Path("staging"), "A-101", "A-102");

        var folder = outbox.Publish(manifest, temp.Path("staging"));
        // As these assertions show, the Files.Manifest issue is filed under out/1042 in a folder
        // whose name ends with its reason, "For tender".
        Assert.StartsWith(temp.Path("out", "1042"), folder);
        Assert.EndsWith("For tender", folder);
        Assert.True(File.Exists(Path.Combine(folder, "A-102.pdf")));
        Assert.StartsWith("{", File.ReadAllText(Path.Combine(folder, "issue.json")));

        // Publishing the same issue again files nothing new.
        Assert.Equal(folder, outbox.Publish(manifest, temp.Path("staging")));
        var records = outbox.ForProject("1042");
        // ForProject returns one row per sheet, in sheet order, each carrying the issue's id.
        Assert.Equal(new[] { "A-101", "A-102" }, records.Select(r => r.SheetNumber));
        Assert.All(records, r => Assert.Equal(manifest.IssueId, r.IssueId));
        Assert.Empty(outbox.ForProject("other"));

        // A missing export leaves neither a folder nor an index row behind.
        var broken = Files.Manifest(temp.Path("staging2"), "A-103");
        File.Delete(Path.Combine(temp.Path("staging2"), "A-103.pdf"));
        Assert.Throws<FileNotFoundException>(() => outbox.Publish(broken, temp.Path("staging2")));
        // Only the first issue's folder exists, so the failed publish created none.
        Assert.Single(Directory.GetDirectories(temp.Path("out", "1042")));
        Assert.Equal(2, outbox.ForProject("1042").Count);
        // The index file holds the two sheet rows plus one other line, so the failed publish added
        // no row.
        Assert.Equal(3, File.ReadAllLines(temp.Path("out", LocalOutbox.IndexFileName)).Length);
    }

    [Fact]
    public void Manifest_json_records_the_issue_and_bounds_its_warnings()
    {
        var manifest = new IssueManifest { IssueId = "abc", IssueReason = "For tender", Notes = "Line 1\n\"quoted\"" };
        manifest.Sheets.Add(new ManifestSheet { SheetNumber = "A-101", PdfFileName = "A-101.pdf", PdfSha256 = "00", PdfBytes = 5 });
        manifest.Sheets.Add(new ManifestSheet { SheetNumber = "A-102", PdfFileName = "A-102.pdf", DwgFileName = "A-102.dwg", DwgSha256 = "11", DwgBytes = 7 });
        // There are 60 warnings, each with a 1200-character message, which is more than both caps
        // allow.
        for (var i = 0; i < 60; i++)
            manifest.Warnings.Add(new CheckResult(CheckSeverity.Warning, "w" + i, new string('x', 1200), new[] { "A-101" }));

        var json = manifest.ToJson();
        var root = JsonDocument.Parse(json).RootElement;

        // IssueCopy finds an issue's own folder by this exact text.
        Assert.Contains("\"issueId\": \"abc\"", json);
        Assert.Equal(IssueManifest.SchemaVersion, root.GetProperty("schemaVersion").GetInt32());
        Assert.Equal("Line 1\n\"quoted\"", root.GetProperty("notes").GetString());
        Assert.Equal(50, root.GetProperty("warnings").GetArrayLength());
        // The 1200-character message is cut to 1000 characters.
        Assert.Equal(1000, root.GetProperty("warnings")[0].GetProperty("message").GetString()!.Length);
        var sheets = root.GetProperty("sheets");
        // A sheet without a DWG writes dwg as a JSON null, not as a missing property.
        Assert.Equal(JsonValueKind.Null, sheets[0].GetProperty("dwg").ValueKind);
        Assert.Equal(7, sheets[1].GetProperty("dwg").GetProperty("bytes").GetInt64());
        // PDF and DWG details are written as nested objects, each with its own byte count.
        Assert.Equal(5, sheets[0].GetProperty("pdf").GetProperty("bytes").GetInt64());
    }
}
