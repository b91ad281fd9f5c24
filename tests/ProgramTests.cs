/*
 * Runs the real program end to end against the stub company file and checks what it prints and
 * what it saves. Run copies the built assemblies into a new temp folder and writes the sample
 * company file and an app.config built from default settings plus each test's overrides. It then
 * starts the program through dotnet, reads its output, and loads the company file back before
 * deleting the folder. Each test calls Run once, so tests share nothing but the constant sample
 * data. Where nothing should be saved, a test compares the file with CompanyXml.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// Starts the built program as a user does, with its own app.config and company file in a temp
/// folder. Standard input is redirected, so the final Console.ReadKey throws after the work is
/// done: the tests read the output and the company file, not the exit code.
/// </summary>
public class ProgramTests
{
    const string CompanyXml = @"<Company><User Name=""manager"" Password=""secret"" />
<Order DocEntry=""7""><Line LineNum=""0"" /><Line LineNum=""1""><Batch BatchNumber=""B1"" Quantity=""1"" /></Line></Order>
<PickList AbsEntry=""9""><Line LineNumber=""0"" /><Line LineNumber=""1""><Batch BatchNumber=""B1"" Quantity=""1"" />
<Bin BinAbsEntry=""3"" Quantity=""1"" SerialAndBatchNumbersBaseLine=""0"" /></Line></PickList></Company>";

    // [2] quantity, [3] batch, [5] bin, [6] order, [7] pick list line, [8] order line: an existing
    // batch and bin, a new batch in a new bin on the same lines, and a first batch and bin on empty lines.
    static string Picked(int order) =>
        $"I1;A;4;B1;X;3;{order};1;1|I1;A;2.5;B2;X;4;{order};1;1|I2;A;1;B3;X;5;{order};0;0|";

    /// <summary>
    /// A null override value removes that key, because null-valued settings are filtered out before
    /// the config is written.
    /// </summary>
    static (string Output, XElement Company) Run(Dictionary<string, string> overrides = null)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Only files whose names start with these prefixes are copied, which is enough for the
        // program to start from the temp folder.
        foreach (var file in Directory.GetFiles(System.AppContext.BaseDirectory)
                     .Where(f => new[] { "PicklistUpdate.", "SAPbobsCOM.", "System." }.Any(Path.GetFileName(f).StartsWith)))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(dir, "Company.xml"), CompanyXml);

        // ServerName is the temp folder and DatabaseName is "Company", so the stub resolves the
        // company file as dir/Company.xml.
        var settings = new Dictionary<string, string>
        {
            ["ServerType"] = "HANA", ["ServerName"] = dir, ["DatabaseName"] = "Company",
            ["DatabaseUserName"] = "db", ["DatabasePassword"] = "db", ["SapUserName"] = "manager",
            ["SapPassword"] = "secret", ["Picklist"] = "9", ["picked"] = Picked(7),
        };
        foreach (var (key, value) in overrides ?? new()) settings[key] = value;
        new XElement("configuration", new XElement("appSettings", settings.Where(s => s.Value != null)
                .Select(s => new XElement("add", new XAttribute("key", s.Key), new XAttribute("value", s.Value)))))
            .Save(Path.Combine(dir, "PicklistUpdate.dll.config"));

        var start = new ProcessStartInfo("dotnet", "PicklistUpdate.dll")
        {
            WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEnd();
        // Standard error is read to the end and thrown away.
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        // The company file is read before the folder is deleted; the exit code is never checked.
        var company = XElement.Load(Path.Combine(dir, "Company.xml"));
        Directory.Delete(dir, true);
        return (output, company);
    }

    /// <summary>
    /// Joins each child's attribute values with commas and the children with spaces.
    /// SetAttributeValue keeps existing attributes in place and appends new ones, so the existing
    /// bin 3 with its quantity changed to 4 reads "3,4,0".
    /// </summary>
    static string Allocations(XElement line) =>
        string.Join(" ", line.Elements().Select(e => string.Join(",", e.Attributes().Select(a => a.Value))));

    /// <summary>
    /// A wrong password fails in the stub's Connect with -2. Lowercase "hana" is rejected even
    /// though the default "HANA" passes.
    /// </summary>
    [Theory]
    [InlineData("SapPassword", "wrong", "Error:  Connection to company failed: -2 Wrong user name or password")]
    [InlineData("ServerType", "hana", "Error: Invalid ServerType 'hana' in app.config")]
    public void Connect_FailureStopsBeforeAnyDocument(string key, string value, string error)
    {
        var (output, company) = Run(new() { [key] = value });

        Assert.Contains(error, output);
        Assert.DoesNotContain("Setting allocations", output);
        // An unchanged file shows that nothing was saved.
        Assert.True(XNode.DeepEquals(XElement.Parse(CompanyXml), company));
    }

    [Fact]
    public void Check_MissingPicklistStopsBeforeTheOrder()
    {
        var (output, company) = Run(new() { ["Picklist"] = null });

        Assert.Contains(" Connection to company successful.", output);
        Assert.Contains("Error: Picklist number must be set in app.config", output);
        Assert.DoesNotContain("Setting allocations", output);
        Assert.True(XNode.DeepEquals(XElement.Parse(CompanyXml), company));
    }

    [Fact]
    public void Order_SetsExistingBatchesAndAddsNewOnes()
    {
        var (output, company) = Run();

        Assert.Contains("BaseDoc allocation (B2)", output);
        Assert.DoesNotContain("ERROR", output);
        var lines = company.Element("Order").Elements("Line").ToList();
        Assert.Equal("B3,1", Allocations(lines[0]));
        Assert.Equal("B1,4 B2,2.5", Allocations(lines[1]));
    }

    [Fact]
    public void PickList_SetsBatchesAndBinsAndKeepsTheLinesOtherBins()
    {
        var (output, company) = Run();

        Assert.Contains("PickList allocation (B2)", output);
        Assert.DoesNotContain("ERROR", output);
        var lines = company.Element("PickList").Elements("Line").ToList();
        Assert.Equal("B3,1 5,0,1", Allocations(lines[0]));
        // B1 and bin 3 are updated in place to 4, and B2 and bin 4 are appended after them.
        Assert.Equal("B1,4 B2,2.5 3,4,0 4,1,2.5", Allocations(lines[1]));
    }

    /// <summary>
    /// Order 99 and pick list 99 do not exist, so that object's Update fails in the stub with -3.
    /// The other object must still be saved with batch B2.
    /// </summary>
    [Theory]
    [InlineData("9", 99, "ERROR: -3 No Order is loaded", "PickList")]
    [InlineData("99", 7, "ERROR: -3 No PickList is loaded", "Order")]
    public void FailedSave_IsPrintedAndThePickListStepStillRuns(string picklist, int order, string error, string saved)
    {
        var (output, company) = Run(new() { ["Picklist"] = picklist, ["picked"] = Picked(order) });

        Assert.Contains(error, output);
        Assert.Contains("PickList allocation total", output);
        Assert.Contains(company.Element(saved).Descendants("Batch"), b => (string)b.Attribute("BatchNumber") == "B2");
    }
}
