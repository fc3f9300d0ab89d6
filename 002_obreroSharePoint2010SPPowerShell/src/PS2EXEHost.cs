using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;

namespace obrero.SharePoint2010.SPPowerShellTimerJob
{
    /// <summary>
    /// The application that hosts a runspace: the host UI sends its writes here, and the host
    /// reports an exit request here.
    /// </summary>
    interface IPSApp
    {
        bool ShouldExit { get; set; }

        int ExitCode { get; set; }

        void Write(string s);

        void WriteLine(string s);
    }

    /// <summary>
    /// The host of the job's runspace. Nothing is interactive: there are no nested prompts.
    /// </summary>
    class PS2EXEHost : PSHost
    {
        private IPSApp parent;
        private PSHostUI ui;
        private Guid instanceId = Guid.NewGuid();
        private CultureInfo originalCultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
        private CultureInfo originalUICultureInfo = System.Threading.Thread.CurrentThread.CurrentUICulture;

        public PS2EXEHost(IPSApp app, PSHostUI ui)
        {
            this.parent = app;
            this.ui = ui;
        }

        public override string Name { get { return "PS2EXE_Host"; } }

        public override Version Version { get { return new Version(1, 0); } }

        public override Guid InstanceId { get { return this.instanceId; } }

        public override PSHostUserInterface UI { get { return this.ui; } }

        public override CultureInfo CurrentCulture { get { return this.originalCultureInfo; } }

        public override CultureInfo CurrentUICulture { get { return this.originalUICultureInfo; } }

        public override void SetShouldExit(int exitCode)
        {
            this.parent.ShouldExit = true;
            this.parent.ExitCode = exitCode;
        }

        public override void EnterNestedPrompt() { }

        public override void ExitNestedPrompt() { }

        public override void NotifyBeginApplication() { }

        public override void NotifyEndApplication() { }
    }

    /// <summary>
    /// The host UI: Write and WriteLine go to the parent app. Warning, verbose, error and progress
    /// records are written by the job's stream handlers, so they are not written here again.
    /// Prompts and reads answer empty, since a timer job has no user.
    /// </summary>
    class PSHostUI : PSHostUserInterface
    {
        public IPSApp ParentApp { get; set; }

        public override PSHostRawUserInterface RawUI { get { return null; } }

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            return new Dictionary<string, PSObject>();
        }

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            return defaultChoice;
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            return null;
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            return null;
        }

        public override string ReadLine()
        {
            return "";
        }

        public override SecureString ReadLineAsSecureString()
        {
            return new SecureString();
        }

        public override void Write(string value)
        {
            this.ParentApp.Write(value);
        }

        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            this.ParentApp.Write(value);
        }

        public override void WriteLine(string value)
        {
            this.ParentApp.WriteLine(value);
        }

        public override void WriteDebugLine(string message)
        {
            this.ParentApp.WriteLine("DEBUG: " + message);
        }

        public override void WriteErrorLine(string value) { }

        public override void WriteProgress(long sourceId, ProgressRecord record) { }

        public override void WriteVerboseLine(string message) { }

        public override void WriteWarningLine(string message) { }
    }
}
