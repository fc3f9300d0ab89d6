/*
 * Loads the timer job named by the JobId query string and shows its name and script. On Save it
 * assigns the edited text to the job's PowerShellScript property. Save, Cancel and a job that
 * can't be found all redirect to ManageJobs.aspx.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace obrero.SharePoint2010.SPPowerShellTimerJob.Layouts.SPPowerShellTimerJob
{
    /// <summary>
    /// The dialog that ManageJobs opens with ikShowEditScriptDlg: it shows the job's script and
    /// saves the edited text through PowerShellScript, then goes back to ManageJobs.
    /// </summary>
    public class EditScript : LayoutsPageBase
    {
        protected Label lblJobName;
        protected InputFormTextBox txtScript;
        protected Button btnSave;
        protected Button btnCancel;

        private SPPowerShellJobDefinition job = null;

        protected void Page_Load(object sender, EventArgs e)
        {
            btnSave.Click += new EventHandler(btnSave_Click);
            btnCancel.Click += new EventHandler(btnCancel_Click);

            // new Guid throws when JobId is missing or is not a GUID, so such a request fails
            // instead of redirecting.
            Guid id = new Guid(Request.QueryString["JobId"]);
            // Only jobs held directly by farm services are searched. The as cast gives null for a
            // job of another type, which then takes the same redirect as a missing job.
            job = SPFarm.Local.Services.SelectMany(s => s.JobDefinitions).FirstOrDefault(j => j.Id == id) as SPPowerShellJobDefinition;
            if (job == null)
            {
                Response.Redirect("ManageJobs.aspx");
                return;
            }

            lblJobName.Text = job.DisplayName;
            // Only the first request fills the box; on a postback it keeps the posted text, so
            // btnSave_Click saves what the user typed.
            if (!Page.IsPostBack)
            {
                txtScript.Text = job.PowerShellScript;
            }
        }

        void btnSave_Click(object sender, EventArgs e)
        {
            job.PowerShellScript = txtScript.Text;
            Response.Redirect("ManageJobs.aspx");
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            Response.Redirect("ManageJobs.aspx");
        }
    }
}
