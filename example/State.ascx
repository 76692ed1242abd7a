<%@ Control Language="C#" Inherits="Extensions.Web.UI.UserControl" %>
<script runat="server">
    int Count
    {
        get { return ViewState["count"] == null ? 0 : (int)ViewState["count"]; }
        set { ViewState["count"] = value; }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (!IsPostBack)
            StateSession["count"] = 0;
    }

    void Add_Click(object sender, EventArgs e)
    {
        Count++;
        StateSession["count"] = Convert.ToInt32(StateSession["count"]) + 1;
    }

    void Start_Click(object sender, EventArgs e)
    {
        PageMultiThreadStart(Work, "work");
    }

    // Work that takes a couple of seconds and leaves its result in StateSession.
    void Work()
    {
        System.Threading.Thread.Sleep(2000);
        int sum = 0;
        for (int i = 1; i <= 100; i++)
            sum += i;
        StateSession["work"] = sum;
    }

    protected override void OnPreRender(EventArgs e)
    {
        count.Text = Count.ToString();
        sessionCount.Text = Convert.ToString(StateSession["count"]);
        alive.Text = PageThreadIsAlive("work").ToString();
        result.Text = Convert.ToString(StateSession["work"]);
        base.OnPreRender(e);
    }
</script>
<p>View state count: <asp:Label ID="count" runat="server" /></p>
<p>Session count: <asp:Label ID="sessionCount" runat="server" /></p>
<asp:Button ID="add" runat="server" Text="Add" OnClick="Add_Click" />
<p>Thread alive: <asp:Label ID="alive" runat="server" /></p>
<p>Thread result: <asp:Label ID="result" runat="server" /></p>
<asp:Button ID="start" runat="server" Text="Start" OnClick="Start_Click" />
