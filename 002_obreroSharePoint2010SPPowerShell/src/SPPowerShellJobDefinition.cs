/*
 * Runs a stored PowerShell script as a SharePoint timer job and records each run as a history item
 * in the central administration site. Execute builds a custom host whose UI writes back through
 * this class's IPSApp members into the same buffer that the stream handlers and script results
 * fill, so the buffer must exist before the runspace opens. The script text lives in the job's
 * persisted Properties bag. A successful run stores the collected text, while any exception stores
 * only its message with the error flag set.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Host;
using System.Management.Automation.Provider;
using Microsoft.Win32;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Backup;
using Microsoft.SharePoint.Linq;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.StsAdmin;

using System.Web;

namespace obrero.SharePoint2010.SPPowerShellTimerJob
{
    class SPPowerShellJobDefinition : SPJobDefinition, IPSApp
    {
        /// <summary>
        /// Output buffer shared by the stream handlers, the script results and the IPSApp write
        /// methods; it is recreated on each Execute, so it holds only the current run's text.
        /// </summary>
        StringBuilder sb;


        /// <summary>
        /// Field IDs for the history list columns; only Title is a built-in SharePoint field.
        /// </summary>
        private Guid fld_Title = SPBuiltInFieldId.Title;
        private Guid fld_ikServerName = new Guid("{6C441249-AFA5-41A8-9964-BC7BD16826B1}");
        private Guid fld_ikTimestamp = new Guid("{E58B26C8-AB63-421A-94E6-BB69C81F75E2}");
        private Guid fld_ikResultText = new Guid("{B41BCDB8-BBB5-4713-82A1-85A6F417E226}");
        private Guid fld_ikErrorOccured = new Guid("{9800647D-FA1C-420F-84B4-DC820A091808}");

        public SPPowerShellJobDefinition()
            : base()
        {
            // The parameterless constructor gives a fixed default title, while the named
            // constructors reuse the job name as the title.
            this.Title = "PowerShell Job";
        }

        public SPPowerShellJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
            : base(name, service, server, lockType)
        {
            this.Title = name;
        }

        public SPPowerShellJobDefinition(string name, SPWebApplication webApp, SPServer server, SPJobLockType lockType)
            : base(name, webApp, server, lockType)
        {
            this.Title = name;
        }

        /// <summary>
        /// The getter returns null when the key was never set or holds a non-string; the setter
        /// calls Update, so each assignment persists the whole job definition.
        /// </summary>
        public string PowerShellScript
        {
            get
            {
                return this.Properties["PSScript"] as string;
            }
            set
            {
                this.Properties["PSScript"] = value;
                this.Update();
            }
        }

        public override bool OnBackup(object sender, SPBackupInformation info)
        {
            return base.OnBackup(sender, info);
        }

        public override void Execute(Guid targetInstanceId)
        {


            base.Execute(targetInstanceId);
            // Start time and stopwatch are taken before the try so that both the success and the
            // failure record can carry them.
            var startTimeJob = DateTime.Now;
            var sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            sb = new StringBuilder();
            try
            {
                var psHostUI = new PSHostUI();
                psHostUI.ParentApp = this;
                // The host receives this job as IPSApp, so host-level writes land in sb alongside
                // stream output.
                var psHost = new PS2EXEHost(this, psHostUI);
                using (var runSpace = RunspaceFactory.CreateRunspace(psHost))
                {
                    runSpace.Open();
                    using (var shell = PowerShell.Create())
                    {
                        shell.Runspace = runSpace;
                        // Snap-in load errors are suppressed, the user script runs inside a script
                        // block, and its output is piped through Out-String so the result is one
                        // formatted string; a null script simply yields an empty block.
                        shell.AddScript(@"Add-PSSnapIn Microsoft.SharePoint.PowerShell -ErrorAction SilentlyContinue | out-null
$o = Invoke-Command -ScriptBlock {
" + this.PowerShellScript + @"
} 
 $p = $o | out-string
$p");
                        // Each handler reads the newly added record by its index and prefixes a
                        // label; progress records are labelled DEBUG.
                        shell.Streams.Progress.DataAdded += (sender, e) => sb.AppendLine(string.Format("DEBUG: {0}", ((PSDataCollection<ProgressRecord>)sender)[e.Index]));
                        shell.Streams.Verbose.DataAdded += (sender, e) => sb.AppendLine(string.Format("VERBOSE: {0}", ((PSDataCollection<VerboseRecord>)sender)[e.Index]));
                        shell.Streams.Warning.DataAdded += (sender, e) => sb.AppendLine(string.Format("WARNING: {0}", ((PSDataCollection<WarningRecord>)sender)[e.Index]));
                        shell.Streams.Error.DataAdded += (sender, e) => sb.AppendLine(string.Format("ERROR: {0}", ((PSDataCollection<ErrorRecord>)sender)[e.Index]));
                        // Invoke blocks until the script finishes, so all stream events have fired
                        // before the results are appended.
                        var res = shell.Invoke();
                        foreach (PSObject o in res)
                        {
                            sb.AppendLine(string.Format("{0}", o));
                        }
                        shell.Stop();
                    }
                }
                try
                {
                    // A copy of the output is appended to a local text file; any I/O failure is
                    // swallowed so it cannot prevent the history record.
                    System.IO.File.AppendAllText(@"C:\log.txt", sb.ToString());
                }
                catch { }

                this.Update();
                sw.Stop();
                // History is written to the first site collection of the central administration
                // web application through a LINQ to SharePoint context.
                using (SPSite targetSite = SPAdministrationWebApplication.Local.Sites[0])
                {
                    using (CaDataContext db = new CaDataContext(targetSite.Url))
                    {
                        EntityList<MelbeTecSSharePointPowerShellTimerJobHistory> list = db.MelbeTecSSharePointPowerShellTimerJobHistory;
                        MelbeTecSSharePointPowerShellTimerJobHistory item = new MelbeTecSSharePointPowerShellTimerJobHistory();

                        item.Title = this.Name;
                        item.EndTime = DateTime.Now;
                        item.ErrorOccured = false;
                        item.ResultText = sb.ToString();
                        item.ServerName = SPServer.Local.Name;
                        item.StartTime = startTimeJob;
                        // Duration is in milliseconds; a run lasting 2.5 seconds stores 2500.
                        item.Duration = sw.ElapsedMilliseconds;

                        list.InsertOnSubmit(item);
                        db.SubmitChanges();
                    }
                }




            }
            catch (Exception ex)
            {
                // Failures from the host, the script, the job update or the history write all
                // arrive here; the buffered output is dropped and only the exception message is
                // stored.
                sw.Stop();
                using (SPSite targetSite = SPAdministrationWebApplication.Local.Sites[0])
                {
                    using (CaDataContext db = new CaDataContext(targetSite.Url))
                    {
                        EntityList<MelbeTecSSharePointPowerShellTimerJobHistory> list = db.MelbeTecSSharePointPowerShellTimerJobHistory;
                        MelbeTecSSharePointPowerShellTimerJobHistory item = new MelbeTecSSharePointPowerShellTimerJobHistory();

                        item.Title = this.Name;
                        item.EndTime = DateTime.Now;
                        item.ErrorOccured = true;
                        item.ResultText = ex.Message;
                        item.ServerName = SPServer.Local.Name;
                        item.StartTime = startTimeJob;
                        item.Duration = sw.ElapsedMilliseconds;

                        list.InsertOnSubmit(item);
                        db.SubmitChanges();
                    }
                }

            }



        }

        #region IPSApp Members

        /// <summary>
        /// These two members are only stored; nothing in this class reads them.
        /// </summary>
        bool IPSApp.ShouldExit { get; set; }

        int IPSApp.ExitCode { get; set; }

        /// <summary>
        /// Write appends without a newline and WriteLine with one, so host output interleaves with
        /// stream output in arrival order.
        /// </summary>
        void IPSApp.Write(string s)
        {
            sb.Append(s);
        }

        void IPSApp.WriteLine(string s)
        {
            sb.AppendLine(s);
        }

        #endregion
    }
}
