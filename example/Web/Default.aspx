<%@ Page Language="C#" %>
<%@ Register Assembly="NBusiness" Namespace="NBusiness.Data.Web" TagPrefix="nb" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Shop</title>
</head>
<body>
    <form id="Form" runat="server">
        <nb:EntityDataSource ID="Customers" runat="server" AssemblyName="Shop" TypeName="Shop.CustomerCollection" />
        <nb:Scaffolding ID="Scaffolding" runat="server" DataSourceID="Customers" AllowPaging="true" PageSize="5" />
    </form>
</body>
</html>
