/*
 * Shows a list of dynamic objects as a paged Repeater, with column filters, sortable columns, row
 * selection, detail links and a spreadsheet export. OnInit builds the control tree (div, optional
 * UpdatePanel, Repeater) and picks the default header, item and footer templates. dataBindRepeater
 * builds the query: rights, grouping, calculated fields, a SQL WHERE built from the filters, the
 * ordering and a row limit. It then loads the objects, applies in-memory filters for fields SQL
 * cannot filter, and pages the result. Postbacks from the rendered rows arrive in
 * RaisePostBackEvent, which updates the view-state fields (filters, userSort, currentPage,
 * selectedKey) and rebinds.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DynamicObjects;
using EvnoTia;
using System.Web.Configuration;


namespace StormCMS.Controls
{
	/// <summary>
	/// Holds one field's editor setup: the field, its object, the raw parameter string parsed into
	/// ParamList, and the holder and editor controls, which are filled in later by whoever builds
	/// the editor.
	/// </summary>
	public class EditorDefinition
	{
		public DFieldDefinition FieldDefinition;
		public string Parameters;
		public DObject Object;
		public string HolderId;
		public PlaceHolder Holder;
		public Control Editor;
		public ParamList ParamList;
		public object Tag;

		public EditorDefinition(DFieldDefinition fieldDefinition, string parameters, DObject @object)
		{
			FieldDefinition = fieldDefinition;
			Parameters = parameters;
			Object = @object;
			ParamList = new ParamList(parameters, true);

			// Walks the keys by index and rewrites values in place, so after parsing every '#' in
			// a value becomes ';', e.g. a value "a#b" is stored as "a;b".
			for (int i = 0; i < ParamList.Keys.Count; i++)
			{
				string key = ParamList.Keys[i];
				if (ParamList[key].Contains("#"))
				{
					ParamList[key] = ParamList[key].Replace("#", ";");
				}
			}
		}
	}

	/// <summary>
	/// Inner markup of the control is parsed into the CalcFields property. Fields marked
	/// ViewStateField hold the per-user state that the postback handlers change between requests.
	/// </summary>
	[ParseChildren(true, "CalcFields")]
	[PersistChildren(false)]
	[ViewState]
	public class DObjectListControl : ResourceControl, IPostBackEventHandler, INamingContainer
	{
		/// <summary>
		/// Maps a field name to the raw text the user typed in that column's filter; entries with
		/// an empty value are ignored when binding.
		/// </summary>
		[ViewStateField]
		private Dictionary<string, string> filters = new Dictionary<string, string>();
		
		/// <summary>
		/// Empty means no user sort; otherwise the first character is the direction ('+' ascending,
		/// '-' descending) and the rest is the field name, e.g. "-Price".
		/// </summary>
		[ViewStateField]
		internal string userSort = "";
		
		private string objectName = "";
		private string filter = "";
		private string sort = "";
		private string cssClass = "";
		private string fields = "";
		private string groupBy = "";
		
		/// <summary>
		/// Row limit for the query; only values above zero are applied, so the default -1 means no
		/// limit.
		/// </summary>
		private int top = -1;
		private string detailHref = "";
		private string backUrl = "";
		
		private string exportCSVControlId = "";

		private bool allowPageSize = true;
        public bool AllowPageSize
        {
            get { return allowPageSize; }
            set { allowPageSize = value; }
        }

	    /// <summary>
	    /// Uses the definition of an externally supplied select when there is one, otherwise looks
	    /// it up by ObjectName through Binder.
	    /// </summary>
	    internal DObjectDefinition definition
	    {
            get
            {
                if (dataSelect != null)
                    return dataSelect.Definition;
                return Binder.GetDefinition(ObjectName);
            }
        }


        /// <summary>
        /// Reads the UseDevex app setting; bool.Parse throws on any text other than a boolean, and
        /// a true value makes OnInit throw.
        /// </summary>
        protected bool useDevex
        {
            get { 
                return WebConfigurationManager.AppSettings["UseDevex"]!=null 
                    && bool.Parse(WebConfigurationManager.AppSettings["UseDevex"]);
            }
        }

	    protected string rawSql = "";
	    public string RawSql
	    {
	        get { return rawSql; }
	        set { rawSql = value; }
	    }

	    /// <summary>
	    /// Filled from the control's inner markup; every entry is added to the select as a
	    /// calculated field on each bind.
	    /// </summary>
	    protected List<ListCalcField> calcFields = new List<ListCalcField>();
        public List<ListCalcField> CalcFields 
	    {
	        get {return calcFields;}
	    }

        private bool allowDetail = false;
        
        private bool modalDetail = false;
        
        private bool checkRights = false;

	    private bool useUpdatePanel = false;
        public bool UseUpdatePanel
	    {
	        get { return useUpdatePanel; }
	        set { useUpdatePanel = value; }
	    }



	    public string ExportCSVControlId
		{
			get { return exportCSVControlId; }
			set { exportCSVControlId = value; }
		}


	    /// <summary>
	    /// The getter prefers an assigned select; otherwise it returns the select built by the last
	    /// bind, which is null before the first bind.
	    /// </summary>
	    private ISelect dataSelect = null;
        public ISelect DataSelect
        {
            get
            {
                if (dataSelect != null)
                    return dataSelect;
                return select;
            }
            set
            {
                dataSelect = value;
            }
        }



        public bool CheckRights
        {
            get { return checkRights; }
            set { checkRights = value; }
        }

		public string DetailHref
		{
			get { return detailHref; }
			set { detailHref = value; }
		}

		public string BackUrl
		{
			get { return backUrl; }
			set { backUrl = value; }
		}

        /// <summary>
        /// Rows per repeater page; changed by the page-size dropdown handler and kept across
        /// postbacks.
        /// </summary>
        [ViewStateField]
        private int pageSize = 50;

		/// <summary>
		/// Zero-based page index passed to PagedDataSource; pageCount is recomputed from the paged
		/// source on each bind.
		/// </summary>
		[ViewStateField]
		internal int currentPage = 0;
		[ViewStateField]
		internal int pageCount = 0;

		internal DObjectList objects;
		public DObjectList Objects
		{
            get { return objects; }
		}

        private ITemplate headerTemplate;
        private ITemplate itemTemplate;
        private ITemplate footerTemplate;
        private ITemplate rowTemplate;

		public int Top
		{
			get { return top; }
			set { top = value; }
		}

		public string ObjectName
		{
			get { return objectName; }
			set { objectName = value; }
		}

		public string Filter
		{
			get { return filter; }
			set { filter = value; }
		}

		public string DataFilter
		{
			get { return filter; }
			set { filter = value; }
		}

		public string GroupBy
		{
			get { return groupBy; }
			set { groupBy = value; }
		}

		public string Sort
		{
			get { return sort; }
			set { sort = value; }
		}

		public string CSSClass
		{
			get { return cssClass; }
			set { cssClass = value; }
		}

		/// <summary>
		/// Query built by the last dataBindRepeater call; each Where, Order, Top or GroupBy call
		/// returns a new select that is assigned back here.
		/// </summary>
		internal ISelect select;


		protected HtmlGenericControl DObjectListDiv;
	    protected Repeater repeater;
	    private PagedDataSource pagedSource;

        public ITemplate HeaderTemplate
		{
			get { return headerTemplate; }
			set { headerTemplate = value; }
		}

		[TemplateContainer(typeof(RepeaterItem))]
        public ITemplate ItemTemplate
		{
			get { return itemTemplate; }
			set { itemTemplate = value; }
		}

        public ITemplate FooterTemplate
		{
			get { return footerTemplate; }
			set { footerTemplate = value; }
		}

		public string Fields
		{
			get { return fields; }
			set { fields = value; }
		}

        protected IDataBinder binder = null;



        /// <summary>
        /// Falls back to StormSystem.Binder when no binder was set; used to load definitions and
        /// the objects passed to the selection and detail events.
        /// </summary>
        public IDataBinder Binder
        {
            get
            {
                if (binder == null)
                    return StormSystem.Binder;
                return binder;
            }
            set
            {
                binder = value;
            }
        }


		/// <summary>
		/// Primary key of the highlighted row; null means nothing is selected, and the next bind
		/// then selects the first row of the current page.
		/// </summary>
		[ViewStateField]
		private object selectedKey = null;

		public object SelectedKey
		{
			get {
                return selectedKey; 
			}
			set { selectedKey = value; }
		}

		public bool AllowDetail
		{
			get { return allowDetail; }
			set { allowDetail = value; }
		}

		public bool ModalDetail
		{
			get { return modalDetail; }
			set { modalDetail = value; }
		}


		public int PageSize
		{
			get
			{
				return pageSize;
			}
			set
			{
				pageSize = value;
			}
		}

        /// <summary>
        /// Handlers of OnSelectedObjectChanged can set Cancel on the event args to keep the old
        /// selection; OnObjectDetail is raised for "Detail$" postbacks.
        /// </summary>
        public event DSelectedObjectChanged OnSelectedObjectChanged = null;
		public event DSelectedObjectChanged OnObjectDetail = null;

        internal bool isOnObjectDetail
        {
            get { return OnObjectDetail != null; }
        }


		/// <summary>
		/// Builds the child controls on every request so the repeater exists before view state and
		/// postback events are processed.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
            base.OnInit(e);

			
			HtmlGenericControl DObjectListDiv = new HtmlGenericControl("div");

            getControl("DObjectListDiv").Controls.Add(DObjectListDiv);


            // The export control is searched for across the whole page by id. Its click is wired
            // only for HtmlAnchor, HtmlInputButton and Button; any other control type is silently
            // left unwired.
            if (!string.IsNullOrEmpty(exportCSVControlId))
			{
				Control ctrl = StormCMSSystem.FindControlRecursive(Page, exportCSVControlId);
				
				if (ctrl != null)
				{
					if (ctrl is HtmlAnchor)
					{
						((HtmlAnchor)ctrl).ServerClick += export2CSV_Click;
					}
					if (ctrl is HtmlInputButton)
					{
						((HtmlInputButton)ctrl).ServerClick += export2CSV_Click;
					}
					if (ctrl is Button)
					{
						((Button)ctrl).Click += export2CSV_Click;
					}
				}
			}

            if (useDevex)
            {
                throw new Exception("Devex is not implemented");
            }


            // The repeater has a fixed ID so its items get the same client IDs on every request,
            // which postbacks and view state depend on.
            repeater = new Repeater();
            repeater.EnableViewState = true;

            repeater.ItemDataBound += rp_ItemDataBound;

            repeater.ID = "dobjectListRepeater";

            // An UpdatePanel needs a ScriptManager on the page, so one is inserted as the first
            // control of the form when none exists.
            if (useUpdatePanel)
            {
                if (ScriptManager.GetCurrent(Page) == null)
                {
                    ScriptManager manager = new ScriptManager();

                    manager.ID = "mainScriptManager";

                    Page.Form.Controls.AddAt(0, manager);
                }
                System.Web.UI.UpdatePanel p = new UpdatePanel();

                p.ID = repeater.ID + "_updatePanel";
                
                DObjectListDiv.Controls.Add(p);
                p.ContentTemplateContainer.Controls.Add(repeater);
            }
            else
            {
                DObjectListDiv.Controls.Add(repeater);
            }
            DObjectListDiv.Attributes.Add("class", "defaultView");
            // Each custom template wins; otherwise a built-in template that reads fields and
            // settings from this control is used.
            if (headerTemplate != null)
            {
                repeater.HeaderTemplate = headerTemplate;
            }
            else
            {
                repeater.HeaderTemplate = new ListHeaderTemplate(this);
            }

            if (itemTemplate != null)
            {
                repeater.ItemTemplate = itemTemplate;
            }
            else
            {
                repeater.ItemTemplate = new ListItemTemplate(this);
            }


            if (footerTemplate != null)
            {
                repeater.FooterTemplate = footerTemplate;
            }
            else
            {
                repeater.FooterTemplate = new ListFooterTemplate(this);
            }


            // Only the first request binds here. On a postback, binding happens when a postback
            // event, the page-size handler or an explicit DataBind calls dataBindRepeater.
            if (!Page.IsPostBack)
                dataBindRepeater();
		}

		private void export2CSV_Click(object sender, EventArgs e)
		{
			Export2CSV();
		}

		protected override void OnLoad(EventArgs e)
		{
            base.OnLoad(e);
		}

        /// <summary>
        /// Drops the user's filters and sort only; page, selection and the bound data stay until
        /// the next bind.
        /// </summary>
        public void ClearUserSettings()
        {
            filters = new Dictionary<string, string>();
            userSort = "";
        }

        public override void DataBind()
        {
            dataBindRepeater();
            base.DataBind();
        }

        /// <summary>
        /// Rebuilds the query and rebinds the repeater from the current state: first SQL
        /// conditions, then in-memory filters, then the automatic selection, then paging.
        /// </summary>
        private void dataBindRepeater()
		{
            // An assigned DataSelect is used as is, so RawSql only applies to a select taken from
            // the binder by object name.
            if (dataSelect != null)
            {
                select = dataSelect;
            }
            else
            {
                select = StormSystem.Binder[objectName];

                if (!string.IsNullOrEmpty(rawSql))
                {
                    select.Sql = rawSql;
                }
            }

		    select.CheckRights = checkRights;

            if (!string.IsNullOrEmpty(groupBy))
            {
                select = select.GroupBy(groupBy);
            }

            

            foreach (var item in calcFields)
            {
                select.AddCalcFieldDefinition(item.Name, item.Definition, 
                    item.Type, item.GroupBy, item.Title);
            }

            // tempFilter starts as the static Filter. Each filter entry that yields a SQL
            // condition wraps it as "( previous ) AND (condition)", so conditions nest one per
            // entry.
            string tempFilter = filter;
            List<SelectParam> p = new List<SelectParam>();
		    foreach (var item in filters)
		    {
		        if(item.Value!="")
		        {
                    string AND =tempFilter != "" ? " ( " + tempFilter + " ) AND " : "";
		            string name = item.Key;
                    string value = item.Value.Replace("*", "%");
                    // Entries for unknown or calculated fields get no SQL condition here;
                    // calculated ones are handled by the in-memory pass after loading.
                    DFieldDefinition fieldDef = select.Definition.Fields[item.Key];
                    
                    if (fieldDef != null && !fieldDef.IsCalculated)
                    {

                        if (fieldDef != null)
                        {
                            // Fields with these editors are filtered in memory after loading, not
                            // in SQL, so they are skipped here.
                            switch (fieldDef.EditorType)
                            {
                                case FieldEditorType.Text:
                                case FieldEditorType.Memo:
                                case FieldEditorType.ComboBox:
                                case FieldEditorType.ListBox:
                                case FieldEditorType.RadioButtons:
                                    continue;
                                case FieldEditorType.CheckBox:
                                    // Whole words are replaced before single letters, or the
                                    // letter rules would break them up. "true" becomes "1" and
                                    // "false" becomes "0"; the result is then matched with LIKE.
                                    value = value.ToLower().Replace("ano", "1").Replace("true", "1");
                                    value = value.Replace("ne", "0").Replace("false", "0").Replace("f", "0");
                                    value = value.Replace("n", "0").Replace("a", "1").Replace("y", "1");

                                    break;
                                // Numeric filters may start with an operator. For ">=10" the regex
                                // gives sym ">=" and val "10", and the switch below writes "(
                                // Price >= 10 )". With no operator, an unknown one such as "*", or
                                // a number that fails to parse, sym ends up empty and the entry
                                // falls through to the LIKE condition.
                                case FieldEditorType.Integer:
                                case FieldEditorType.Currency:
                                case FieldEditorType.Double:
                                    string sym="";
                                    string val= item.Value;

                                    System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"(=|==|!=|<>|<=|<|>=|>|\*|%)?(.*)");

                                    System.Text.RegularExpressions.Match m = r.Match(val);

                                    if (m.Success && m.Groups.Count>2)
                                    {
                                        sym=m.Groups[1].ToString();
                                        val = m.Groups[2].ToString();
                                    }

                                    // val is parsed with the current culture, but the SQL text is
                                    // formatted with the invariant culture, so the decimal
                                    // separator written is always '.'.
                                    double dbl = 0;
                                    try
                                    {
                                        dbl = Convert.ToDouble(val);
                                    }
                                    catch
                                    {
                                        sym = "";
                                    }

									// A recognised operator writes a numeric comparison and moves
									// to the next filter entry; any other sym leaves the switch
									// and reaches the LIKE condition below.
									switch (sym)
									{
										case "=":
											tempFilter = AND +string.Format(System.Globalization.CultureInfo.InvariantCulture, " ( {0} = {1} ) ", name, dbl);
											continue;
                                        case "==":
                                            tempFilter = AND + string.Format(System.Globalization.CultureInfo.InvariantCulture, " ( {0} = {1} ) ", name, dbl);
											continue;
										case "<>":

                                            tempFilter = AND + string.Format(System.Globalization.CultureInfo.InvariantCulture, " ( {0} <> {1} ) ", name, dbl);
											continue;
										case "!=":
                                            tempFilter = AND + string.Format(System.Globalization.CultureInfo.InvariantCulture, " ( {0} <> {1} ) ", name, dbl);
									        continue;
									    case "<":
									        tempFilter = AND + AND + string.Format(System.Globalization.CultureInfo.InvariantCulture, " ( {0} < {1} ) ", name, dbl);
									        continue;
									    case "<=":
									        tempFilter = AND + string.Format(System.Globalization.CultureInfo.InvariantCulture, " ( {0} <= {1} ) ", name, dbl);
									        continue;
									    case ">":
									        tempFilter = AND + string.Format(System.Globalization.CultureInfo.InvariantCulture, " ( {0} > {1} ) ", name, dbl);
									        continue;
									    case ">=":
									        tempFilter = AND + string.Format(System.Globalization.CultureInfo.InvariantCulture, " ( {0} >= {1} ) ", name, dbl);
									        continue;
									}
									break;
							}
                        }
                        // A prefix LIKE bound through a named parameter: the typed '*' wildcards
                        // were turned into '%', and a further '%' is appended, e.g. "1" becomes
                        // "1%".
                        tempFilter = AND + string.Format(" ( {0} LIKE @par_{0} ) ", name);
                        p.Add(new SelectParam("@par_" + name, value + "%"));
                    }
                }
            }

			// Where is called only when at least one condition exists, so with no Filter and no
			// usable entries the query stays unfiltered.
			if (tempFilter != "")
			{
				select = select.Where(tempFilter, p);
			}
			

			// Ordering priority: the user's column sort when its field exists, then the Sort
			// property, then the definition's DataSort parameter, then its Sort parameter. The
			// userSort != "" test runs first, so Substring(1) is never taken on an empty string.
			if (userSort != "" && select.Definition.Fields[userSort.Substring(1)] != null)
            {
                if (userSort.StartsWith("+"))
                    select = select.Order(userSort.Substring(1) + " ASC");
                else
                    select = select.Order(userSort.Substring(1) + " DESC");
            }
            else
            {
                if (sort != "")
                {
                    select = select.Order(sort);
                }
                else
                {
                    if (definition.Parameters["DataSort"] != "")
                    {
                        select = select.Order(definition.Parameters["DataSort"]);
                    }
                    else
                    {
                        if (definition.Parameters["Sort"] != "")
                        {
                            select = select.Order(definition.Parameters["Sort"]);
                        }
                    }
                }
            }

			if (top > 0)
			{
				select = select.Top(top);
			}

			

             // objects holds the full filtered list, not one page; paging is done only by
             // PagedDataSource below.
             objects = select.Objects;

		    // In-memory pass. List-type editors are like-matched on the stored value, Text/Memo on
		    // the field's ".Text" form, and calculated numeric fields are compared numerically.
		    // Other calculated fields are like-matched on their text. ProcessList runs once, after
		    // all filters are added.
		    bool processList = false;
		    foreach (var item in filters)
		    {
                if (item.Value != "")
                {
                    var fieldDef = select.Definition.Fields[item.Key];
                    if (fieldDef != null)
                    {
                        switch (fieldDef.EditorType)
                        {

                            case FieldEditorType.ComboBox:
                            case FieldEditorType.ListBox:
                            case FieldEditorType.RadioButtons:
                                processList = true;
                                objects.AddLikeFilter(item.Key,item.Value, false,false);
                                continue;

                            case FieldEditorType.Text:
                            case FieldEditorType.Memo:
                                processList = true;
                                objects.AddLikeFilter(item.Key + ".Text", item.Value, false, false);
                                continue;

                            case FieldEditorType.Integer:
                            case FieldEditorType.Currency:
                            case FieldEditorType.Double:
                                if (fieldDef.IsCalculated)
                                {
                                    processList = true;
                                    string sym = "";
                                    string val = item.Value;

                                    System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"(=|==|!=|<>|<=|<|>=|>|\*|%)?(.*)");

                                    System.Text.RegularExpressions.Match m = r.Match(val);

                                    if (m.Success && m.Groups.Count > 2)
                                    {
                                        sym = m.Groups[1].ToString();
                                        val = m.Groups[2].ToString();
                                    }

                                    // Integer fields parse to Int64, other numeric fields to
                                    // double. A failed parse clears sym, and an entry without a
                                    // recognised operator takes the default branch and adds no
                                    // filter.
                                    object num = 0;
                                    try
                                    {
                                        if (fieldDef.EditorType == FieldEditorType.Integer)
                                            num = Convert.ToInt64(val);
                                        else
                                        num = Convert.ToDouble(val);
                                    }
                                    catch
                                    {
                                        sym = "";
                                    }
                                    

                                    switch (sym)
                                    {
                                        case "=":
                                            objects.AddFilter(item.Key, DObjectSelectCompare.Equal, num);
                                            continue;
                                        case "==":
                                            objects.AddFilter(item.Key, DObjectSelectCompare.Equal, num);
                                            continue;
                                        case "<>":
                                            objects.AddFilter(item.Key, DObjectSelectCompare.Equal, num, true);
                                            continue;
                                        case "!=":
                                            objects.AddFilter(item.Key, DObjectSelectCompare.Equal, num, true);
                                            continue;
                                        case "<":
                                            objects.AddFilter(item.Key, DObjectSelectCompare.Less, num);
                                            continue;
                                        case "<=":
                                            objects.AddFilter(item.Key, DObjectSelectCompare.LessOrEqual, num);
                                            continue;
                                        case ">":
                                            objects.AddFilter(item.Key, DObjectSelectCompare.Grater, num);
                                            continue;
                                        case ">=":
                                            objects.AddFilter(item.Key, DObjectSelectCompare.GreaterOrEqual, num);
                                            continue;
                                        default:
                                            continue;
                                    }
                                }
                                // Non-calculated numeric fields and other editors leave the switch
                                // here; of those, only calculated fields get a like filter below,
                                // since the rest were filtered in SQL.
                                break;
                        }
                        if (fieldDef.IsCalculated)
                        {
                            processList = true;
                            objects.AddLikeFilter(item.Key + ".Text", item.Value, false, false);
                        }
                    }
                }
		    }

            if (processList)
            {
                objects.ProcessList();
            }
		    
		    if (!useDevex && objects != null)
		    {

		        // Auto-selects the first row of the current page: with pageSize 50 and currentPage
		        // 2 that is objects[100]. A cancelling OnSelectedObjectChanged handler leaves
		        // selectedKey null.
		        if(selectedKey==null && objects.Count>0)
                {
                    changeSelection(objects[(currentPage *pageSize)].PrimaryKey);
                    
                }

		        // pageCount is stored so the footer can render page links, and so it persists
		        // between postbacks.
		        pagedSource = new PagedDataSource();
                pagedSource.DataSource = objects;
                pagedSource.PageSize = pageSize;
                pagedSource.CurrentPageIndex = currentPage;

                pagedSource.AllowPaging=true;

                pageCount = pagedSource.PageCount;

		        repeater.DataSource = pagedSource;
		        repeater.DataBind();
            }
		}

        /// <summary>
        /// Handles the postback arguments produced by the rendered list: "Filter$field",
        /// "Select$key", "Sort$field", "Page$n" and "Detail$key". Each prefix is checked
        /// independently against the same argument.
        /// </summary>
        public void RaisePostBackEvent(string eventArgument)
        {
            if (eventArgument.StartsWith("Filter$"))
            {
                string filterField = eventArgument.Substring(7);

                // The filter input is posted under a name equal to the argument. If that name
                // gives nothing, any form key ending with it (case-insensitive) is used; the last
                // match wins, which allows for naming-container prefixes.
                string value = Page.Request.Form[eventArgument];

                if (string.IsNullOrEmpty(value))
                {
                    foreach (var item in Page.Request.Form.AllKeys)
                    {
                        if (item.ToLower().EndsWith(eventArgument.ToLower()))
                        {
                            value = Page.Request.Form[item];
                        }
                    }
                }
                if (filters.ContainsKey(filterField))
                {
                    filters[filterField] = value;
                }
                else
                {
                    filters.Add(filterField, value);
                }

                // A new filter changes the row set, so paging restarts at the first page and the
                // selection is cleared before rebinding.
                currentPage = 0;
                SelectedKey = null;
                dataBindRepeater();
            }

            if (eventArgument.StartsWith("Select$"))
            {
                string value = eventArgument.Substring(7);
                // The key arrives as a string. Rebinding after the change moves the "rowselected"
                // class to the new row.
                changeSelection(value);
                dataBindRepeater();
            }

            if (eventArgument.StartsWith("Sort$"))
            {
                string value = eventArgument.Substring(5);
                // Toggles direction on the same column and starts ascending on a new one: "+Name"
                // with Sort$Name becomes "-Name", again becomes "+Name", and Sort$Price becomes
                // "+Price".
                if (userSort == "+" + value)
                    userSort = "-" + value;
                else
                    userSort = "+" + value;
                SelectedKey = null;
                currentPage = 0;
                dataBindRepeater();
            }

            if (eventArgument.StartsWith("Page$"))
            {
                // Zero-based page index; Convert.ToInt32 throws if the text after "Page$" is not a
                // number.
                currentPage = Convert.ToInt32(eventArgument.Substring(5));
                SelectedKey = null;
                dataBindRepeater();
            }

			if (eventArgument.StartsWith("Detail$"))
			{
				if (OnObjectDetail != null)
				{
					// The object is loaded by its key and passed as the new object with a null old
					// object; no rebind happens for a detail request.
					OnObjectDetail(this, new DSelectedObjectChangedEventArgs(null, Binder.GetObject(objectName, eventArgument.Substring(7))));
				}
			}
        }

        /// <summary>
        /// Header and footer items have no DataItem and are skipped. The item's first control (the
        /// table row from the default item template) gets the "rowselected" class when it is the
        /// selected object. Every other row gets an onclick that posts "Select$" plus its key back
        /// to this control.
        /// </summary>
        private void rp_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            if (e.Item.DataItem != null)
            {
                Control c = e.Item.Controls[0];

                System.Web.UI.AttributeCollection ctrlAttributes = null;


                if (c is WebControl)
                {
                    ctrlAttributes = ((WebControl)c).Attributes;
                }

                if (c is HtmlControl)
                {
                    ctrlAttributes = ((HtmlControl)c).Attributes;
                }

                if (ctrlAttributes != null)
                {

                    // Keys are compared as strings because selectedKey can be a posted string
                    // while the object's key may have another type.
                    if (selectedKey != null && selectedKey.ToString() == ((DObject)e.Item.DataItem).PrimaryKey.ToString())
                    {
                        ctrlAttributes["class"] += " rowselected";
                        
                    }
                    else
                    {
                        ctrlAttributes["onclick"] = Page.ClientScript.GetPostBackClientHyperlink(this, "Select$" + ((DObject)e.Item.DataItem).PrimaryKey.ToString());
                    }

                }
            }
        }


        /// <summary>
        /// With a handler attached, loads the old and new objects and lets the handler cancel; a
        /// cancelled change keeps the previous selectedKey. Without a handler the key is simply
        /// replaced.
        /// </summary>
        private void changeSelection(object newkey)
        {
            if (selectedKey != newkey)
            {
                if (OnSelectedObjectChanged != null)
                {
                    DObject oldObj = null;

                    if (selectedKey != null)
                        oldObj = Binder.GetObject(objectName, selectedKey);

                    DObject newObj = Binder.GetObject(objectName, newkey);

                    DSelectedObjectChangedEventArgs args = new DSelectedObjectChangedEventArgs(oldObj, newObj);

                    OnSelectedObjectChanged(this, args);
                    if (args.Cancel)
                        return;
                }
                
                selectedKey = newkey;
            }
        }

		/// <summary>
		/// Takes the new page size from the text of the selected dropdown item, then returns to the
		/// first page with no selection and rebinds.
		/// </summary>
		internal void pageSize_SelectedIndexChanged(object sender, EventArgs e)
		{
            DropDownList pageSize = sender as DropDownList;

            if (pageSize.SelectedItem != null)
		    {
		        PageSize = Convert.ToInt32(pageSize.SelectedItem.Text);
		        SelectedKey = null;
		        currentPage = 0;

		        dataBindRepeater();
		    }
		}

		
		/// <summary>
		/// Returns the columns to show. Fields is split on ',' or ';' and each item is a field name
		/// or "name=Title". An item is looked up whole first, then by the part before '=', and an
		/// unknown one throws. "Price=Total price" yields a clone of Price titled "Total price", so
		/// the shared definition is not changed. An empty Fields gives every browsable field of the
		/// definition.
		/// </summary>
		public List<DFieldDefinition> GetFilds()
		{
			List<DFieldDefinition> list = new List<DFieldDefinition>();
            if (Fields != "")
            {
                string[] fields = Fields.Split(new char[] { ',', ';' });

                foreach (string field in fields)
                {
                    if (field != "")
                    {
                        string displayName = "";
                        DFieldDefinition fieldDef = definition.FindField(field);
                        if (fieldDef == null)
                        {
                            if (field.Contains("="))
                            {
                                displayName = field.Split(new char[] { '=' })[1];
                                fieldDef = definition.FindField(field.Split(new char[] { '=' })[0]);
                            }
                        }
                        if (fieldDef == null)
                            throw new Exception("Nenalezen sloupec '" + field + "'");

                        if (string.IsNullOrEmpty(displayName))
                        {
                            list.Add(fieldDef);
                        }
                        else
                        {
                            DFieldDefinition fieldDefClone = fieldDef.Clone();
                            fieldDefClone.SetDisplayName(displayName);
                            list.Add(fieldDefClone);
                        }
                    }
                }
            }
			else
			{
				foreach (DFieldDefinition def in definition.Fields.Values)
				{
					if (def.IsBrowsable)
					{
						
						list.Add(def);
					}
				}
			}
			return list;
        }

        /// <summary>
        /// Writes an HTML table served as an "export.xls" attachment with a spreadsheet content
        /// type, holding every filtered object (not only the current page) with the same columns as
        /// the list. Response.End stops the rest of the request once the table is written.
        /// </summary>
        public void Export2CSV()
        {
            Response.Clear();

            Response.ContentType = "application/vnd.ms-excel; charset=utf-8;";
            Response.Write("<html><head><meta content=\"application/vnd.ms-excel; charset=utf-8\" http-equiv=\"content-type\"></head><body>");
            Response.AddHeader("Content-Disposition", "attachment; filename=\"export.xls\"");

            using (System.IO.StringWriter stringWrite = new System.IO.StringWriter())
            {
                using (HtmlTextWriter htmlWrite = new HtmlTextWriter(stringWrite))
                {
                    DataGrid dg = new DataGrid();


                    // Rebinding first applies the current filters and sort, so objects is the full
                    // filtered list; base.DataBind also binds the child controls.
                    DataBind();
                    dg.DataSource = objects;
                    dg.AutoGenerateColumns = false;

                    foreach (var item in GetFilds())
                    {
                        BoundColumn dc= new BoundColumn();
                        dc.DataField = item.Name;
                        dc.HeaderText = item.DisplayName;

                        dg.Columns.Add(dc);
                    }


                    dg.DataBind();
                    dg.GridLines = GridLines.None;
                    dg.HeaderStyle.Font.Bold = true;

                    dg.RenderControl(htmlWrite);

                    Response.Write(stringWrite.ToString());
                    Response.Write("</body></html>");

                    Response.End();



                }
            }




        }
	}

    /// <summary>
    /// Calculated field declared in markup; the base constructor starts it with an empty name and
    /// definition and a String type, and the setters expose name and type to the markup parser.
    /// </summary>
    public class ListCalcField :SelectCalcField
    {
        public ListCalcField()
            : base("", "", FieldType.String)
        {
            
        }

        public string Name
        {
            set { this.name = value; }
            get { return this.name; }
        }

        public FieldType Type
        {
            set { this.type = value; }
            get { return this.type; }
        }
    }

	/// <summary>
	/// Gives the built-in templates access to the owning list's settings and columns.
	/// </summary>
	public class ListTemplateBase
	{
		protected DObjectListControl list;

		public ListTemplateBase(DObjectListControl list)
		{
			this.list = list;
		}
	}


	/// <summary>
	/// Builds one table row per object. Each value control's Text first holds the field name, and
	/// its DataBinding handler replaces that with the bound object's value.
	/// </summary>
	public class ListItemTemplate : ListTemplateBase, ITemplate
	{
		

		public ListItemTemplate(DObjectListControl list)
			: base(list)
		{
		}
		public void InstantiateIn(Control container)
		{
			HtmlTableRow row = new HtmlTableRow();

			container.Controls.Add(row);

			HtmlTableCell cell;

			// The optional first cell holds the detail link, built when the row is data-bound.
			if (list.AllowDetail)
			{
				cell = new HtmlTableCell();

				row.Cells.Add(cell);

				Literal l = new Literal();
				
				l.DataBinding += new EventHandler(l_DataBinding);
				cell.Controls.Add(l);

			}

			foreach (DFieldDefinition def in list.GetFilds())
			{
				cell = new HtmlTableCell();

				row.Cells.Add(cell);
				
				switch (def.EditorType)
				{
					case FieldEditorType.CheckBox:
						// The field name is kept in Text until binding, where it is read and then
						// cleared.
						CheckBox ch = new CheckBox();
						
						ch.Text = def.Name;
						ch.DataBinding += new EventHandler(cell_DataBinding);
						cell.Controls.Add(ch);
						break;
					default:
						Literal l = new Literal();
						l.Text = def.Name;
						l.DataBinding += new EventHandler(cell_DataBinding);
						cell.Controls.Add(l);
						break;
				}
			}


		}


		/// <summary>
		/// Link priority: DetailHref is formatted against the object by ToString. Otherwise the
		/// DSystem.aspx detail URL for ObjectName and the primary key is used, with backURL added
		/// when BackUrl is set. The href goes through StormCMSSystem.GetSecureReqest, and
		/// ModalDetail opens it in a modal dialog instead of navigating.
		/// </summary>
		private void l_DataBinding(object sender, EventArgs e)
		{
			Literal l = (Literal)sender;
			RepeaterItem item = (RepeaterItem)l.NamingContainer;

			string href = "";

			

			if (list.DetailHref != "")
			{
				href += ((DObject)item.DataItem).ToString(list.DetailHref);
			}
			else
			{
				if (list.BackUrl != "")
				{
					href += string.Format("DSystem.aspx?cm_action=detail&objectname={0}&id={1}&backURL={2}", list.ObjectName, ((DObject)item.DataItem).PrimaryKey.ToString(), list.BackUrl);
				}
				else
				{
					href += string.Format("DSystem.aspx?cm_action=detail&objectname={0}&id={1}", list.ObjectName, ((DObject)item.DataItem).PrimaryKey.ToString());
				}
			}

			if (list.ModalDetail)
			{
                l.Text = "<a title=\"Detail\"  href=\"#\" onclick=\"window.showModalDialog('" + StormCMSSystem.GetSecureReqest(href) + "','resizable:no;status:no;');\"><div class=\"rowEdit\">&nbsp;</div></a>";
			}
			else
			{
				l.Text = "<a title=\"Detail\" href=\"" + StormCMSSystem.GetSecureReqest(href) + "\"><div class=\"rowEdit\">&nbsp;</div></a>";
			}
		}

		private void cell_DataBinding(object sender, EventArgs e)
		{
			if (sender is Literal)
			{
				Literal l = (Literal)sender;
				RepeaterItem item = (RepeaterItem)l.NamingContainer;

				// '&' is replaced first so the entities made by the later replacements are not
				// encoded twice. An empty value becomes &nbsp;.
				l.Text = ((DObject)item.DataItem)[l.Text].Text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
				if (l.Text == "") l.Text = "&nbsp;";
			}
			if (sender is CheckBox)
			{
				CheckBox l = (CheckBox)sender;
				RepeaterItem item = (RepeaterItem)l.NamingContainer;


				// The CheckBox is read-only output: the value comes from AsBoolNullFalse, the
				// label holding the field name is cleared, and the box is disabled.
				l.Checked = ((DObject)item.DataItem)[l.Text].AsBoolNullFalse;
				l.Text = "";
				l.Enabled = false;
			}
			


		}
	}
}
