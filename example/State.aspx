<%@ Page Language="C#" %>
<%@ Register TagPrefix="ex" TagName="State" Src="~/State.ascx" %>
<html>
<body>
    <form runat="server">
        <ex:State ID="state" runat="server" />
    </form>
</body>
</html>
