/*
 * An administration page that lists the farm's PowerShell timer job definitions and lets an
 * administrator create, update or delete one. On the first request it walks every farm service and
 * its job definitions, and for web services every web application and its jobs. It caches their
 * ids and names in sorted lists that fill four dropdowns and travel through view state across
 * postbacks. Each request resolves the selected job in Page_Load before any click or change
 * handler runs, so the handlers work on currentJob. Change events set flags and call FillinData to
 * toggle controls, while the add/update handler either updates the job in place or builds a
 * replacement under the timer service and deletes the old one.
 */
using System;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.Administration;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Collections.Generic;
using System.Linq;

namespace obrero.SharePoint2010.SPPowerShellTimerJob.Layouts.SPPowerShellTimerJob
{
    public class ManageJobs : LayoutsPageBase
    {
        /// <summary>
        /// Id-to-title map of the PowerShell job definitions found by CollectData; because a
        /// SortedList orders by key, the dropdown lists them in Guid order, not alphabetically.
        /// </summary>
        SortedList<Guid, string> jobs = new SortedList<Guid, string>();
        /// <summary>
        /// Id-to-display-name map of the web applications under each SPWebService, used to fill
        /// dpdWebApp.
        /// </summary>
        SortedList<Guid, string> webapps = new SortedList<Guid, string>();
        /// <summary>
        /// Id-to-TypeName map of every farm service, used to fill dpdServices.
        /// </summary>
        SortedList<Guid, string> services = new SortedList<Guid, string>();
        /// <summary>
        /// Id-to-name map of every farm server, used to fill dpdServer, where the selected Guid is
        /// turned back into a server by FindServer.
        /// </summary>
        SortedList<Guid, string> servers = new SortedList<Guid, string>();

        /// <summary>
        /// Default script text: it is shown in the script box for a new job, and it becomes the
        /// stored PSScript of any job created by the add path.
        /// </summary>
        protected const string scripttemplate = "<# PowerShell Job created by Jordan Miller's SharePoint PowerShell Timer Job\r\n" +
                                                "\r\n" +
                                                "Follow the project at: http://timerjob-project.example/ #>\n\r";

        /// <summary>
        /// Controls declared in the page markup; ASP.NET binds each protected field to the control
        /// whose id matches its name.
        /// </summary>
        protected Label LabelMessage;
        protected Label LabelErrorMessage;
        protected ValidationSummary ValSummary;
        protected DropDownList dpdTimerjobs;
        protected EncodedLiteral EncodedLiteral1;
        protected CheckBox cbActived;
        protected CheckBox cbRunAsJob;
        /// <summary>
        /// FormType, FormServices and FormWebApp are hidden again at the start of every Page_Load.
        /// </summary>
        protected UserControl FormType;
        protected RadioButtonList rType;
        protected UserControl FormServices;
        protected DropDownList dpdServices;
        protected UserControl FormWebApp;
        protected DropDownList dpdWebApp;
        protected DropDownList dpdServer;
        protected InputFormTextBox JobName;
        protected InputFormRegularExpressionValidator RegexValFromAddress;
        protected InputFormCustomValidator JobNameValidator;
        /// <summary>
        /// Read and written by casting to the SchedulePicker control type to reach its Schedule
        /// property.
        /// </summary>
        protected UserControl SchedulePicker;
        protected Button btnAddOrUpdate;
        protected Button btnDelete;
        protected Button btnEdit;
        protected InputFormTextBox txtPowerShellScript;
        protected Button BtnSubmitGlobalEmailConfig;
        protected Button refresh;

        /// <summary>
        /// A new page instance serves each request, so these flags start false and only record
        /// change events raised during the current postback; nameChanged gates both ValidateJobName
        /// and the duplicate-name check on update.
        /// </summary>
        private bool typeChanged = false;
        private bool serviceChanged = false;
        private bool webappChanged = false;
        private bool nameChanged = false;
        private bool enabledChanged = false;

