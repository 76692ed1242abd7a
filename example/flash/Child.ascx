<%@ Control Language="C#" Inherits="Flash.Web.UI.UserControl" %>
<script runat="server">
    protected override void OnCreate(FlashEventArgs e)
    {
        ViewState["value"] = "new";
        Listen["rename"].Listen += Rename;
    }

    void Rename(FlashEventArgs e)
    {
        ViewState["value"] = e.Value["text"];
    }

    protected override void OnRender(FlashEventArgs e)
    {
        e.Value["value"] = ViewState["value"];
    }
</script>
