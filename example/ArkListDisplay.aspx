<%@ Page Language="C#" MasterPageFile="~/Site.master" %>
<%@ Register TagPrefix="GalvoRix" Namespace="GalvoRix" Assembly="GalvoRix" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <GalvoRix:ArkListDisplayWebPart ID="ArkListDisplay" runat="server" />
  <p><a href="ArkListDisplay.aspx?export=tasks">Export the tasks</a></p>
</asp:Content>