        /// <summary>
        /// Set in Page_Load from the selected dropdown value; Guid.Empty and a null job mean the
        /// "&lt;new&gt;" entry is selected.
        /// </summary>
        private Guid currentJobGuid = Guid.Empty;
        private SPJobDefinition currentJob = null;
        /// <summary>
        /// The first SPTimerService found in the farm's services; every job built by the add/update
        /// path is created under it.
        /// </summary>
        private SPService timerService = null;


        /// <summary>
        /// Visits every farm service through CheckService, which fills services, jobs and webapps
        /// as it goes.
        /// </summary>
        private void CheckServices()
        {
            foreach (SPService sv in SPFarm.Local.Services)
            {
                CheckService(sv);
            }
        }

        /// <summary>
        /// The job resolved for this request, or null when nothing or "&lt;new&gt;" is selected.
        /// </summary>
        public SPJobDefinition CurrentJob { get { return currentJob; } }

        /// <summary>
        /// Records every farm server by id, which fills the server list used for dpdServer.
        /// </summary>
        private void CheckServers()
        {
            foreach (SPServer sv in SPFarm.Local.Servers)
            {
                servers.Add(sv.Id, sv.Name);
            }
        }


        /// <summary>
        /// Records the service under its TypeName, then scans its own job definitions, and for a
        /// web service also each of its web applications and their jobs.
        /// </summary>
        private void CheckService(SPService service)
        {
            services.Add(service.Id, service.TypeName);

            foreach (SPJobDefinition jobdef in service.JobDefinitions)
            {
                CheckJobDefinition(jobdef);
            }

            if (service is SPWebService)
            {
                SPWebService websvc = service as SPWebService;
                foreach (SPWebApplication webapp in websvc.WebApplications)
                {
                    CheckWebApplication(webapp);
                }
            }
        }

        /// <summary>
        /// Records the web application and scans its job definitions for PowerShell jobs.
        /// </summary>
        private void CheckWebApplication(SPWebApplication webapp)
        {
            webapps.Add(webapp.Id, webapp.DisplayName);

            foreach (SPJobDefinition jobdef in webapp.JobDefinitions)
            {
                CheckJobDefinition(jobdef);
            }
        }
        /// <summary>
        /// Only SPPowerShellJobDefinition instances enter the jobs list; all other timer jobs are
        /// skipped.
        /// </summary>
        private void CheckJobDefinition(SPJobDefinition jobdef)
        {
            if (jobdef is SPPowerShellJobDefinition)
            {
                jobs.Add(jobdef.Id, jobdef.Title);
            }
        }
        /// <summary>
        /// Linear scan returning the first service whose TypeName matches exactly, or null.
        /// </summary>
        private SPService FindService(string name)
        {
            foreach (SPService sv in SPFarm.Local.Services)
            {
                if (sv.TypeName == name)
                {
                    return sv;
                }
            }
            return null;
        }

