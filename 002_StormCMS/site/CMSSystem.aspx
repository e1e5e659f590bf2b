<%@ Page Language="C#" Inherits="StormCMS.CMSSystem" %>
