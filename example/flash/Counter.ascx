<%@ Control Language="C#" Inherits="Flash.Web.UI.UserControl" %>
<%@ Register TagPrefix="ex" TagName="Child" Src="~/flash/Child.ascx" %>
<script runat="server">
    protected override void OnCreate(FlashEventArgs e)
    {
        ViewState["count"] = 0;
        Listen["add"].Listen += Add;
    }

    void Add(FlashEventArgs e)
    {
        ViewState["count"] = (int)ViewState["count"] + int.Parse((string)e.Value["step"]);
    }

    protected override void OnRender(FlashEventArgs e)
    {
        e.Value["count"] = ViewState["count"];
        e.Value["url"] = WholeUrl("~/flash/Counter.ascx");
    }
</script>
<ex:Child ID="child" runat="server" FormID="child" />
