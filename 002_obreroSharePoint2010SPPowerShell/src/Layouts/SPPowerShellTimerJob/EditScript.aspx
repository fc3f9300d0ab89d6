<%@ Page Language="C#" AutoEventWireup="true" Inherits="obrero.SharePoint2010.SPPowerShellTimerJob.Layouts.SPPowerShellTimerJob.EditScript" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head>
    <title>Edit PowerShell Script</title>
</head>
<body>
    <form id="form1" runat="server">
        <h1>Script of <asp:Label ID="lblJobName" runat="server" /></h1>
        <SharePoint:InputFormTextBox ID="txtScript" runat="server" TextMode="MultiLine" Rows="20" Columns="100" />
        <br />
        <asp:Button ID="btnSave" runat="server" Text="Save" />
        <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
    </form>
</body>
</html>
