<%@ Page Language="C#" %>
<%@ Register TagPrefix="ex" TagName="NoteList" Src="~/data/NoteList.ascx" %>
<script runat="server">
    void Add_Click(object sender, EventArgs e)
    {
        notes.Insert();
        log.InsertParameters["line"].DefaultValue = "add";
        log.Insert();
    }

    void Clear_Click(object sender, EventArgs e)
    {
        notes.Delete();
        log.InsertParameters["line"].DefaultValue = "clear";
        log.Insert();
    }
</script>
<html>
<body>
    <form runat="server">
        <asp:SqlDataSource ID="notes" runat="server" ProviderName="Npgsql"
            ConnectionString="<%$ ConnectionStrings:example %>"
            SelectCommand="SELECT text FROM notes"
            InsertCommand="INSERT INTO notes (text) VALUES (@text)"
            DeleteCommand="DELETE FROM notes">
            <InsertParameters>
                <asp:ControlParameter Name="text" ControlID="note" PropertyName="Text" />
            </InsertParameters>
        </asp:SqlDataSource>
        <asp:SqlDataSource ID="log" runat="server" ProviderName="Npgsql"
            ConnectionString="<%$ ConnectionStrings:example %>"
            SelectCommand="SELECT line FROM log"
            InsertCommand="INSERT INTO log (line) VALUES (@line)">
            <InsertParameters>
                <asp:Parameter Name="line" />
            </InsertParameters>
        </asp:SqlDataSource>
        <asp:TextBox ID="note" runat="server" />
        <asp:Button ID="add" runat="server" Text="Add" OnClick="Add_Click" />
        <asp:Button ID="clear" runat="server" Text="Clear" OnClick="Clear_Click" />
        <ex:NoteList ID="list" runat="server" DataSourceID="notes" />
    </form>
</body>
</html>
