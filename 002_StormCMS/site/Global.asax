<%@ Application Language="C#" Inherits="StormCMS.Global" %>
