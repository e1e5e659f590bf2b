<%@ WebService Language="C#" Class="StormCMS.CMSWebService" %>
