/*
 * Runs a PowerShell job through FarmHost.Main's timer command and checks the single history item
 * it writes. Each test points SPFARM_STORE at its own temporary file and removes it afterwards.
 * The collection keeps these tests from running alongside the page tests, which set the same
 * variable. Run builds the job, runs it by name, requires exit code 0 and returns the history
 * list's only item from the first site of the administration web application.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using obrero.SharePoint2010.SPPowerShellTimerJob;
using Xunit;

// Job 16: a job stored through 002's classes, loaded back from the farm store and run as
// FarmHost's timer runs it, leaves one history item.
[Collection("farm store")]
public class TimerJobTests : IDisposable
{
    /// <summary>
    /// Title of the history list that Run reads.
    /// </summary>
    public const string HistoryList = "MelbeTecS SharePoint PowerShell TimerJob History";
    private readonly string store = Path.Combine(Path.GetTempPath(), "farm-" + Guid.NewGuid() + ".xml");

    public TimerJobTests() { Environment.SetEnvironmentVariable("SPFARM_STORE", store); }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SPFARM_STORE", null);
        File.Delete(store);
    }

    private static SPListItem Run(string name, string script)
    {
        SPService timer = SPFarm.Local.Services.GetValue<SPTimerService>();
        SPPowerShellJobDefinition job = new SPPowerShellJobDefinition(name, timer, SPServer.Local, SPJobLockType.Job);
        job.PowerShellScript = script;
        // The job is found by name, so the name given to the definition must match the argument.
        Assert.Equal(0, FarmHost.Main(new[] { "timer", name }));
        using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
            return Assert.Single(site.RootWeb.Lists.TryGetList(HistoryList).Items);
    }

    [Fact]
    public void AScriptsOutputHostLinesAndStreamRecordsBecomeTheResultText()
    {
        SPListItem item = Run("Report job", "'plain output'\nWrite-Host 'host line'\nWrite-Warning 'careful'\nWrite-Error 'not fatal'\n'after the error'");

        string text = (string)item["ResultText"];
        // The item's text starts with the error record even though the script's first line is
        // plain output.
        Assert.StartsWith("ERROR: ", text);
        Assert.Contains("plain output", text);
        Assert.Contains("after the error", text);
        // The host line must appear exactly once, not doubled.
        Assert.Single(text.Split('\n'), l => l.TrimEnd() == "host line");
        Assert.Contains("WARNING: careful", text);
        Assert.Contains("ERROR: not fatal", text);
        // A non-terminating Write-Error still leaves ErrorOccured "false".
        Assert.Equal("false", item["ErrorOccured"]);
        Assert.Equal("Report job", item["Title"]);
        Assert.Equal(Environment.MachineName, item["ServerName"]);
        Assert.True(DateTime.Parse((string)item["EndTime"]) >= DateTime.Parse((string)item["StartTime"]));
    }

    [Fact]
    public void AScriptThatThrowsGivesAnItemWithTheMessage()
    {
        SPListItem item = Run("Failing job", "'before'\nthrow 'the disk is full'");

        Assert.Equal("true", item["ErrorOccured"]);
        // A throw sets the flag, and ResultText is the message alone, without the earlier 'before'
        // output.
        Assert.Equal("the disk is full", item["ResultText"]);
    }
}