        /// <summary>
        /// Linear scan returning the first server with that exact name, or null.
        /// </summary>
        private SPServer FindServer(string name)
        {
            foreach (SPServer sv in SPFarm.Local.Servers)
            {
                if (sv.Name == name)
                {
                    return sv;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the server whose id equals the given Guid, or null; the add/update path uses it
        /// to map the dpdServer value.
        /// </summary>
        private SPServer FindServer(Guid id)
        {
            foreach (SPServer sv in SPFarm.Local.Servers)
            {
                if (object.Equals(sv.Id,id))
                {
                    return sv;
                }
            }
            return null;
        }


        /// <summary>
        /// Searches every service and, through FindJobDefInService, every web application, and
        /// matches any job type on its internal Name ignoring case; the add/update path uses it to
        /// reject a name that is already taken.
        /// </summary>
        private SPJobDefinition FindJobDef(string name)
        {
            foreach (SPService sv in SPFarm.Local.Services)
            {
                SPJobDefinition jd = FindJobDefInService(sv, name);
                if (jd != null) return jd;
            }
            return null;
        }

        /// <summary>
        /// Same farm-wide search as the name overload but by id; Page_Load uses it to resolve the
        /// selected dropdown value into currentJob.
        /// </summary>
        protected SPJobDefinition FindJobDef(Guid id)
        {
            foreach (SPService sv in SPFarm.Local.Services)
            {
                SPJobDefinition jd = FindJobDefInService(sv, id);
                if (jd != null) return jd;
            }
            return null;
        }

        /// <summary>
        /// Checks the service's own job definitions first, and only when none match does it fall
        /// through to a web service's applications, returning the first hit found.
        /// </summary>
        private SPJobDefinition FindJobDefInService(SPService service, string name)
        {

            var query = from SPJobDefinition s in service.JobDefinitions where string.Equals(s.Name, name, StringComparison.InvariantCultureIgnoreCase) select s;

            var sjd = query.FirstOrDefault<SPJobDefinition>();
            if (sjd != null) return sjd;

            if (service is SPWebService)
            {
                SPWebService websvc = service as SPWebService;
                foreach (SPWebApplication webapp in websvc.WebApplications)
                {
                    var sjd2 = FindJobDefInWebApp(webapp, name);
                    if (sjd2 != null) return sjd2;
                }
            }


            return null;
        }

        /// <summary>
        /// Id lookup with the same order as the name overload: the service's own jobs first, then a
        /// web service's applications.
        /// </summary>
        private SPJobDefinition FindJobDefInService(SPService service, Guid id)
        {
            var query = from s in service.JobDefinitions where s.Id == id select s;

            // The query already filters by id and the predicate repeats the test, so the result is
            // the first job with that id, or null.
            var sjd = query.FirstOrDefault<SPJobDefinition>(s => object.Equals(s.Id, id));
            if (sjd != null) return sjd;

            if (service is SPWebService)
            {
                SPWebService websvc = service as SPWebService;
                foreach (SPWebApplication webapp in websvc.WebApplications)
                {
                    var sjd2 = FindJobDefInWebApp(webapp, id);
                    if (sjd2 != null) return sjd2;
                }
            }


            return null;
        }

        /// <summary>
        /// Case-insensitive match on the job's internal Name within one web application; returns
        /// null when there is no match.
        /// </summary>
        private SPJobDefinition FindJobDefInWebApp(SPWebApplication webapp, string name)
        {
            var query = from SPJobDefinition s in webapp.JobDefinitions where string.Equals(s.Name, name, StringComparison.InvariantCultureIgnoreCase) select s;
            return query.FirstOrDefault<SPJobDefinition>();
        }

        /// <summary>
        /// Returns the web application's job with the given id, or null.
        /// </summary>
        private SPJobDefinition FindJobDefInWebApp(SPWebApplication webapp, Guid id)
        {
            var query = from s in webapp.JobDefinitions where s.Id == id select s;
            return query.FirstOrDefault<SPJobDefinition>(s => object.Equals(s.Id, id));
        }

        /// <summary>
        /// Looks up web applications through the farm's SPWebService obtained with GetValue,
        /// matching Name ignoring case.
        /// </summary>
        private SPWebApplication FindWebApp(string name)
        {
            var query = from SPWebApplication s in SPFarm.Local.Services.GetValue<SPWebService>().WebApplications where string.Equals(s.Name, name, StringComparison.InvariantCultureIgnoreCase) select s;

            return query.FirstOrDefault<SPWebApplication>();
        }

        /// <summary>
        /// Returns the web application under the farm's SPWebService whose id matches, or null.
        /// </summary>
        private SPWebApplication FindWebApp(Guid id)
        {
            var query = from s in SPFarm.Local.Services.GetValue<SPWebService>().WebApplications where s.Id == id select s;
            return query.FirstOrDefault<SPWebApplication>(s => object.Equals(s.Id, id));
        }

        /// <summary>
        /// Syncs the buttons and dropdown enabling with the current selections: index 0 of
        /// dpdTimerjobs is the "&lt;new&gt;" entry, giving Add mode; any other index gives Update
        /// mode with Delete enabled.
        /// </summary>
        private void FillinData()
        {
            if (dpdTimerjobs.SelectedIndex == 0)
            {
                btnAddOrUpdate.Text = "Add";
                btnAddOrUpdate.Enabled = true;
                btnDelete.Enabled = false;
                // Clearing the type selection to -1 means neither branch below applies, so the
                // service dropdown keeps its state and the web app dropdown stays disabled.
                rType.SelectedIndex = -1;
                dpdWebApp.Enabled = false;
            }
            else
            {
                btnAddOrUpdate.Text = "Update";
                btnDelete.Enabled = true;
            }

            // Type index 0 scopes the job to a service and index 1 to a web application; each
            // enables only the matching dropdown.
            if (rType.SelectedIndex == 0)
            {
                dpdServices.Enabled = true;
                dpdWebApp.Enabled = false;
            }
            else if (rType.SelectedIndex == 1)
            {
                dpdServices.Enabled = false;
                dpdWebApp.Enabled = true;
            }
        }

        /// <summary>
        /// Rebuilds all four lists from the farm with fresh instances, then refills the dropdowns
        /// so each list's placeholder sits at index 0 with a Guid.Empty value.
        /// </summary>
        private void CollectData()
        {
            jobs = new SortedList<Guid, string>();
            services = new SortedList<Guid, string>();
            webapps = new SortedList<Guid, string>();
            servers = new SortedList<Guid, string>();

            CheckServices();
            CheckServers();

            dpdTimerjobs.Items.Clear();
            dpdServices.Items.Clear();
            dpdWebApp.Items.Clear();
            dpdServer.Items.Clear();

            // The placeholder values keep index 0 meaning "none" everywhere: Page_Load maps
            // "<new>" to no job, and the add/update path leaves server null for "<all servers>".
            dpdTimerjobs.Items.Add(new ListItem("<new>", Guid.Empty.ToString()));
            dpdServices.Items.Add(new ListItem("<select a service>", Guid.Empty.ToString()));
            dpdWebApp.Items.Add(new ListItem("<select a web app>", Guid.Empty.ToString()));
            dpdServer.Items.Add(new ListItem("<all servers>", Guid.Empty.ToString()));

            // Items are added in key order, so their indexes follow the Guid sort of each list.
            foreach (KeyValuePair<Guid, string> kv in jobs)
            {
                dpdTimerjobs.Items.Add(new ListItem(kv.Value, kv.Key.ToString()));
            }

            foreach (KeyValuePair<Guid, string> kv in services)
            {
                dpdServices.Items.Add(new ListItem(kv.Value, kv.Key.ToString()));
            }

            foreach (KeyValuePair<Guid, string> kv in webapps)
            {
                dpdWebApp.Items.Add(new ListItem(kv.Value, kv.Key.ToString()));
            }
            foreach (KeyValuePair<Guid, string> kv in servers)
            {
                dpdServer.Items.Add(new ListItem(kv.Value, kv.Key.ToString()));
            }

        }

        /// <summary>
        /// Restores the lists that SaveViewState stored; the as casts yield null for an entry that
        /// is absent.
        /// </summary>
        protected override void LoadViewState(object savedState)
        {
            base.LoadViewState(savedState);

            jobs = ViewState["jobs"] as SortedList<Guid, string>;
            services = ViewState["services"] as SortedList<Guid, string>;
            webapps = ViewState["webapps"] as SortedList<Guid, string>;
            servers = ViewState["servers"] as SortedList<Guid, string>;

        }

        /// <summary>
        /// The lists must be placed in ViewState before base.SaveViewState runs, since that call
        /// serializes the state bag.
        /// </summary>
        protected override object SaveViewState()
        {
            ViewState["jobs"] = jobs;
            ViewState["services"] = services;
            ViewState["webapps"] = webapps;
            ViewState["servers"] = servers;

            return base.SaveViewState();
        }


        /// <summary>
        /// Event subscriptions on controls belong to the page instance, so they are attached on
        /// every request, before the postback events that fire after Load.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            FormServices.Visible = false;
            FormWebApp.Visible = false;
            FormType.Visible = false;

            btnAddOrUpdate.Click += new EventHandler(btnAddOrUpdate_Click);
            btnDelete.Click += new EventHandler(btnDelete_Click);
            refresh.Click += new EventHandler(refresh_Click);

            dpdTimerjobs.SelectedIndexChanged += new EventHandler(dpdTimerjobs_SelectedIndexChanged);
            dpdTimerjobs.AutoPostBack = true;
            dpdTimerjobs.EnableViewState = true;

            JobName.TextChanged += new EventHandler(JobName_TextChanged);
            // JobName and cbActived do not post back on their own; their change events are raised
            // on the next postback caused by another control.
            JobName.AutoPostBack = false;
            JobName.EnableViewState = true;

            cbActived.CheckedChanged += new EventHandler(cbActived_CheckedChanged);
            cbActived.AutoPostBack = false;
            cbActived.EnableViewState = true;

            rType.SelectedIndexChanged += new EventHandler(rType_SelectedIndexChanged);
            rType.AutoPostBack = true;
            rType.EnableViewState = true;

            dpdServices.SelectedIndexChanged += new EventHandler(dpdServices_SelectedIndexChanged);
            dpdServices.AutoPostBack = true;
            dpdServices.EnableViewState = true;

            dpdWebApp.SelectedIndexChanged += new EventHandler(dpdWebApp_SelectedIndexChanged);
            dpdWebApp.AutoPostBack = true;
            dpdWebApp.EnableViewState = true;

            // Stops at the first timer service found; it stays null if the farm lists none.
            foreach (SPService s in SPFarm.Local.Services)
            {
                if (s is SPTimerService)
                {
                    timerService = s;
                    break;
                }
            }


            // On the first request the dropdown is still empty because CollectData runs below, so
            // SelectedIndex is -1 and the Guid is empty; on a postback the restored items and
            // posted value give the selected job's id.
            if (dpdTimerjobs.SelectedIndex >= 0)
            {
                currentJobGuid = new Guid(dpdTimerjobs.SelectedValue);
            }
            else currentJobGuid = Guid.Empty;

            // Guid.Empty, the "<new>" value, skips the lookup and leaves currentJob null.
            if (!object.Equals(currentJobGuid, Guid.Empty))
                currentJob = FindJobDef(currentJobGuid);
            else currentJob = null;

            if (currentJob != null)
            {
                btnEdit.Enabled = true;
                // The stored script is loaded into the box on every request where a job is
                // selected.
                txtPowerShellScript.Text = (string)currentJob.Properties["PSScript"];
                // The client script opens the edit dialog, and returning false stops the button
                // from posting back.
                btnEdit.OnClientClick = "javascript: ikShowEditScriptDlg();return false;";
            }
            else
            {
                btnEdit.Enabled = false;
                // Defaults for a new job are set only on the first request, so posted values
                // survive later postbacks.
                if (!Page.IsPostBack)
                {
                    JobName.Text = "";
                    rType.SelectedIndex = -1;
                    cbActived.Checked = false;
                    cbRunAsJob.Checked = true;
                    dpdServices.SelectedIndex = 0;
                    dpdWebApp.SelectedIndex = 0;
                    SPDailySchedule s = new SPDailySchedule();

                    // A daily window from 00:00:00 to 00:01:59, the default offered to the
                    // schedule picker.
                    s.BeginHour = 0; s.BeginMinute = 0; s.BeginSecond = 0;
                    s.EndHour = 0; s.EndMinute = 1; s.EndSecond = 59;
                    ((SchedulePicker)SchedulePicker).Schedule = s;

                    txtPowerShellScript.Text = scripttemplate;
                }

            }


            // CollectData fills the dropdowns once, and "<new>" is selected so FillinData starts
            // the form in Add mode.
            if (!Page.IsPostBack)
            {
                CollectData();

                dpdTimerjobs.SelectedIndex = 0;
                FillinData();
            }
        }

        void refresh_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Deletes the selected job, rebuilds every list, and sets the selection back to
        /// "&lt;new&gt;"; nothing happens when no job is selected.
        /// </summary>
        void btnDelete_Click(object sender, EventArgs e)
        {
            if (currentJob != null)
            {
                currentJob.Delete();
                CollectData();
                FillinData();
                dpdTimerjobs.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Passes any value unless the name changed in this postback; otherwise it needs at least
        /// 10 characters, so "Nightly" (7) fails and "NightlyCleanup" (14) passes.
        /// </summary>
        protected void ValidateJobName(Object source, ServerValidateEventArgs args)
        {
            if (!nameChanged)
            {
                args.IsValid = true;
                return;
            }

            if (args.Value.Length >= 10) args.IsValid = true;
            else args.IsValid = false;
        }

        /// <summary>
        /// Flags the web app change and refreshes control enabling.
        /// </summary>
        void dpdWebApp_SelectedIndexChanged(object sender, EventArgs e)
        {
            webappChanged = true;
            FillinData();
        }

        /// <summary>
        /// Flags the service change and refreshes control enabling.
        /// </summary>
        void dpdServices_SelectedIndexChanged(object sender, EventArgs e)
        {
            serviceChanged = true;
            FillinData();
        }

        /// <summary>
        /// Flags the enabled-state change and refreshes control enabling.
        /// </summary>
        void cbActived_CheckedChanged(object sender, EventArgs e)
        {
            enabledChanged = true;
            FillinData();
        }

        /// <summary>
        /// Flags the name change so ValidateJobName and the duplicate check on update take effect
        /// in this postback.
        /// </summary>
        void JobName_TextChanged(object sender, EventArgs e)
        {
            nameChanged = true;
            FillinData();
        }

        /// <summary>
        /// Loads the newly selected job, or new-job defaults, into the form; every change flag is
        /// cleared first because a different job is now being edited.
        /// </summary>
        void dpdTimerjobs_SelectedIndexChanged(object sender, EventArgs e)
        {
            typeChanged = false;
            serviceChanged = false;
            webappChanged = false;
            nameChanged = false;
            enabledChanged = false;

            if (dpdTimerjobs.SelectedIndex == 0)
            {
                JobName.Text = "";
                rType.SelectedIndex = -1;
                cbActived.Checked = false;
                cbRunAsJob.Checked = true;
                dpdServices.SelectedIndex = 0;
                dpdWebApp.SelectedIndex = 0;
                SPDailySchedule s = new SPDailySchedule();

                s.BeginHour = 0; s.BeginMinute = 0; s.BeginSecond = 0;
                s.EndHour = 0; s.EndMinute = 1; s.EndSecond = 59;
                ((SchedulePicker)SchedulePicker).Schedule = s;

                txtPowerShellScript.Text = scripttemplate;
            }
            else
            {
                // currentJob was resolved in Page_Load from the posted selection, which is already
                // the new one when this event fires.
                JobName.Text = currentJob.DisplayName;
                SPSchedule s = null;
                // Copies the job's schedule into a new object of the same type for the picker; a
                // schedule type not tested here leaves s null.
                if (CurrentJob.Schedule is SPDailySchedule)
                {
                    s = new SPDailySchedule()
                    {
                        BeginHour = ((SPDailySchedule)(currentJob.Schedule)).BeginHour
                        ,
                        BeginMinute = ((SPDailySchedule)(currentJob.Schedule)).BeginMinute
                        ,
                        BeginSecond = ((SPDailySchedule)(currentJob.Schedule)).BeginSecond
                        ,
                        EndHour = ((SPDailySchedule)(currentJob.Schedule)).EndHour
                        ,
                        EndMinute = ((SPDailySchedule)(currentJob.Schedule)).EndMinute
                        ,
                        EndSecond = ((SPDailySchedule)(currentJob.Schedule)).EndSecond
                    };
                }
                else if (CurrentJob.Schedule is SPMinuteSchedule)
                {
                    s = new SPMinuteSchedule()
                    {
                        BeginSecond = ((SPMinuteSchedule)(currentJob.Schedule)).BeginSecond
                        ,
                        EndSecond = ((SPMinuteSchedule)(currentJob.Schedule)).EndSecond
                        ,
                        Interval = ((SPMinuteSchedule)(currentJob.Schedule)).Interval
                    };
                }
                else if (CurrentJob.Schedule is SPHourlySchedule)
                {
                    s = new SPHourlySchedule()
                    {
                        BeginMinute = ((SPHourlySchedule)(currentJob.Schedule)).BeginMinute
                        ,
                        EndMinute = ((SPHourlySchedule)(currentJob.Schedule)).EndMinute
                    };
                }
                else if (CurrentJob.Schedule is SPWeeklySchedule)
                {
                    s = new SPWeeklySchedule()
                    {
                        BeginHour = ((SPWeeklySchedule)(currentJob.Schedule)).BeginHour
                        ,
                        BeginMinute = ((SPWeeklySchedule)(currentJob.Schedule)).BeginMinute
                        ,
                        BeginSecond = ((SPWeeklySchedule)(currentJob.Schedule)).BeginSecond
                        ,
                        EndHour = ((SPWeeklySchedule)(currentJob.Schedule)).EndHour
                        ,
                        EndMinute = ((SPWeeklySchedule)(currentJob.Schedule)).EndMinute
                        ,
                        EndSecond = ((SPWeeklySchedule)(currentJob.Schedule)).EndSecond
                        ,
                        BeginDayOfWeek = ((SPWeeklySchedule)(currentJob.Schedule)).BeginDayOfWeek
                        ,
                        EndDayOfWeek = ((SPWeeklySchedule)(currentJob.Schedule)).EndDayOfWeek
                    };
                }
                else if (CurrentJob.Schedule is SPMonthlyByDaySchedule)
                {
                    s = new SPMonthlyByDaySchedule()
                    {
                        BeginHour = ((SPMonthlyByDaySchedule)(currentJob.Schedule)).BeginHour
                        ,
                        BeginMinute = ((SPMonthlyByDaySchedule)(currentJob.Schedule)).BeginMinute
                        ,
                        BeginSecond = ((SPMonthlyByDaySchedule)(currentJob.Schedule)).BeginSecond
                        ,
                        BeginWeek = ((SPMonthlyByDaySchedule)(currentJob.Schedule)).BeginWeek
                        ,
                        BeginDay = ((SPMonthlyByDaySchedule)(currentJob.Schedule)).BeginDay
                    };
                }
                else if (CurrentJob.Schedule is SPMonthlySchedule)
                {
                    s = new SPMonthlySchedule()
                    {
                        BeginHour = ((SPMonthlySchedule)(currentJob.Schedule)).BeginHour
                        ,
                        BeginMinute = ((SPMonthlySchedule)(currentJob.Schedule)).BeginMinute
                        ,
                        BeginSecond = ((SPMonthlySchedule)(currentJob.Schedule)).BeginSecond
                        ,
                        EndHour = ((SPMonthlySchedule)(currentJob.Schedule)).EndHour
                        ,
                        EndMinute = ((SPMonthlySchedule)(currentJob.Schedule)).EndMinute
                        ,
                        EndSecond = ((SPMonthlySchedule)(currentJob.Schedule)).EndSecond
                        ,
                        BeginDay = ((SPMonthlySchedule)(currentJob.Schedule)).BeginDay
                        ,
                        EndDay = ((SPMonthlySchedule)(currentJob.Schedule)).EndDay
                    };
                }

                ((SchedulePicker)SchedulePicker).Schedule = s;

                // The box is checked when the job is enabled, the inverse of IsDisabled.
                cbActived.Checked = !currentJob.IsDisabled;
                // Tests the Job flag bitwise in the lock type, which is the value the add/update
                // path passes when Run As Job is checked.
                cbRunAsJob.Checked = ((currentJob.LockType & SPJobLockType.Job) != 0);

                txtPowerShellScript.Text = currentJob.Properties["PSScript"] as string;
            }


            FillinData();
        }

        /// <summary>
        /// Flags the type change and switches the enabled dropdown in FillinData.
        /// </summary>
        private void rType_SelectedIndexChanged(object sender, EventArgs e)
        {
            typeChanged = true;
            FillinData();
        }

        /// <summary>
        /// Updates the selected job in place when the values fixed at construction are unchanged;
        /// otherwise it builds a new definition, then deletes the old one and rebuilds the lists.
        /// </summary>
        private void btnAddOrUpdate_Click(object sender, EventArgs e)
        {
            SPServer server = null;

            // Index 0 is "<all servers>", which leaves server null.
            if (dpdServer.SelectedIndex > 0) server = FindServer(new Guid(dpdServer.SelectedValue));

            // A new job receives the template text; when a job is replaced, this is overwritten
            // below with its stored script.
            string psscript = scripttemplate;

            SPJobDefinition curJobDef = currentJob;

            if (currentJob != null)
            {
                // Name, server and lock type are passed to the SPPowerShellJobDefinition
                // constructor below, so only when all three match can schedule and enabled state
                // be saved on the existing job.
                if (string.Equals(currentJob.DisplayName, JobName.Text) && object.Equals(currentJob.Server, server) && object.Equals(currentJob.LockType, cbRunAsJob.Checked ? SPJobLockType.Job : SPJobLockType.None))
                {
                    currentJob.Schedule = ((SchedulePicker)SchedulePicker).Schedule;
                    currentJob.IsDisabled = !cbActived.Checked;
                    currentJob.Update();
                    FillinData();
                    return;
                }


                // A new display name is rejected when any farm job already matches it by internal
                // name, marking the validator invalid and returning before anything is changed.
                if (nameChanged)
                {
                    if (!string.Equals(currentJob.DisplayName, JobName.Text))
                    {
                        SPJobDefinition sjd = FindJobDef(JobName.Text);
                        if (sjd != null)
                        {
                            JobNameValidator.IsValid = false;
                            return;
                        }
                        else JobNameValidator.IsValid = true;
                    }
                }

                // The replacement carries over the stored script, not the text posted in the box.
                txtPowerShellScript.Text = currentJob.Properties["PSScript"] as string;
                psscript = currentJob.Properties["PSScript"] as string;
                // Disabling and saving the old job before the replacement exists keeps the two
                // from both running.
                curJobDef.IsDisabled = true;
                curJobDef.Update();
            }

            try
            {
                // A brand-new job is refused when its name already exists anywhere in the farm.
                if (curJobDef == null)
                {
                    SPJobDefinition sjd = FindJobDef(JobName.Text);
                    if (sjd != null)
                    {
                        JobNameValidator.IsValid = false;
                        return;
                    }
                }
                JobNameValidator.IsValid = true;

                // The job is created under the timer service found in Page_Load, on the chosen
                // server or none, with Job locking when Run As Job is checked and None otherwise.
                SPPowerShellJobDefinition newjd = new SPPowerShellJobDefinition(JobName.Text, timerService, server, cbRunAsJob.Checked ? SPJobLockType.Job : SPJobLockType.None);

                newjd.Schedule = ((SchedulePicker)SchedulePicker).Schedule;
                newjd.IsDisabled = !cbActived.Checked;
                newjd.Properties["PSScript"] = psscript;
                txtPowerShellScript.Text = psscript;

                // The old job keeps the name under the timer service until it is deleted.
                if (curJobDef != null && string.Equals(curJobDef.Name, newjd.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Deleting first lets the new definition be saved under the same name;
                    // clearing curJobDef skips the second delete below.
                    curJobDef.Delete();
                    curJobDef = null;
                }

                newjd.Update();



                // When the names differ, the old job is removed only after the new one has been
                // saved.
                if (curJobDef != null)
                {
                    curJobDef.Delete();
                    curJobDef = null;
                }

                // Rebuilding refreshes the dropdown, then the new job's entry is found by
                // comparing each item's Guid value with its id and selected.
                CollectData();

                if (newjd != null)
                {
                    for (int i = 0; i < dpdTimerjobs.Items.Count; i++)
                    {
                        if (object.Equals(newjd.Id, new Guid(dpdTimerjobs.Items[i].Value)))
                        {

                            dpdTimerjobs.SelectedIndex = i;
                            break;
                        }
                    }
                }

                // The new job becomes the current one for the rest of this request, so the script
                // edit button is enabled for it.
                currentJob = newjd;
                currentJobGuid = currentJob.Id;


                if (currentJob != null)
                {
                    btnEdit.Enabled = true;
                    btnEdit.OnClientClick = "javascript: ikShowEditScriptDlg();return false;";
                }

                // Clearing the flag ends the name change now that the new name is saved, and
                // FillinData switches the page to Update mode.
                nameChanged = false;
                FillinData();
            }
            finally
            {

            }
        }

    }
}
