<%@ Page Language="C#" MasterPageFile="~/Site.master" %>
<%@ Register TagPrefix="GalvoRix" Namespace="GalvoRix" Assembly="GalvoRix" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <GalvoRix:ArkListInsertWebPart ID="ArkListInsert" runat="server" />
  <asp:Button ID="PostBack" runat="server" Text="Add a task (post back)" />
</asp:Content>
