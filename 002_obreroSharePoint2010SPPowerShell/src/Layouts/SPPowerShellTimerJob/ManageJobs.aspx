<%@ Page Language="C#" AutoEventWireup="true" Inherits="obrero.SharePoint2010.SPPowerShellTimerJob.Layouts.SPPowerShellTimerJob.ManageJobs" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head>
    <title>PowerShell Timer Jobs</title>
    <script type="text/javascript">
        function ikShowEditScriptDlg() {
            window.location.href = 'EditScript.aspx?JobId=<%= CurrentJob == null ? "" : CurrentJob.Id.ToString() %>';
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <h1>PowerShell Timer Jobs</h1>
        <table>
            <tr><td>Timer job</td><td><asp:DropDownList ID="dpdTimerjobs" runat="server" /></td></tr>
            <tr>
                <td>Name</td>
                <td>
                    <SharePoint:InputFormTextBox ID="JobName" runat="server" Columns="40" />
                    <SharePoint:InputFormCustomValidator ID="JobNameValidator" runat="server" ControlToValidate="JobName"
                        OnServerValidate="ValidateJobName" Display="Dynamic" ErrorMessage="This name is not valid or is used by another job." />
                </td>
            </tr>
            <tr><td></td><td><asp:CheckBox ID="cbActived" runat="server" Text="Enabled" /> <asp:CheckBox ID="cbRunAsJob" runat="server" Text="Run as job (one server at a time)" /></td></tr>
            <SharePoint:InputFormSection ID="FormType" runat="server">
                <tr><td>Type</td><td><asp:RadioButtonList ID="rType" runat="server"><asp:ListItem Text="Service" /><asp:ListItem Text="Web application" /></asp:RadioButtonList></td></tr>
            </SharePoint:InputFormSection>
            <SharePoint:InputFormSection ID="FormServices" runat="server">
                <tr><td>Service</td><td><asp:DropDownList ID="dpdServices" runat="server" /></td></tr>
            </SharePoint:InputFormSection>
            <SharePoint:InputFormSection ID="FormWebApp" runat="server">
                <tr><td>Web application</td><td><asp:DropDownList ID="dpdWebApp" runat="server" /></td></tr>
            </SharePoint:InputFormSection>
            <tr><td>Server</td><td><asp:DropDownList ID="dpdServer" runat="server" /></td></tr>
            <tr><td>Schedule</td><td><SharePoint:SchedulePicker ID="SchedulePicker" runat="server" /></td></tr>
            <tr>
                <td></td>
                <td>
                    <asp:Button ID="btnAddOrUpdate" runat="server" Text="Add" />
                    <asp:Button ID="btnDelete" runat="server" Text="Delete" />
                    <asp:Button ID="btnEdit" runat="server" Text="Edit script" />
                    <asp:Button ID="refresh" runat="server" Text="Refresh" />
                </td>
            </tr>
            <tr><td>Script</td><td><SharePoint:InputFormTextBox ID="txtPowerShellScript" runat="server" TextMode="MultiLine" Rows="12" Columns="80" ReadOnly="true" /></td></tr>
        </table>
    </form>
</body>
</html>
