/*
 * Builds an admin page chosen by the action request parameter: an order list, label printing for
 * products held in session under print_codes, a session list of catalog items whose Amount is
 * raised or lowered, and batch price recalculation by module key and tree node. OnInit redirects
 * anonymous users to login, then creates every dynamic control and attaches its handlers, so
 * postback events can fire. OnLoad renders the label sheet once the print position has been
 * posted. Handlers update the session lists or save catalog objects in a Binder transaction, write
 * errors into errorDiv, and reload the same URL so OnInit rebuilds from the new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using DynamicObjects;
using EvnoTia;
using StormCMS.Controls;
using System.IO;

namespace StormCMS
{
    public class Admin : StormCMSPage
    {
        /// <summary>
        /// These three divs are created with the page object, but they only get their CSS classes
        /// and their places under contentDiv in OnInit. errorDiv sits inside headerDiv, so messages
        /// written by the handlers appear in the header.
        /// </summary>
        private HtmlGenericControl mainDiv = new HtmlGenericControl("DIV");
        private HtmlGenericControl headerDiv = new HtmlGenericControl("DIV");
        private HtmlGenericControl errorDiv = new HtmlGenericControl("DIV");
        /// <summary>
        /// Created only by the print_codes branch of OnInit, and read by OnLoad under the same
        /// condition: a non-empty print_codes list in session.
        /// </summary>
        private TextBox printPosTextBox;
        /// <summary>
        /// Created only by the ceny branch; prepocetDph_Click tests it for null because on any
        /// other action it stays unset.
        /// </summary>
        private DropDownList dl_ModuleKey;
        /// <summary>
        /// Never assigned in this class; OnInit adds headerDiv and mainDiv as its children, so it
        /// must already refer to a control when OnInit runs.
        /// </summary>
        protected HtmlGenericControl contentDiv;
        
        /// <summary>
        /// Session-held SortedList of polozkaZbozi keyed by catalog primary key. SortedList keeps
        /// ascending key order, which is the order OnInit draws the rows in.
        /// </summary>
        protected SortedList<int, polozkaZbozi> polozky
        {
            get
            {
                if (Session["polozky_zbozi"] != null)
                {
                    return (SortedList<int, polozkaZbozi>)Session["polozky_zbozi"];
                }
                // On first access an empty list is created and stored under polozky_zbozi, so
                // later reads in the same session return this list rather than a new one.
                SortedList<int, polozkaZbozi> list = new SortedList<int, polozkaZbozi>();
                Session["polozky_zbozi"] = list;
                return list;
            }
        }
        /// <summary>
        /// Runs after OnInit has added printPosTextBox to the tree, so its Text now holds the
        /// posted position rather than the default "1"; that is why the labels are built here and
        /// not in OnInit.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (this.Page.Request["action"] == "print_codes")
            {
                SortedList<int, DObject> list = (SortedList<int, DObject>)Session["print_codes"];
                if ((list != null) && (list.Count != 0))
                {
                    // Default label markup; a file at ~/admin/templates/codeprint.inc replaces it
                    // whole when that file exists.
                    string template = "<div class=\"codePrint\">" +
                        "  \t<img src=\"{CodeBarUrl}\"/>" +
                        "  \t<div>Název: {Name}</div> " +
                        "  \t<div>Cena bez DPH:  {Price:### ### ##0.0} Kč</div> " +
                        "</div>";
                    string templatePath = Server.MapPath("~/admin/templates/codeprint.inc");
                    if (System.IO.File.Exists(templatePath))
                    {
                        template = System.IO.File.ReadAllText(templatePath);
                    }
                    //prazdne codes
                    int Pos = Convert.ToInt32(printPosTextBox.Text);
                    // Pos - 1 empty label cells come before the first real label; e.g. Pos 3 adds
                    // two empty cells, so printing starts at the third position. Pos 1 or less
                    // adds none, and non-numeric text makes Convert.ToInt32 throw.
                    for (int i = 1; i < Pos; i++)
                    {
                        mainDiv.Controls.Add(new LiteralControl("<div class=\"codePrint\">" + "</div>"));
                    }
                    foreach (DObject doCode in list.Values)
                    {
                        // Tag holds the number of copies per product, and an unset Tag means one
                        // copy. The int cast below needs Tag to hold a boxed int, which is what
                        // both this line and inputCodeCount_ServerChange store.
                        if (doCode.Tag == null) doCode.Tag = 1;
                        // {CodeBarUrl} is replaced first with a cmssystem.aspx barcode link built
                        // from the product's Code; the rest of the template then goes to
                        // doCode.ToString.
                        string code = doCode.ToString(template.Replace("{CodeBarUrl}", "cmssystem.aspx?cm_action=getBarcode&code=" + doCode["Code"].AsStringN));
                        // Tag 3 adds the same rendered label three times in a row; Tag 0 or less
                        // adds none.
                        for (int i = 1; i <= (int)doCode.Tag; i++)
                        {
                            mainDiv.Controls.Add(new LiteralControl(code));
                        }
                    }
                    mainDiv.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));
                }
            }
        }
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // The redirect passes true, which ends the request, so nothing below runs for an
            // anonymous user.
            if (StormSystem.LoggedUser == null)
            {
                Response.Redirect("Default.aspx?cm_action=login", true);
            }

            contentDiv.Controls.Add(headerDiv);
            headerDiv.Attributes["class"] = "noPrintDiv";
            headerDiv.Controls.Add(errorDiv);
            errorDiv.Attributes["class"] = "error";
            contentDiv.Controls.Add(mainDiv);
            mainDiv.Attributes["class"] = "printDiv";
            // A missing action becomes "" so ToLower cannot fail; an unknown action matches no
            // case and leaves mainDiv empty.
            string actionAdmin = "";
            if (this.Page.Request["action"] != null)
            {
                actionAdmin = this.Page.Request["action"];
            }
            switch (actionAdmin.ToLower())
            {
                case "orders": 
                    DObjectListControl objectListControl = new DObjectListControl();
                    objectListControl.AllowDetail = true;
                    objectListControl.DetailHref = "Admin.aspx?cm_action=detail&objectName=WM07_Order&id={id}";
                    objectListControl.ObjectName = "WM07_Order";
                    objectListControl.Fields = "Date;Number;Name;Email;Phone;";
                    objectListControl.Sort = "WM07_Date DESC";
                    mainDiv.Controls.Add(objectListControl);
                    break;
                case "print_codes":
                    // When the session list is missing or empty, only an error is shown and no
                    // print controls are built, so printPosTextBox stays null; OnLoad checks the
                    // same condition before it reads it.
                    SortedList<int, DObject> doList = (SortedList<int, DObject>)Session["print_codes"];
                    if ((doList == null) || (doList.Count == 0))
                    {
                        headerDiv.Controls.Add(new LiteralControl("<div class=\"error\">Nebyly vybrány produkty pro tisk štítků. Výběr proveďte v administraci produktu volbou 'Tisk štítku'.</div>"));
                        break;
                    }

                    #region print controls
                    //pozice stitkuu
                    headerDiv.Controls.Add(new LiteralControl("<div class=\"printPosition\">Pozice tisku: "));
                    printPosTextBox= new TextBox();
                    printPosTextBox.ID = "printPosition";
                    printPosTextBox.Text = "1";
                    // AutoPostBack posts as soon as the position changes; no handler is attached,
                    // because OnLoad reads the new value directly.
                    printPosTextBox.AutoPostBack = true;
                    headerDiv.Controls.Add(printPosTextBox);
                    headerDiv.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div></div>"));
                    //seznam polozek
                    headerDiv.Controls.Add(new LiteralControl("<div class=\"list\">"));
                    headerDiv.Controls.Add(new LiteralControl("<div class=\"listHeader\">" +
                        "<div class=\"listCell\">Kód produktu</div>" +
                        "<div class=\"listCell\">Název</div>" +
                        "<div class=\"listCell\">Počet</div>" +
                        "<div class=\"cleaner\"></div></div>"));
                    foreach (DObject doCode in doList.Values)
                    {
                        if (doCode.Tag == null) doCode.Tag = 1;
                        headerDiv.Controls.Add(new LiteralControl(
                            doCode.ToString("<div class=\"listRow\"><div class=\"listCell\">{Code}</div><div class=\"listCell\">{Name}</div><div class=\"listCell\">")));
                        //textbox
                        TextBox inputCount = new TextBox();
                        // The "count_" prefix is six characters long, which
                        // inputCodeCount_ServerChange strips with Substring(6) to get the key
                        // back; e.g. count_42 gives 42.
                        inputCount.ID = "count_" + doCode.PrimaryKey;
                        inputCount.Text = doCode.Tag.ToString();
                        inputCount.AutoPostBack = true;
                        headerDiv.Controls.Add(inputCount);
                        // The handler is attached again on every request, so TextChanged can fire
                        // on the postback that carries an edited count.
                        inputCount.TextChanged += new EventHandler(inputCodeCount_ServerChange);
                        // close row
                        headerDiv.Controls.Add(new LiteralControl(doCode.ToString("</div><div class=\"cleaner\"></div></div>")));
                    }
                    headerDiv.Controls.Add(new LiteralControl("</div>"));
                    #endregion
                    break;

                case "prijem":
                case "vydej":
                    #region vydnej/prijem
                    mainDiv.Controls.Add(new LiteralControl("<div class=\"searchItem\"><div>Vyhledat položku:</div>"));
                    TextBox findTextBox;
                    findTextBox = new TextBox();
                    findTextBox.ID = "findTextBox";
                    findTextBox.Attributes.Add("autocomplete", "off");
                    findTextBox.AutoPostBack = true;
                    // Each search posts back and runs prijemAddCode_TextChanged, which adds the
                    // matching item to polozky or raises its pocet.
                    findTextBox.TextChanged += new EventHandler(prijemAddCode_TextChanged);
                    mainDiv.Controls.Add(findTextBox);
                    // Focus returns to the search box after every reload, so codes can be entered
                    // one after another.
                    this.Page.Form.DefaultFocus = findTextBox.ClientID;
                    mainDiv.Controls.Add(new LiteralControl("</div><div class=\"cleaner\"></div>"));
                    //Seznam polozek
                    mainDiv.Controls.Add(new LiteralControl("<div class=\"captions\"><div class=\"caption_catalog_code\">Kód produktu</div>" +
                        "<div class=\"caption_catalog_Name\">Název produktu</div>" +
                        "<div class=\"caption_input\">Počet</div></div>"));
                    mainDiv.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));
                    // Rows are rebuilt from the session list on each request, and the handlers
                    // that change the list redirect afterwards so this loop sees the change.
                    foreach (polozkaZbozi wp in polozky.Values)
                    {
                        mainDiv.Controls.Add(new LiteralControl(
                            wp.catalog.ToString("<div class=\"catalog_code\">{Code}</div><div class=\"catalog_Name\">{Name}</div><div class=\"input\">")));
                        //textbox
                        TextBox textCount;
                        textCount = new TextBox();
                        textCount.Text = wp.pocet.ToString();
                        // Same six-character "count_" prefix that prijemCount_TextChanged strips
                        // to find the item.
                        textCount.ID = "count_" + wp.catalog.PrimaryKey.ToString();
                        textCount.AutoPostBack = true;
                        textCount.TextChanged += new EventHandler(prijemCount_TextChanged);
                        mainDiv.Controls.Add(textCount);
                        mainDiv.Controls.Add(new LiteralControl("</div><div class=\"item_remove\">"));
                        //link odebrat
                        HtmlAnchor anchor;
                        anchor = new HtmlAnchor();
                        // The anchor's ID is the bare primary key, which itemRemove_ServerClick
                        // converts back into the int key.
                        anchor.ID = wp.catalog.PrimaryKey.ToString();
                        anchor.ServerClick += new EventHandler(itemRemove_ServerClick);                        
                        anchor.InnerText = "Odebrat ze seznamu";
                        mainDiv.Controls.Add(anchor);                        
                        mainDiv.Controls.Add(new LiteralControl("</div>"));
                        mainDiv.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));
                    }
                    //buttony
                    mainDiv.Controls.Add(new LiteralControl("<div class=\"buttons\">"));
                    Button button;
                    button=new Button();
                    button.Text = "Potvrdit příjem";
                    button.CssClass = "buttonPrijem";
                    // Both buttons act on the whole polozky list: this one adds each pocet to
                    // Amount, and the next one subtracts it.
                    button.Click += new EventHandler(potvrditPrijem_Click);
                    mainDiv.Controls.Add(button);
                    button = new Button();
                    button.Text = "Potvrdit výdej";
                    button.CssClass = "buttonVydej";
                    button.Click += new EventHandler(potvrditVydej_Click);
                    mainDiv.Controls.Add(button);
                    mainDiv.Controls.Add(new LiteralControl("</div>"));
                    mainDiv.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));
#endregion
                    break;
                case "ceny":
                    #region ceny


                    dl_ModuleKey = new DropDownList();
                    headerDiv.Controls.Add(new LiteralControl("<div class=\"admin-header-left\">"));
                    headerDiv.Controls.Add(new LiteralControl("Výběr klíče:"));
                    headerDiv.Controls.Add(dl_ModuleKey);
                    headerDiv.Controls.Add(new LiteralControl("</div>"));

                    headerDiv.Controls.Add(new LiteralControl("<div class=\"admin-header-right\">"));
                    headerDiv.Controls.Add(new LiteralControl("Přepočet dph:"));
                    HtmlSelect dl = new HtmlSelect();
                    dl.ID = "typPrepoctuDph";
                    // Value -1 means no recalculation. prepocetDph_Click acts only on the other
                    // two values: 1 computes PriceWithTax and 2 computes Price.
                    dl.Items.Add(new ListItem("(způsob přepočtu)", "-1"));
                    dl.Items.Add(new ListItem("Vypočítat cenu s DPH", "1"));
                    dl.Items.Add(new ListItem("Vypočítat cenu bez DPH", "2"));
                    headerDiv.Controls.Add(dl);
                    headerDiv.Controls.Add(new LiteralControl("Sazba DPH:"));
                    HtmlInputText tb = new HtmlInputText();
                    tb.ID = "hodnotaDph";
                    // Default rate, read as a percentage by prepocetDph_Click.
                    tb.Value = "19";                    
                    headerDiv.Controls.Add(tb);
                    headerDiv.Controls.Add(new LiteralControl("</br>"));
                    Button btn= new Button(); 
                    btn.Text = "Přepočítat vybrané";
                    btn.Click += new EventHandler(prepocetDph_Click);
                    headerDiv.Controls.Add(btn);
                    headerDiv.Controls.Add(new LiteralControl("</div>"));

                    // Distinct module keys are queried only on the first request; when any exist,
                    // the first one is selected.
                    if (!this.IsPostBack)
                    {
                        foreach (System.Data.DataRow row in StormSystem.Binder.GetRawSql("SELECT DISTINCT WM05_ModuleKey FROM WM05_Catalog ORDER BY WM05_ModuleKey").Rows)
                            dl_ModuleKey.Items.Add(row[0].ToString());
                        if (dl_ModuleKey.Items.Count > 0)
                            dl_ModuleKey.SelectedIndex = 0;
                    }

                    // With no module key selected, the tree and the price list are both skipped.
                    if (dl_ModuleKey.SelectedIndex > -1)
                    {
                        CMTreeControl tc = new CMTreeControl();
                        tc.TreePathType = StormCMS.Controls.TreePathType.Tree;
                        tc.AllowRoot = true;
                        tc.AllowEditMenu = false;
                        tc.AllowEditItem = false;
                        tc.ModuleKey = dl_ModuleKey.SelectedValue;
                        // Uses the same request parameter name, tree, that is read below and in
                        // prepocetDph_Click to narrow the catalog query.
                        tc.TreeParamName = "tree";
                        mainDiv.Controls.Add(new LiteralControl("<div class=\"admin-left\">"));                        
                        mainDiv.Controls.Add(tc);
                        mainDiv.Controls.Add(new LiteralControl("</div>"));

                        // Narrowed to the selected module key and, when a tree parameter is
                        // present, to that node and every node below it through getTreeWhere.
                        ISelect selectW05 = StormSystem.Binder["WM05_Catalog"].Where("WM05_ModuleKey={0}", dl_ModuleKey.SelectedValue);
                        if (Request["tree"] != null)
                        {
                            selectW05 = selectW05.Where(getTreeWhere(Convert.ToInt32(Request["tree"])));
                        }

                        Repeater r = new Repeater();
                        mainDiv.Controls.Add(new LiteralControl("<div class=\"admin-right\">"));
                        mainDiv.Controls.Add(r);
                        mainDiv.Controls.Add(new LiteralControl("</div>"));

                        r.ItemTemplate = new ToStringTemplate("<div class=\"admin-cenik-item\">" +
                        "\t<div>{Code}</div>" +
                        "\t<div>{Name}</div>" +
                        "\t<div><input id=\"priceInput_{id}\" type=\"text\" runat=\"server\" Value=\"{Price}\"/></div>" +                        
                        "\t<div><input id=\"priceWithTaxInput_{id}\" type=\"text\" runat=\"server\" Value=\"{PriceWithTax}\"/></div>" +                                                
                        "</div>");
                        // With page size 50 and CurrentPageIndex left at 0, only the first 50
                        // objects are bound.
                        PagedDataSource pages = new PagedDataSource();
                        pages.DataSource = selectW05.Objects;
                        pages.PageSize = 50;
                        pages.AllowPaging = true;

                        r.DataSource = pages;
                        r.DataBind();
                      
                       
                    }
                    
                    #endregion
                    break;
            }
        }

        /// <summary>
        /// Recalculates one price from the other for every catalog object that the module key and
        /// tree filter select, saving all of them in one transaction, then reloads the page.
        /// </summary>
        private void prepocetDph_Click(object sender, EventArgs e)
        {
            HtmlSelect dl = (HtmlSelect)StormCMSSystem.FindControlFullRecursive(this, "typPrepoctuDph");
            double rate = Convert.ToDouble(((HtmlInputText)StormCMSSystem.FindControlFullRecursive(this, "hodnotaDph")).Value);

            // Value 1 sets PriceWithTax = Price × (1 + rate/100), so Price 100 at rate 19 gives
            // 119. Any other value except -1 sets Price = PriceWithTax / (1 + rate/100), so 119
            // gives 100.
            if (dl.Value != "-1")
            {
                if (dl_ModuleKey != null)
                    if (dl_ModuleKey.SelectedIndex > -1)
                {
                    // All saves share one transaction. An exception on any object rolls back every
                    // save made so far and shows its message through showException.
                    object tr=StormSystem.Binder.BeginTransaction();
                    try
                    {
                    ISelect selectW05 = StormSystem.Binder["WM05_Catalog"].Where("WM05_ModuleKey={0}", dl_ModuleKey.SelectedValue);
                    if (Request["tree"] != null)
                    {
                        selectW05 = selectW05.Where(getTreeWhere(Convert.ToInt32(Request["tree"])));
                    }
                    foreach (DObject obj in selectW05.Objects)
                    {
                        //переводим
                        if (dl.Value == "1") // to PriceWithTax             
                            obj["PriceWithTax"].Value = obj["Price"].AsDoubleN * (1 + rate / 100);                        
                        else // to Price                        
                            obj["Price"].Value = obj["PriceWithTax"].AsDoubleN / (1 + rate / 100);
                        
                        //сохраняем
                        obj.Save();
                    }
                        StormSystem.Binder.CommitTransaction(tr);
                    }
                    catch (Exception ex)
                    {
                        StormSystem.Binder.RollBackTransaction(tr);
                        showException("Chyba přepočtu DPH: ", ex);
                    }
                }
            }

            //обновляем стр чтобы увидеть изменения
            Response.Redirect(Request.Url.ToString());
        }

        /// <summary>
        /// Appends to trees the ids of all WM04_Tree rows below treeId, depth first: each child id
        /// is added, then its own children. A treeId of 0 or less starts from the rows whose parent
        /// is NULL.
        /// </summary>
        private void getTreeIds(int treeId, ref List<int> trees)
        {
            string sel = "SELECT WM04_id FROM WM04_Tree WHERE ";
            if (treeId > 0) sel += "WM04_WM04_id=" + treeId; else sel += "WM04_WM04_id IS NULL";
            foreach (System.Data.DataRow idr in StormSystem.Binder.GetRawSql(sel).Rows)
            {
                // Null ids are skipped; the (int) cast requires the column to come back as an int.
                if (!Convert.IsDBNull(idr[0]))
                {
                    trees.Add((int)idr[0]);
                    getTreeIds((int)idr[0], ref trees);
                }
            }
        }
        /// <summary>
        /// Builds an OR-joined condition on WM05_WM04_id for treeId and all its descendants. E.g.
        /// node 5 with children 7 and 9, where 7 has child 12, gives trees [5, 7, 12, 9] and "
        /// WM05_WM04_id=5 OR WM05_WM04_id=7 OR WM05_WM04_id=12 OR WM05_WM04_id=9".
        /// </summary>
        private string getTreeWhere(int treeId)
        {
            string w = "";
            List<int> trees = new List<int> { treeId };
            getTreeIds(treeId, ref trees);
            foreach (int tr in trees)
            {
                if (w == "") w = " WM05_WM04_id=" + tr;
                else w += " OR WM05_WM04_id=" + tr;
            }
            return w;
        }
        /// <summary>
        /// With an exception, its Message follows the given text; a null ex shows the text alone.
        /// InnerText shows any markup as plain text.
        /// </summary>
        private void showException(string message, Exception ex)
        {
            if (ex != null)
                errorDiv.InnerText = message + ex.Message;
            else
                errorDiv.InnerText = message;
        }
        /// <summary>
        /// Subtracts each item's pocet from its catalog Amount in one transaction, and refuses the
        /// whole batch if any item has too little.
        /// </summary>
        private void potvrditVydej_Click(object sender, EventArgs e)
        {
            object tr= StormSystem.Binder.BeginTransaction();
            try
            {
                foreach (polozkaZbozi polozka in polozky.Values)
                {
                    // The catalog object is reloaded by primary key, so the check and the
                    // subtraction use the current Amount, not the copy held in session since the
                    // item was added.
                    polozka.catalog = StormSystem.Binder.GetObject("WM05_Catalog", polozka.catalog.PrimaryKey);
                    // E.g. Amount 5 with pocet 7 throws, and the rollback undoes the items already
                    // saved; Amount 7 with pocet 7 passes and leaves 0.
                    if (polozka.catalog["Amount"].AsDoubleN < polozka.pocet)
                        throw new Exception(polozka.catalog.ToString("Aktuelní stav položky '{Code} {Name}' je {Amount:### ##0.0} ks"));
                    polozka.catalog["Amount"].Value = polozka.catalog["Amount"].AsDoubleN - polozka.pocet;
                    polozka.catalog.Save();
                }
                
                StormSystem.Binder.CommitTransaction(tr);
                // The list is cleared only after a successful commit; on failure it stays in
                // session, so the counts can be corrected and confirmed again.
                polozky.Clear();
                // Passing false does not end the request, so no ThreadAbortException reaches the
                // catch block to roll back a transaction that is already committed.
                Response.Redirect(Request.Url.ToString(), false);
            }
            catch (Exception ex)
            {
                StormSystem.Binder.RollBackTransaction(tr);
                errorDiv.InnerText = "Chyba výdeje: " + ex.Message;
            }
        }

        /// <summary>
        /// Adds each item's pocet to its freshly reloaded catalog Amount in one transaction; unlike
        /// potvrditVydej_Click, this makes no comparison against the current Amount.
        /// </summary>
        private void potvrditPrijem_Click(object sender, EventArgs e)
        {
            object tr= StormSystem.Binder.BeginTransaction();
            try
            {
                foreach (polozkaZbozi polozka in polozky.Values)
                {
                    polozka.catalog = StormSystem.Binder.GetObject("WM05_Catalog", polozka.catalog.PrimaryKey);
                    //теперь вычисляем приход
                    polozka.catalog["Amount"].Value = polozka.catalog["Amount"].AsDoubleN + polozka.pocet;
                    polozka.catalog.Save();
                }
                StormSystem.Binder.CommitTransaction(tr);
                polozky.Clear();
                Response.Redirect(Request.Url.ToString(), false);
            }
            catch (Exception ex)
            {
                StormSystem.Binder.RollBackTransaction(tr);
                errorDiv.InnerText = "Chyba příjmu: " + ex.Message;
            }
        }

        private void itemRemove_ServerClick(object sender, EventArgs e)
        {
            // The anchor's ID is the catalog primary key set in OnInit; a key that is no longer in
            // the list is ignored, and the page is reloaded either way.
            int CatalogId = Convert.ToInt32(((HtmlAnchor)sender).ID);
            if (polozky.ContainsKey(CatalogId))
            {
                polozky.Remove(CatalogId);                
            }
            Response.Redirect(Request.Url.ToString());
        }

        #region ???
       

        /// <summary>
        /// Searches the catalog for a Code or Name containing the typed text, after dropping
        /// everything from the first " - "; e.g. "AB12 - Screw" searches for "AB12". No match shows
        /// an error. Exactly one match is added with pocet 1, or adds 1 to an existing item, and
        /// the page reloads. More matches list the first ten in errorDiv and add nothing.
        /// </summary>
        private void prijemAddCode_TextChanged(object sender, EventArgs e)
        {
            string provedenyVyhledavaciKod = ((TextBox)sender).Text;
            if (provedenyVyhledavaciKod.Contains(" - "))
            {
                provedenyVyhledavaciKod = provedenyVyhledavaciKod.Substring(0,provedenyVyhledavaciKod.IndexOf(" - "));
            }
            ISelect sel = StormSystem.Binder["WM05_Catalog"].Where("WM05_Code LIKE {0} OR WM05_Name LIKE {0}", "%" + provedenyVyhledavaciKod + "%");
            if (sel.Objects.Count == 0)
            {
                errorDiv.InnerText="Položka s kódem '" + ((TextBox)sender).Text + " nenalezena.";
            }
            else if (sel.Objects.Count == 1)
            {
                if (!polozky.ContainsKey((int)sel.Objects[0].PrimaryKey))
                {
                    polozky.Add((int)sel.Objects[0].PrimaryKey, new polozkaZbozi(sel.Objects[0], 1));
                }
                else
                {
                    polozky[(int)sel.Objects[0].PrimaryKey].pocet++;                    
                }                
                //refres stranky                
                Response.Redirect(Request.Url.ToString(),true);
            }
            else
            {
                // The count and up to ten matches are written as HTML and separated by <BR>
                // breaks.
                errorDiv.InnerHtml = "Nalezeno " + sel.Objects.Count + " záznam<BR>";
                for (int i = 0; i < 10 && i < sel.Objects.Count; i++ )
                {
                    errorDiv.InnerHtml += sel.Objects[i].ToString("Kód: {Code}, Název: {Name} <BR>");
                }
            }
        }
        /// <summary>
        /// Takes the catalog key from the textbox ID after the six-character "count_" prefix and
        /// sets that item's pocet. A value above zero is stored and the page reloads. Zero, a
        /// negative number or non-numeric text leaves pocet unchanged, and the error appears in
        /// errorDiv.
        /// </summary>
        private void prijemCount_TextChanged(object sender, EventArgs e)
        {
            int key = Convert.ToInt32(((TextBox)sender).ID.Substring(6));
            if (polozky.ContainsKey(key))
            {
                try
                {
                    double Pocet = Convert.ToDouble(((TextBox)sender).Text);

                    if (Pocet > 0)
                    {
                        polozky[key].pocet = Pocet;                        
                    }
                    else
                        throw new Exception("Počet nesmí být záporný");

                    Response.Redirect(Request.Url.ToString(), true);
                }
                catch (Exception ex)
                {
                    errorDiv.InnerText = "Chyba výdeje: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Redirects to the result of URL.ChangeQuery called with the current URL and id set to the
        /// selected object's primary key.
        /// </summary>
        private void orders_OnObjectDetail(object sender, DSelectedObjectChangedEventArgs e)
        {
            Response.Redirect(URL.ChangeQuery(Request.Url.ToString(), "id=" + e.NewObject.PrimaryKey));
        }

        /// <summary>
        /// Sets the copy count (Tag) of the print_codes entry whose key follows "count_" in the
        /// textbox ID, then reloads; e.g. ID count_42 with text 3 prints product 42 three times.
        /// Non-numeric text makes Convert.ToInt32 throw before anything changes.
        /// </summary>
        private void inputCodeCount_ServerChange(object sender, EventArgs e)
        {
            int key = Convert.ToInt32(((TextBox)sender).ID.Substring(6));
            int val = Convert.ToInt32(((TextBox)sender).Text);
            SortedList<int, DObject> doList = (SortedList<int, DObject>)Session["print_codes"];

            if (doList != null)
                if (doList.ContainsKey(key))
                {
                    doList[key].Tag = val;
                }
            Response.Redirect(Request.Url.ToString(), true);
        }
        #endregion
        /// <summary>
        /// One row of the polozky list: the catalog DObject, which is replaced by a fresh copy on
        /// confirmation, and pocet, stored as a double.
        /// </summary>
        public class polozkaZbozi
        {
            public DObject catalog;
            public double pocet;

            public polozkaZbozi(DObject catalog, double pocet)
            {
                this.catalog = catalog;
                this.pocet = pocet;
            }
        }
    }

}
