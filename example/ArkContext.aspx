<%@ Page Language="C#" MasterPageFile="~/Site.master" %>
<%@ Register TagPrefix="GalvoRix" Namespace="GalvoRix" Assembly="GalvoRix" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <GalvoRix:ArkContextWebPart ID="ArkContext" runat="server" />
</asp:Content>
