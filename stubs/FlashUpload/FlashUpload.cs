// Stand-in for the FlashUpload control, written from what StormCMS's Controls/DSystemControl.cs uses
// (cm_action=multifileupload). Flash no longer runs, so the control renders a plain multi-file input and
// a button; the browser posts the chosen files as multipart/form-data to UploadPage with QueryParameters
// as its query string (the page's cm_action=upload|uploadimage reads them from there and saves each
// posted file), then runs the OnUploadComplete script. The caller names the class without a namespace.
using System;
using System.Linq;
using System.Web;
using System.Web.UI;

public class FlashUpload : Control
{
    /// <summary>The page the files are posted to.</summary>
    public string UploadPage { get; set; }

    /// <summary>Allowed files as a pattern list, e.g. "*.gif; *.png; *.jpg".</summary>
    public string FileTypes { get; set; }

    /// <summary>What the allowed files are, shown as the input's label.</summary>
    public string FileTypeDescription { get; set; }

    /// <summary>The query string sent with the files, e.g. "cm_action=uploadImage&amp;ObjectName=WM03_Gallery".</summary>
    public string QueryParameters { get; set; }

    /// <summary>Script run when every file has been posted.</summary>
    public string OnUploadComplete { get; set; }

    protected override void Render(HtmlTextWriter writer)
    {
        string url = (UploadPage ?? "") + (string.IsNullOrEmpty(QueryParameters) ? "" : "?" + QueryParameters);
        string accept = string.Join(",", (FileTypes ?? "").Split(';').Select(t => t.Trim().TrimStart('*')).Where(t => t.StartsWith(".") && t != ".*"));
        string send = "var f=document.getElementById(" + HttpUtility.JavaScriptStringEncode(ClientID + "_files", true) + "),s=document.getElementById("
            + HttpUtility.JavaScriptStringEncode(ClientID + "_state", true) + ");if(!f.files.length)return;var d=new FormData();"
            + "for(var i=0;i<f.files.length;i++)d.append(" + HttpUtility.JavaScriptStringEncode(UniqueID, true) + ",f.files[i]);"
            + "var x=new XMLHttpRequest();x.open('POST'," + HttpUtility.JavaScriptStringEncode(url, true) + ");"
            + "x.onload=function(){if(x.status<400){s.innerHTML='';" + OnUploadComplete + ";}else s.innerHTML='Chyba '+x.status;};"
            + "x.onerror=function(){s.innerHTML='Chyba';};s.innerHTML='...';x.send(d);";

        writer.Write("<div id=\"" + ClientID + "\" class=\"flashUpload\">");
        if (!string.IsNullOrEmpty(FileTypeDescription))
            writer.Write("<label for=\"" + ClientID + "_files\">" + HttpUtility.HtmlEncode(FileTypeDescription) + "</label> ");
        writer.Write("<input type=\"file\" id=\"" + ClientID + "_files\" multiple=\"multiple\"");
        if (accept != "")
            writer.Write(" accept=\"" + HttpUtility.HtmlAttributeEncode(accept) + "\"");
        writer.Write(" /> <input type=\"button\" value=\"Nahrát\" onclick=\"" + HttpUtility.HtmlAttributeEncode("(function(){" + send + "})();") + "\" />");
        writer.Write(" <span id=\"" + ClientID + "_state\"></span></div>");
    }
}
