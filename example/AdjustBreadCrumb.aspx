<%@ Page Language="C#" MasterPageFile="~/Site.master" %>
<%@ Register TagPrefix="GalvoRix" Namespace="GalvoRix" Assembly="GalvoRix" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <div id="ctl00_PlaceHolderMain_ContentMap">Home</div>
  <GalvoRix:GalvoRixAdjustBreadCrumbWebPart ID="AdjustBreadCrumb" runat="server" />
</asp:Content>
