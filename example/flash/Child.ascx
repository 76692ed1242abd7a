<%@ Control Language="C#" Inherits="Flash.Web.UI.UserControl" %>
<script runat="server">
    protected override void OnCreate(FlashEventArgs e)
    {
        ViewState["value"] = "new";
        Listen["rename"].Listen += Rename;
        Listen["grow"].Listen += Grow;
    }

    public void Rename(FlashEventArgs e)
    {
        ViewState["value"] = e.Value["text"];
    }

    void Grow(FlashEventArgs e)
    {
        ViewState["value"] = ViewState["value"] + "+";
        Parent.Controls.Add(new LiteralControl((string)ViewState["value"]));
    }

    protected override void OnRender(FlashEventArgs e)
    {
        e.Value["value"] = ViewState["value"];
    }
</script>
