/*
 * Drives the job management page over HTTP against a server process started fresh for each test,
 * with its own farm store file whose path both processes get from SPFARM_STORE. The constructor
 * picks a free loopback port, launches the server and polls until the page loads, keeping its HTML
 * in `html`. Post rebuilds the form from that HTML, applies the changes and replaces `html` with
 * the response, so each call builds on the page the previous call returned. Jobs reads the store
 * directly to check what was saved. Because the environment variable is process-wide, the xUnit
 * collection keeps these tests from running alongside the other store tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Administration;
using Xunit;

// Jobs 10 to 15: ManageJobs.aspx and its script dialog, served by stubs/web/serve under Mono and
// driven over HTTP by posting the page's own form fields back, as a browser does.
[Collection("farm store")]
public class ManageJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own store path.
    /// </summary>
    private readonly string store = Path.Combine(Path.GetTempPath(), "farm-" + Guid.NewGuid() + ".xml");
    private readonly Process server;
    private readonly int port;
    private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
    private string html;
    /// <summary>
    /// Skips the one line break HTML allows after the opening tag; the lazy group with Singleline
    /// stops at the first closing tag.
    /// </summary>
    private const string Textarea = "<textarea[^>]*>\r?\n?(.*?)</textarea>";

    public ManageJobsTests()
    {
        // Set in this process too, so Jobs() reads the store the server writes.
        Environment.SetEnvironmentVariable("SPFARM_STORE", store);
        // Port 0 lets the OS choose a free port; the listener is stopped at once so the server can
        // bind it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
        ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(root, "stubs/web/serve") + " " + port) { RedirectStandardOutput = true };
        start.Environment["SPFARM_STORE"] = store;
        server = Process.Start(start);
        http.BaseAddress = new Uri("http://127.0.0.1:" + port + "/");
        // Retries every 500 ms. The `when` filter lets the exception escape once three minutes
        // pass or the server has exited, so a failed start fails the test instead of looping.
        for (DateTime until = DateTime.Now.AddMinutes(3); ; System.Threading.Thread.Sleep(500))
        {
            // The first successful GET also keeps the initial page, which the first test inspects.
            try { html = http.GetStringAsync("ManageJobs.aspx").Result; break; }
            catch (AggregateException) when (DateTime.Now < until && !server.HasExited) { }
        }
    }

    public void Dispose()
    {
        // Kills the whole process tree, both bash and anything it started.
        server.Kill(true);
        server.WaitForExit();
        // Deletes, recursively, the site folder named after this test's port.
        Directory.Delete(Path.Combine(Path.GetTempPath(), "sppowershell-site-" + port), true);
        Environment.SetEnvironmentVariable("SPFARM_STORE", null);
        File.Delete(store);
    }

    private static List<SPJobDefinition> Jobs()
    {
        return SPFarm.Local.Services.GetValue<SPTimerService>().JobDefinitions.ToList();
    }

    /// <summary>
    /// A failed match has empty groups, so a missing field yields an empty string.
    /// </summary>
    private string Field(string pattern)
    {
        return WebUtility.HtmlDecode(Regex.Match(html, pattern, RegexOptions.Singleline).Groups[1].Value);
    }

    /// <summary>Posts the form back as a browser does: its fields, with the changes given.</summary>
    private void Post(string page, params (string Name, string Value)[] changes)
    {
        // Order matters: inputs, then selects, then textareas, then the caller's changes, and
        // later writes replace earlier keys.
        Dictionary<string, string> form = new Dictionary<string, string>();
        foreach (Match input in Regex.Matches(html, "<input ([^>]*)>"))
        {
            string a = input.Groups[1].Value;
            string type = Regex.Match(a, "type=\"(\\w+)\"").Groups[1].Value;
            // Only the clicked button is posted, so the caller adds it. Unchecked boxes are left
            // out, as in a browser, and a checked box with no value posts "on".
            if (type == "submit" || (type == "checkbox" && !a.Contains("checked"))) continue;
            Match value = Regex.Match(a, "value=\"([^\"]*)\"");
            // This also carries hidden fields such as ASP.NET's view state back to the server.
            form[Regex.Match(a, "name=\"([^\"]*)\"").Groups[1].Value] = value.Success ? WebUtility.HtmlDecode(value.Groups[1].Value) : "on";
        }
        foreach (Match select in Regex.Matches(html, "<select name=\"(\\w+)\".*?</select>", RegexOptions.Singleline))
        {
            Match option = Regex.Match(select.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
            // Uses the option marked selected, else the first option, as a browser does for a
            // single select.
            form[select.Groups[1].Value] = (option.Success ? option : Regex.Match(select.Value, "<option value=\"([^\"]*)\"")).Groups[1].Value;
        }
        foreach (Match area in Regex.Matches(html, "<textarea[^>]*name=\"(\\w+)\"[^>]*>\r?\n?(.*?)</textarea>", RegexOptions.Singleline))
            form[area.Groups[1].Value] = WebUtility.HtmlDecode(area.Groups[2].Value);
        foreach (var change in changes)
        {
            // A null value drops the field, e.g. cbActived at 196 posts the box unchecked.
            if (change.Value == null) form.Remove(change.Name);
            else form[change.Name] = change.Value;
        }
        HttpResponseMessage response = http.PostAsync(page, new FormUrlEncodedContent(form)).Result;
        html = response.Content.ReadAsStringAsync().Result;
        // An error response fails with its body as the message.
        Assert.True(response.IsSuccessStatusCode, html);
    }

    private void Add(string name)
    {
        // Fills in the name, the active box, the local server and the Add button.
        Post("ManageJobs.aspx", ("dpdTimerjobs", Guid.Empty.ToString()), ("JobName", name), ("cbActived", "on"),
            ("dpdServer", SPServer.Local.Id.ToString()), ("btnAddOrUpdate", "Add"));
    }

    [Fact]
    public void AddingAJobStoresItWithTheTemplateAndASecondJobWithItsNameIsRefused()
    {
        Assert.Matches("<option selected=\"selected\" value=\"0{8}-0{4}-0{4}-0{4}-0{12}\">&lt;new&gt;</option>", html);
        Assert.Contains(">" + Environment.MachineName + "</option>", html);
        Assert.Contains("Daily:", html);
        Assert.Matches("name=\"cbRunAsJob\" checked", html);

        Add("Nightly cleanup");

        SPJobDefinition job = Assert.Single(Jobs());
        Assert.Equal("Nightly cleanup", job.Name);
        Assert.StartsWith("<# PowerShell Job created by", (string)job.Properties["PSScript"]);
        Assert.False(job.IsDisabled);
        Assert.Equal(SPServer.Local, job.Server);
        Assert.Equal(SPJobLockType.Job, job.LockType);
        Assert.Contains("<option selected=\"selected\" value=\"" + job.Id + "\">Nightly cleanup</option>", html);

        // Naming the dropdown in __EVENTTARGET makes the postback look like its auto-postback
        // change event.
        Post("ManageJobs.aspx", ("__EVENTTARGET", "dpdTimerjobs"), ("dpdTimerjobs", Guid.Empty.ToString()));
        Add("Nightly cleanup");

        // The validator must be rendered visible, not merely present, and the store must still
        // hold one job.
        string validator = Regex.Match(html, "<span id=\"JobNameValidator\"[^>]*>[^<]*</span>").Value;
        Assert.Contains("used by another job", validator);
        Assert.DoesNotContain("display:none", validator);
        Assert.DoesNotContain("hidden", validator);
        Assert.Single(Jobs());
    }

    [Fact]
    public void AJobIsSelectedEditedInTheDialogDisabledRenamedAndDeleted()
    {
        Add("Weekly report");
        Guid id = Jobs().Single().Id;
        // ASP.NET raises a change only when the posted value differs from the last one, so
        // selecting away first makes the next postback load the job's fields.
        Post("ManageJobs.aspx", ("__EVENTTARGET", "dpdTimerjobs"), ("dpdTimerjobs", Guid.Empty.ToString()));
        Post("ManageJobs.aspx", ("__EVENTTARGET", "dpdTimerjobs"), ("dpdTimerjobs", id.ToString()));
        // The pattern expects value to come before name in the input.
        Assert.Equal("Weekly report", Field("<input[^>]*value=\"([^\"]*)\"[^>]*name=\"JobName\""));
        Assert.StartsWith("<# PowerShell Job created by", Field(Textarea));

        // The Edit button's script opens the dialog for the selected job.
        string dialog = Field("window.location.href = '([^']*)'");
        Assert.Equal("EditScript.aspx?JobId=" + id, dialog);
        // Fetches the dialog so `html` holds its own form before Save is posted.
        html = http.GetStringAsync(dialog).Result;
        Assert.StartsWith("<# PowerShell Job created by", Field(Textarea));
        Post(dialog, ("txtScript", "Get-Date\r\n'report done'"), ("btnSave", "Save"));
        // After saving, the response is the job list page again.
        Assert.Contains("PowerShell Timer Jobs", html);
        Assert.Equal("Get-Date\r\n'report done'", Jobs().Single().Properties["PSScript"]);

        Post("ManageJobs.aspx", ("__EVENTTARGET", "dpdTimerjobs"), ("dpdTimerjobs", id.ToString()));
        Assert.Equal("Get-Date\r\n'report done'", Field(Textarea));
        // Update keeps the same Id and only flips the job to disabled.
        Post("ManageJobs.aspx", ("cbActived", null), ("dpdServer", SPServer.Local.Id.ToString()), ("btnAddOrUpdate", "Update"));
        SPJobDefinition job = Jobs().Single();
        Assert.Equal(id, job.Id);
        Assert.True(job.IsDisabled);

        // The same name with another lock type: a new job with the old script replaces the old one.
        Post("ManageJobs.aspx", ("cbRunAsJob", null), ("dpdServer", SPServer.Local.Id.ToString()), ("btnAddOrUpdate", "Update"));
        job = Jobs().Single();
        Assert.NotEqual(id, job.Id);
        Assert.Equal(SPJobLockType.None, job.LockType);
        Assert.Equal("Get-Date\r\n'report done'", job.Properties["PSScript"]);
        id = job.Id;

        // A rename also creates a new job, carrying the script over.
        Post("ManageJobs.aspx", ("JobName", "Monthly report"), ("cbActived", "on"), ("btnAddOrUpdate", "Update"));
        job = Jobs().Single();
        Assert.NotEqual(id, job.Id);
        Assert.Equal("Monthly report", job.Name);
        Assert.Equal("Get-Date\r\n'report done'", job.Properties["PSScript"]);

        Post("ManageJobs.aspx", ("btnDelete", "Delete"));
        Assert.Empty(Jobs());
        // After the deletion, no option ending in "report" remains in the dropdown.
        Assert.DoesNotContain("report</option>", html);
    }
}
