<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="BELRENO.Default" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>TestGrid</title>
    <style>
        .MissingData { background-color: #e0e0e0; color: #808080; }
        .LessMinimum { background-color: #f4b0b0; }
        .MoreMaximum { background-color: #f4d890; }
        .InBetween { background-color: #b8e8b8; }
        .MetricName { font-weight: bold; }
        .DrillDown { cursor: help; }
    </style>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Panel ID="Panel1" runat="server">
            Month (MM-yyyy): <asp:TextBox ID="dpMonthYear" runat="server" />
            <asp:Button ID="btnRefresh" runat="server" Text="Refresh" OnClick="btnRefresh_Click" />
            <asp:Button ID="btnRefreshData" runat="server" Text="Refresh data" OnClick="btnRefreshData_Click" />
        </asp:Panel>
        <asp:Panel ID="Panel3" runat="server">
            <asp:Label ID="lblNoData" runat="server" />
        </asp:Panel>
        <asp:Panel ID="Panel4" runat="server">
            <asp:DropDownList ID="cmbCustomers" runat="server" />
            <asp:GridView ID="dataMonthly" runat="server" OnRowDataBound="ChangeRowColor" />
        </asp:Panel>
    </form>
</body>
</html>
