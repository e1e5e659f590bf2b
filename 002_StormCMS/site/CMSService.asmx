<%@ WebService Language="C#" Class="StormCMS.CMSService" %>
