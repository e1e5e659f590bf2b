using System;
using DynamicObjects;
using System.Security.Permissions;

namespace StormCMS
{
    /// <summary>
    /// Stranka pro tisk pomoci formulare pdf.
    /// </summary>
    [PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name="FullTrust")]
    public class PrintPage : StormCMSPage
    {

        /// <summary>
        /// Uzivatelske skupiny, ktere maji pravo tisknout.
        /// </summary>
        public string AdminGroups
        {
            get { return adminGroups; }
            set { adminGroups = value; }
        }

        /// <summary>
        /// Url, kterou je presmerovano pri pokusu o tisk neopranenym uzivatelem.
        /// </summary>
        public string LoginUrl
        {
            get { return loginUrl; }
            set { loginUrl = value; }
        }

        /// <summary>
        /// Nazev requestu, ktery identifikuje primarni klic tisknuteho objektu.
        /// </summary>
        public string ObjectRequestId
        {
            get { return objectRequestId; }
            set { objectRequestId = value; }
        }

        /// <summary>
        /// Nazev tisknuteho objektu.
        /// </summary>
        public string ObjectName
        {
            get { return objectName; }
            set { objectName = value; }
        }

        /// <summary>
        /// Cesta k vytvorenemu souboru.
        /// </summary>
        public string OutputFile
        {
            get { return outputFile; }
            set { outputFile = value; }
        }

        /// <summary>
        /// Cesta k souboru s konfiguraci generovani pdf.
        /// </summary>
        public string ConfigFile
        {
            get
            {
                if (!string.IsNullOrEmpty(configFile))
                {
                    return configFile;
                }
                // Without an explicit ConfigFile, the path comes from ReportFile with the whole
                // path lowercased. "Forms/Bill.PDF" gives "forms/bill.cfg", and an empty
                // ReportFile gives "".
                return reportFile.ToLower().Replace(".pdf", ".cfg");
            }
            set { configFile = value; }
        }

        /// <summary>
        /// Cesta k PDF formulari.
        /// </summary>
        public string ReportFile
        {
            get { return reportFile; }
            set { reportFile = value; }
        }


        private string reportFile = "";
        private string configFile;
        private string objectRequestId = "objectid";
        private string outputFile;
        private string adminGroups = "";
        private string loginUrl = "/admin/Default.aspx?cm_action=login";
        private string objectName;

        /// <summary>
        /// Vytvori PDF soubor podle specifikovaneho formulare.
        /// Strana je pri vytvoreni PDF souboru presmerovana na tvorbu PDF stranky.
        /// </summary>
        public void Print()
        {
            DObject theObject = null;
            // An object is loaded only when ObjectName is set and the request value named by
            // ObjectRequestId is non-empty. Otherwise the paths are used as given and no object is
            // passed.
            if (!string.IsNullOrEmpty(objectName))
            {
                if (!string.IsNullOrEmpty(Request[objectRequestId]))
                {
                    theObject = StormCMSSystem.Binder.GetObject(objectName, Request[objectRequestId]);
                }
            }

            string configFile = this.ConfigFile;
            if (theObject != null)
                configFile = theObject.ToString(configFile);

            string reportFile = this.reportFile;
            if (theObject != null)
                reportFile = theObject.ToString(reportFile);

            string outputFile = this.outputFile;
            if (theObject != null)
                outputFile = theObject.ToString(this.outputFile);

            System.Collections.Generic.Dictionary<string, object> variables = new System.Collections.Generic.Dictionary<string, object>();
            // The page itself is available to PDF generation as the variable "sender".
            variables.Add("sender", this);

            // MapPath is applied only here. outputFile stays virtual so the transfer below can
            // serve the generated file.
            StormCMSSystem.PDFPrint(MapPath(outputFile), MapPath(configFile), MapPath(reportFile), theObject, variables);

            Response.Clear();
            Response.ContentType = "application/pdf";
            // The file is already written at this point. Server.Transfer ends processing of this
            // page.
            Server.Transfer(outputFile);
        }

        /// <summary>
        /// Zaalamuje text do radku pevne delky. Vyuziva se pri tvorbe tisku pro dlouhe texty, ktere maji byt zarovnany.
        /// </summary>
        /// <param name="text">Text, ktery se ma zalamovat.</param>
        /// <param name="lineLength">Delka radku.</param>
        /// <returns>Zalamovany text.</returns>
        public string FormatLongText(string text, int lineLength)
        {
            string result = "";
            // All three line-ending styles split lines, and an empty line still yields one
            // separator.
            foreach(string line in text.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
            {
                string myLine = line;
                // lineLength must be greater than zero, or the line never gets shorter.
                while (myLine.Length > lineLength)
                {
                    // The separator is a literal backslash followed by n, not a newline. "abcdefg"
                    // with length 3 gives abc\ndef\ng\n.
                    result += myLine.Substring(0, lineLength) + "\\n";
                    myLine = myLine.Substring(lineLength);
                }
                result += myLine + "\\n";
            }
            return result;
        }

        /// <summary>
        /// Pri spusteni stranky probehne kontrola opravneni uzivatele a v pripade uspeho se spusti tisk.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            //check admin permission
            if (!string.IsNullOrEmpty(adminGroups))
            {
                // Groups are separated by ";" and empty entries are ignored.
                if (EvnoTia.StormSystem.LoggedUser == null || !LoggedUser.IsInGroups(true, adminGroups.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)))
                {
                    // A request already carrying cm_action=login is neither redirected nor
                    // printed.
                    if (Request["cm_action"] != "login")
                    {
                        //if there is login page use it
                        if (!string.IsNullOrEmpty(loginUrl))
                        {
                            Server.Transfer(loginUrl);
                            return;
                        }
                        //redirect to login action otherwise
                        Response.Redirect(StormCMSSystem.ChangeUrl("cm_action=login&backUrl=" + Request.Url.ToString(), false, new string[0]));
                        return;
                    }
                    return;
                }
            }
            Print();
        }

    }
}
