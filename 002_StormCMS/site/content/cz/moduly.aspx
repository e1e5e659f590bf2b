<%@ Page Language="C#" Inherits="StormCMS.StormCMSPage" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <meta charset="utf-8" />
  <title>Anketa, diskuse a novinky</title>
</head>
<body>
  <form id="form1" runat="server">
    <nav id="menu"><cms:CMMenuControl ID="mainMenu" ModuleKey="main" runat="server" /></nav>
    <div id="inquiry"><cms:CMInquiryControl ID="inquiry" ModuleKey="anketa" runat="server" /></div>
    <div id="newsletter"><cms:CMNewsLetterControl ID="newsletter" ModuleKey="novinky" runat="server" /></div>
    <div id="discussion"><cms:CMDiscussionControl ID="discussion" ModuleKey="diskuse" runat="server"
      AdminMailAddress="redakce@stormcms.test" SenderMailAddress="web@stormcms.test"
      AdminMailSubject="Nový komentář: {Title}" AdminMailTemplate="{Name} napsal(a): {Text}"
      ClientMailSubject="Odpověď na váš komentář" ClientMailTemplate="Na váš komentář odpověděl(a) {Name}: {Text}" /></div>
    <div id="visits">Návštěv: <cms:CMStatsInfoControl ID="stats" ModuleKey="web" TemplateFile="stats.html" runat="server">
      <cms:StatsInterval Name="VisitsToday" Days="1" />
    </cms:CMStatsInfoControl></div>
    <div id="openhours"><cms:CMOpenHoursControl ID="openHours" RowsDefinition="1;2;3;4;5;6;7" DropDownInterval="0" runat="server"
      XmlValue="&lt;OpenHourValue&gt;&lt;OpenHour RowId=&quot;1&quot;&gt;&lt;From&gt;08:00:00&lt;/From&gt;&lt;To&gt;17:00:00&lt;/To&gt;&lt;/OpenHour&gt;&lt;/OpenHourValue&gt;" /></div>
    <div id="like"><cms:FBLikeButton ID="like" Url="http://127.0.0.1/content/cz/moduly.aspx" runat="server" /></div>
    <div id="message"><cms:CMMessageControl ID="message" Message="Vítejte na našem webu." runat="server" /></div>
    <div id="popup"><cms:AjaxPopupControl ID="ajaxPopup" runat="server"><Template><a href="#" onclick="{doPopup};return false;">Více</a></Template></cms:AjaxPopupControl></div>
    <div id="rss"><cms:CMRssReaderControl ID="rss" FeedUrls="<%$ AppSettings:RssReaderFeedUrls %>" PageSize="2" UseDates="true" runat="server" /></div>
    <div id="nocontent"><cms:NoContentControl ID="noContent" runat="server" /></div>
  </form>
</body>
</html>
