<%@ Control Language="C#" Inherits="Extensions.Web.UI.UserControl" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.Data" %>
<script runat="server">
    SqlDataSource Source(string id)
    {
        return (SqlDataSource)DataBoundControlHelperFindControl(this, id);
    }

    protected override void ExtensionsDataBind(DataTable table)
    {
        rows.DataSource = table;
        rows.DataBind();
        logLines.Text = ((DataView)Source("log").Select(DataSourceSelectArguments.Empty)).Count.ToString();
    }

    protected override void ExtensionsTransaction(List<SqlDataSource> SqlDataSourceCollection)
    {
        SqlDataSourceCollection.Add(Source("notes"));
        SqlDataSourceCollection.Add(Source("log"));
    }
</script>
<ul>
<asp:Repeater ID="rows" runat="server">
    <ItemTemplate><li class="note"><%# Eval("text") %></li></ItemTemplate>
</asp:Repeater>
</ul>
<p>Log lines: <asp:Label ID="logLines" runat="server" /></p>
