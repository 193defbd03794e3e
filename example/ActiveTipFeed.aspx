<%@ Page Language="C#" MasterPageFile="~/Site.master" %>
<%@ Register TagPrefix="GalvoRix" Namespace="GalvoRix" Assembly="GalvoRix" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <GalvoRix:GalvoRixActiveTipWebPart ID="ActiveTipFeed" runat="server" />
</asp:Content>
