/*
 * Renders a product catalog module that shows either a paged product list or a single product
 * detail. On each build, createControl assembles a query over catalog rows from request
 * parameters: category, text filter, custom-field filter, sort and page. It counts the matches and
 * then renders one product through the detail template or a page of products through the item
 * template. Category scoping uses Left/Right range bounds when StormCMSSystem.IsLPTree() holds,
 * and otherwise an explicit id list gathered by SQL. Rendered items get an editor menu and
 * optional basket wiring, whose handlers fill the basket or a session print list. Static helpers
 * read variants, user fields and prices with tax for other modules.
 */
namespace StormCMS.Controls
{
	using System.Web;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using DynamicObjects;
	using System.IO;
	using System.Linq;
	using System.Resources;
	using System.Text.RegularExpressions;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	public class CMCatalogControl : ModuleControl
	{
		/// <summary>
		/// Name of the request parameter that carries the category id; when it is empty,
		/// createControl applies no category scoping and turns multi-category matching off.
		/// </summary>
		private string treeParamName = ""; 
		private int previewWidth = 200;
		private int previewHeight = 150;
		private int displayWidth = 800;
		private int displayHeight = 600;
		/// <summary>
		/// Both upload limits are initialised from system settings whenever an instance is created;
		/// the property setters can override them afterwards.
		/// </summary>
		private int maxUploadWidth = StormCMSSystem.Settings.AsInt32(CMSSettings.SettingsType.MaxUploadImageWidth);
		private int maxUploadHeight = StormCMSSystem.Settings.AsInt32(CMSSettings.SettingsType.MaxUploadImageHeight); 

		private bool allowRoot = false;
		private bool showChildCategories = true;
		/// <summary>
		/// Number of parent joins getTreeLevel chains when collecting descendant categories; zero
		/// or less makes createControl use the recursive getTreeIds instead.
		/// </summary>
		private int maxChildCategoryLevel = 10;

		/// <summary>
		/// Column name without the WM05_ prefix; productSort adds the prefix when it is missing, so
		/// "Name" and "WM05_Name" behave the same.
		/// </summary>
		private string defaultSort = "Name";
		private string defaultSortDir = "asc";

		private string fieldsFilterParamName = "productFieldsFilter";

		private string detailTemplateFile = "";

		private string watermark = "";
		
		private string categoryPageTitle = "";
		private string categoryDescription = "";
		private string categoryKeywords = "";
		/// <summary>
		/// Category used when the request carries none; -1 means no root, and then a list is
		/// rendered only if allowRoot is set.
		/// </summary>
		private int rootId = -1;

		/// <summary>
		/// Incremented before each edit menu, so the menu ids stay distinct when the same product
		/// appears twice on a page; the first menu id ends in _2.
		/// </summary>
		private int editIndex = 1;  
		
		/// <summary>
		/// Products per page; zero or less turns off both SQL and in-memory paging in the list.
		/// </summary>
		private int pageSize = 20;
		
		/// <summary>
		/// The three basket ids are patterns in which {id} is replaced by the product primary key
		/// to find the per-item count input, variant selector and add button.
		/// </summary>
		private string basketCountId = "";
		private string basketVariantId = "";
		private string basketButtonId = "";
		
		private System.Web.UI.ITemplate detailTemplate = null;
		
		private string defaultDetailTemplate;
		
		private string detailParamName = "productId";

		private bool allowBarCode = false;
		
		/// <summary>
		/// Gets the DObject of the currenlty displayed product.
		/// </summary>
		/// <value>
		/// The detail object.
		/// </value>
		public DObject DetailObject { get { return detailObject; } }

		/// <summary>
		/// Returns list of variants defined in text files, used for older modules...
		/// </summary>
		/// <value>
		/// The text variants.
		/// </value>
		public List<CMCatalogControl.ProductVariant> textVariants {
			// Filters the variants that were parsed from the product's Variants text, recognised
			// by a null CatalogVariant. A new list is built on each call, and it is empty until a
			// detail has been rendered.
			get {
				var variants = new List<CMCatalogControl.ProductVariant>();
				foreach (var variant in this.variants)
					if (variant.CatalogVariant == null) variants.Add(variant);
				return variants;
			}
		}

		/// <summary>
		/// Gets a list of ProductVariant objects sorted by Position. Note: when using text variants, CatalogVariant property may be null.
		/// </summary>
		/// <value>
		/// The variants.
		/// </value>
		public List<CMCatalogControl.ProductVariant> Variants {
			get {
				// Returns the live list that createControl replaces when it renders a detail; it
				// is empty in list mode.
				return variants;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether to save clicks. Defaults to true.
		/// </summary>
		/// <value>
		/// <c>true</c> if save clicks; otherwise, <c>false</c>.
		/// </value>
		public bool SaveClicks {
			get {
				return saveClicks;
			}
			set {
				saveClicks = value;
			}
		}

		protected int productId {
			// A missing or empty value gives -1, which createControl treats as list mode; a
			// non-numeric value makes Convert.ToInt32 throw.
			get {
				if (Page.Request[detailParamName] != null && Page.Request[detailParamName] != "")
					return Convert.ToInt32(Page.Request[detailParamName]);
				return -1;
			}
		} 
		
		protected string productSort {
			// Builds the "column direction" text used for ordering. A request column is kept only
			// when it consists of letters, digits and underscores, and otherwise falls back to
			// defaultSort. With no request column, a non-empty dataSort is returned unchanged,
			// which skips the prefix and direction handling. Example: productSort=Price with
			// productSortDir=DESC gives "WM05_Price DESC".
			get {
				string sort = defaultSort;
				if (Page.Request["productSort"] != null && Page.Request["productSort"] != "") {
					sort = Page.Request["productSort"];
					if (!Regex.IsMatch(sort, "^[A-Za-z0-9_]+$"))
						sort = defaultSort;
				}
				else
					if (dataSort != "")
						return dataSort;
				if (!sort.StartsWith("WM05_"))
					sort = "WM05_" + sort;
				String dir = defaultSortDir;
				if (Page.Request["productSortDir"] != null && Page.Request["productSortDir"] != "") {
					dir = Page.Request["productSortDir"];
					if (dir.ToLower() != "asc" && dir.ToLower() != "desc")
						dir = defaultSortDir;
				}
				// The direction is inverted for the click counter, so the default "asc" yields
				// "WM05_Clicks desc" and lists the most clicked products first.
				if (sort == "WM05_Clicks")
					if (dir.ToLower() == "asc")
						dir = "desc";
					else
						dir = "asc";
				return sort + " " + dir;
			}
		}

		/// <summary>
		/// Raw search text; createControl splits it on spaces into separate LIKE terms.
		/// </summary>
		protected string productFilter {
			get {
				if (Page.Request["productFilter"] != null && Page.Request["productFilter"] != "")
					return Page.Request["productFilter"];
				return "";
			}
		} 
		
		public string FieldsFilterParamName {
			get { return fieldsFilterParamName; }
			set { fieldsFilterParamName = value; }
		}
		
		public string BasketCountId {
			get { return basketCountId; }
			set { basketCountId = value; }
		}

		public string BasketVariantId {
			get { return basketVariantId; }
			set { basketVariantId = value; }
		}

		public string BasketButtonId {
			get { return basketButtonId; }
			set { basketButtonId = value; }
		}
		
		public int RootId {
			get { return rootId; }
			set { rootId = value; }
		}
		
		public string CategoryKeywords {
			get { return categoryKeywords; }
			set { categoryKeywords = value; }
		}
		
		public string CategoryDescription {
			get { return categoryDescription; }
			set { categoryDescription = value; }
		}
		
		public string CategoryPageTitle {
			get { return categoryPageTitle; }
			set { categoryPageTitle = value; }
		}
		
		public int MaxChildCategoryLevel {
			get { return maxChildCategoryLevel; }
			set { maxChildCategoryLevel = value; }
		}
		
		public string Watermark {
			get { return watermark; }
			set { watermark = value; }
		}

		public string DefaultSort {
			get { return defaultSort; }
			set { defaultSort = value; }
		}

		public bool AllowBarCode {
			get {
				return allowBarCode;
			}

			set {
				allowBarCode = value;
			}
		}

		[TemplateContainer(typeof(TextTemplateContainer))]
		[PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
		public System.Web.UI.ITemplate DetailTemplate {
			get { return detailTemplate; }
			set { detailTemplate = value; }
		}
		
		public bool ShowChildCategories {
			get { return showChildCategories; }
			set { showChildCategories = value; }
		}

		public string DetailTemplateFile {
			get { return detailTemplateFile; }
			set { detailTemplateFile = value; }
		}

		public bool AllowRoot {
			get { return allowRoot; }
			set { allowRoot = value; }
		}

		public string TreeParamName {
			get { return treeParamName; }
			set { treeParamName = value; }
		}

		public int PreviewWidth {
			get { return previewWidth; }
			set { previewWidth = value; }
		}

		public int PreviewHeight {
			get { return previewHeight; }
			set { previewHeight = value; }
		}

		public int DisplayWidth {
			get { return displayWidth; }
			set { displayWidth = value; }
		}

		public int DisplayHeight {
			get { return displayHeight; }
			set { displayHeight = value; }
		}

		public int MaxUploadWidth {
			get { return maxUploadWidth; }
			set { maxUploadWidth = value; }
		}

		public int MaxUploadHeight {
			get { return maxUploadHeight; }
			set { maxUploadHeight = value; }
		}

		public int PageSize {
			get { return pageSize; }
			set { pageSize = value; }
		}
		
		public int PageIndex {
			get {
				// Reads the page through UrlHelper and defaults to 0, whereas CurrentPage reads
				// the request and defaults to DefaultPage; in both, a non-numeric value throws.
				if (!string.IsNullOrEmpty(UrlHelper.GetParam(PageParamName)))
					return Convert.ToInt32(UrlHelper.GetParam(PageParamName));
				return 0;
			}
		}

		public string DetailParamName {
			get { return detailParamName; }
			set { detailParamName = value; }
		}

		/// <summary>
		/// Gets the current page, parsed from query param PageParamName.
		/// </summary>
		/// <value>
		/// The current page.
		/// </value>
		public int CurrentPage {
			get {
				if (!string.IsNullOrEmpty(Page.Request[PageParamName]))
					return Convert.ToInt32(Page.Request[PageParamName]);
				return DefaultPage;
			}
		}

		/// <summary>
		/// Product variants
		/// </summary>
		[Serializable]
		public class ProductVariant
		{
			private string name;
			private double definedPrice;
			private double finalPrice;
			/// <summary>
			/// The second number of a text variant, or for a catalog variant the value passed in or
			/// its Amount.
			/// </summary>
			private double count;
			private DObject catalogVariant;

			public DObject CatalogVariant { get { return catalogVariant; } }

			public string Name {
				get {
					return name;
				}
			}

			public double DefinedPrice {
				get {
					return definedPrice;
				}
			}

			public double FinalPrice {
				get {
					return definedPrice;
				}
			}

			public double Count {
				get {
					return count;
				}
			}

			public ProductVariant(string name) {
				this.name = name;
			}

			/// <summary>
			/// Json.NET uses this constructor on deserialisation and matches its parameter names to
			/// JSON properties.
			/// </summary>
			[Newtonsoft.Json.JsonConstructor]
			public ProductVariant(string name, double definedPrice, double count) {
				this.name = name;
				this.definedPrice = definedPrice;
				this.count = count;
			}

			/// <summary>
			/// Builds a variant from a WM34 row. A count of zero falls back to the row's Amount
			/// when the object has an Amount property, which is the case for every call made by
			/// GetProductVariants.
			/// </summary>
			public ProductVariant(DObject variant, double count) {
				catalogVariant = variant;
				name = variant["Title"].AsStringN;
				definedPrice = variant["PriceWithTax"].AsDoubleN;
				if (count == 0 && variant.PropertyByName("Amount", false, true) != null)
					this.count = variant["Amount"].AsDoubleN;
				else
					this.count = count;
			}
		}

		/// <summary>
		/// A custom product field, carrying its display title, its option list and the stored value
		/// text.
		/// </summary>
		public class UserField
		{
			private string name;
			private string title;
			private int type;
			private string[] values;
			private string valueText;

			public string ValueText {
				get {
					return valueText;
				}
				set {
					valueText = value;
				}
			}

			public string[] Values {
				get {
					return values;
				}
			}

			public int Type {
				get {
					return type;
				}
			}

			public string Name {
				get {
					return name;
				}
			}

			public string Title {
				get {
					return title;
				}
			}

			public UserField(DObject field, string value) {
				this.name = field["Name"].AsStringN;
				this.title = field["Title"].AsStringN;
				if (string.IsNullOrEmpty(this.title))
					this.title = this.name;
				this.type = field["Type"].AsInt32N;
				// For ListFromText fields, a non-empty value supplies the options, one per line;
				// otherwise the definition's Values do. Splitting on the newline characters with
				// RemoveEmptyEntries drops the empty piece between \r and \n, so "A\r\nB" gives
				// ["A", "B"].
				if (type == (int)FieldType.ListFromText && !string.IsNullOrEmpty(value))
					this.values = value.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
				else
					this.values = field["Values"].AsStringN.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
				this.valueText = value;
			}
		}

		/// <summary>
		/// List of variants for the current product
		/// </summary>
		private List<ProductVariant> variants = new List<ProductVariant>();
		/// <summary>
		/// Filled from GetUserFields only when a detail is rendered.
		/// </summary>
		private List<UserField> userFields = new List<UserField>();
		private bool saveClicks = true;

		/// <summary>
		/// Sets page SEO from the {Name} and {Text} placeholders and picks English menu titles for
		/// the "en" editor language and Czech titles otherwise. It then loads the built-in item and
		/// detail templates from resources and reads the bar code setting.
		/// </summary>
		public CMCatalogControl():base() {
			// nastavi se default seo
			SetPageSeo = true;
			SeoTitle = "{Name}";
			SeoDescription = "{Text}";
			string language = editorLanguage.ToLower();
			if(language=="en")
			{
				editMenuTitle = "Catalog";
				editMenuAddTitle = "Add product";
			}
			else
			{
				editMenuTitle = "Katalog";
				editMenuAddTitle = "Přidat produkt";
			}
			
			defaultItemTemplate = getDefaultResourceTemplate("CatalogItem.html");
			defaultDetailTemplate = getDefaultResourceTemplate("CatalogDetail.html");
			allowBarCode = StormCMSSystem.Settings.AsBool(CMSSettings.SettingsType.AllowBarCode);
		} 

		protected override string getDefaultTemplate(DObject obj) {
			return getDefaultResourceTemplate("Catalog.html");
		}
		
		// returns value of variant control for product with selected id
		private string getVariantInput(int id) {
			// Returns the value of the per-product variant control, reading any of four control
			// kinds. The result is empty when the control is missing or of another type.
			string variantId = basketVariantId.Replace("{id}", id.ToString());
			System.Web.UI.Control control = StormCMSSystem.FindControlFullRecursive(this, variantId);
			variantId = "";
			if (control != null) {
				if (control is HtmlInputControl)
					variantId = ((HtmlInputControl)control).Value;
				if (control is TextBox)
					variantId = ((TextBox)control).Text;
				if (control is DropDownList)
					variantId = ((DropDownList)control).SelectedValue;
				if (control is HtmlSelect)
					variantId = ((HtmlSelect)control).Value;
			}
			return variantId;
		}
		// returns trees for level up to MaxChildCategoryLevel
		private void getTreeLevel(int treeId, ref List<int> trees) {
			// Builds one query that joins each category to up to maxChildCategoryLevel ancestors.
			// It keeps a row when any ancestor link equals treeId, or is null when treeId is 0 or
			// less. Example with level 2: rows whose parent, grandparent or great-grandparent is
			// 5, which covers descendants up to three levels below category 5.
			string sqlTrees = "SELECT tree0.WM04_id FROM WM04_Tree tree0 ";
			for(int i=1; i<=maxChildCategoryLevel;i++)
				sqlTrees = sqlTrees + String.Format(" LEFT JOIN WM04_Tree tree{0} ON tree{0}.WM04_id = tree{1}.WM04_WM04_id ", i, i-1);
			string select = " IS NULL ";
			if (treeId > 0)
				select = "="+treeId.ToString();
			sqlTrees = sqlTrees + " WHERE tree0.WM04_WM04_id" + select;
			for(int i=1; i<=maxChildCategoryLevel;i++)
				sqlTrees = sqlTrees + String.Format(" OR tree{0}.WM04_WM04_id{1} ", i, select);
			DataTable root = Binder.GetRawSql(sqlTrees);
			// Rows with a null id are skipped; found ids are appended to whatever the caller
			// already placed in the list.
			foreach(DataRow row in root.Rows)
				if (!Convert.IsDBNull(row[0]))
					trees.Add((int)row[0]);
		}

		/// <summary>
		/// Gets tree identifier and all its children identifier, recursively
		/// </summary>
		/// <param name="treeId">The tree identifier.</param>
		/// <param name="trees">The list of identifiers to fill</param>
		private void getTreeIds(int treeId, ref List<int> trees) {
			// Walks the category tree depth-first with one query per category and appends every
			// descendant id at any depth. A treeId of 0 or less starts from the top-level
			// categories.
			string sqlTrees = "SELECT WM04_id FROM WM04_Tree WHERE ";
			if (treeId > 0)
				sqlTrees = sqlTrees + "WM04_WM04_id=" + treeId.ToString();
			else
				sqlTrees += "WM04_WM04_id IS NULL";
			DataTable root = Binder.GetRawSql(sqlTrees);
			foreach (DataRow row in root.Rows)
				if (!Convert.IsDBNull(row[0])) {
					trees.Add((int)row[0]);
					getTreeIds((int)row[0], ref trees);
				}
		}
		
		// adds edit menu and basket menu to control c
		// add edit menu only for users with login
		// add basket functionality only when parameter have value
		private void addItemEditAndBasket(System.Web.UI.Control c, DObject obj) {
			// A literal control takes no child controls, so no menu or basket wiring is attached
			// to it.
			if (c is System.Web.UI.LiteralControl)
				return;
			if (HasEditorRights(obj, "WM05_Catalog")) {
				editIndex++;
				// With bar codes enabled, the menu gets a second entry wired to addPrintCode,
				// which parses the product key back out of this id. The id must therefore keep the
				// catalogItemEdit_{key}_{index} shape.
				if(allowBarCode) {
					createItemEdit(c, "catalogItemEdit_" + obj.PrimaryKey + "_" + editIndex, new string[]{EditMenuItemTitle, "Tisk štítku"}, new object[]{getDetailHref("WM05_Catalog", obj.PrimaryKey.ToString(), null), new EventHandler(addPrintCode)});
				}
				else {
					createItemEdit(c, "catalogItemEdit_" + obj.PrimaryKey + "_" + editIndex, new string[]{EditMenuItemTitle}, new object[]{StormCMSSystem.GetDetailHref(obj,Page)});
				}
			}
			// c is reused for the add button, which is searched from this control, so the button
			// may sit anywhere inside the module.
			if (!string.IsNullOrEmpty(basketButtonId)) {
				c = StormCMSSystem.FindControlRecursive(this, basketButtonId.Replace("{id}", obj.PrimaryKey.ToString()));
				if (c != null && c is HtmlInputButton)
					((HtmlInputButton)c).ServerClick += new EventHandler(addToBasket);
				if (c != null && c is Button)
					((Button)c).Click += new EventHandler(addToBasket);
			}
			if (!string.IsNullOrEmpty(basketVariantId)) {
				c = StormCMSSystem.FindControlRecursive(this, basketVariantId.Replace("{id}", obj.PrimaryKey.ToString()));
				// The variant selector is hidden when the product has no Variants text. Otherwise
				// each non-empty entry separated by ';' is added as an option to a drop-down or
				// select.
				if (c != null && obj["Variants"].AsStringN == "")
					c.Visible = false;
				if (c != null)
					foreach (String val in obj["Variants"].AsStringN.Split(';')) {
						if (val != "" && c is DropDownList)
							((DropDownList)c).Items.Add(val);
						if (val != "" && c is HtmlSelect)
							((HtmlSelect)c).Items.Add(val);
					}
			}
		}
		
		// static for all modules
		public static List<ProductVariant> GetProductVariants(DObject obj) {
			List<ProductVariant> variants = new List<ProductVariant>();
			// get old variants
			if (!obj["Variants"].IsNullOrDBNull) {
				using (System.IO.StringReader reader = new System.IO.StringReader(obj["Variants"].AsStringN)) {
					String line = reader.ReadLine();
					while (line != null) {
						if (line.Contains("=")) {
							// Only the first two pieces around '=' are used, so anything after a
							// second '=' is ignored; "Red=" yields a name-only variant.
							string[] values = line.Split('=');
							string name = values[0];
							values = values[1].Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
							if (values.Length > 1)
								variants.Add(new ProductVariant(name, Convert.ToDouble(values[0]), Convert.ToDouble(values[1])));
							else if (values.Length > 0)
								variants.Add(new ProductVariant(name, Convert.ToDouble(values[0]), 0));
							else
								variants.Add(new ProductVariant(name));
						} else
							variants.Add(new ProductVariant(line));
						line = reader.ReadLine();
					}
				}
			}
			// add new
			foreach (DObject obj_var in StormCMSSystem.Binder["WM34_Variant"].Where("WM34_WM05_id={0} and WM34_Visibility=1",obj.PrimaryKey).Order("WM34_Position, WM34_Title").Objects) {
				variants.Add(new ProductVariant(obj_var, 0));
			}
			return variants;
		}
		
		/// <summary>
		/// Climbs from the category towards the top until it reaches one whose linked template is
		/// active (activity 1), and adds that template's type-5 fields with empty values. Ancestors
		/// above the first active template are not consulted, and nothing is added if none is
		/// found.
		/// </summary>
		private static void addFiledsVariants(DObject tree, List<UserField>list) {
			DObject template = tree["WM29_id"].LinkObject;
			if (template != null && template["activity"].AsInt32N == 1) {
				foreach (DObject obj in tree.Binder["WM30_UserField"].Where("WM30_WM29_id={0} AND WM30_Type=5", template.PrimaryKey).Objects) {
					UserField userField = new UserField(obj, "");
					list.Add(userField);
				}
			} else {
				tree = tree["WM04_WM04_id"].LinkObject;
				if (tree != null)
					addFiledsVariants(tree, list);
			}
		}

		/// <summary>
		/// Gets the user fields.
		/// </summary>
		/// <param name="obj">The object.</param>
		/// <returns></returns>
		public static List<UserField> GetUserFields(DObject obj) {
			// Collects fields from three sources in order: the product's visible field data with
			// stored values, type-5 fields linked directly to the product, and type-5 fields
			// inherited through the category template. The same field can appear more than once.
			var list = new List<UserField>();
			foreach (DObject field_obj in obj.Binder["WM31_FieldData"].Where("WM31_WM05_id={0} AND WM31_Visibility=1", obj.PrimaryKey).Objects) {
				UserField userField = new UserField(field_obj["WM30_id"].LinkObject, field_obj["ValueText"].AsStringN);
				list.Add(userField);
			}
			foreach (DObject field_obj in obj.Binder["WM30_UserField"].Where("WM30_WM05_id={0} AND WM30_Type=5", obj.PrimaryKey).Objects) {
				UserField userField = new UserField(field_obj, "");
				list.Add(userField);
			}
			if (obj["WM04_id"].LinkObject != null)
				addFiledsVariants(obj["WM04_id"].LinkObject, list);
			return list;
		}
		
		/// <summary>
		/// Check rights for tree 
		/// </summary>
		/// <param name="obj">DObject, maybe catalog or tree</param>
		/// <returns>true when rights are not used, else return DObjects value</returns>
		private bool checkRights(DObject obj) {
			// Resolves read rights. An explicit allow or deny decides; otherwise a product defers
			// to its category and a category to its parent. No logged user, or no decision
			// anywhere up the chain, gives false. Example: a product with no rights of its own in
			// a subcategory whose parent allows is readable.
			if (!CheckObjectsRights)
				return true;
			if (StormCMSSystem.LoggedUser != null) {
				switch (StormCMSSystem.LoggedUser.GetRights(obj, true).Read) {
					case RightsType.Allow:
						return true;
					case RightsType.Deny:
						return false;
					default:
						switch (obj.Name.ToLower()) {
							case "wm05_catalog":
								if (obj["WM04_id"].LinkObject != null)
									return checkRights(obj["WM04_id"].LinkObject);
								break;
							case "wm04_tree":
								if (obj["WM04_WM04_id"].LinkObject != null)
									return checkRights(obj["WM04_WM04_id"].LinkObject);
								break;
						}
						break;
				}
			}
			return false;
		}
		
		private DObject detailObject = null;
		
		protected override void createControl() {
			StormCMSSystem.AddLightBox(this.Page);
			int treeId = rootId;
			bool multicat = false;
			// Multi-category linking is used only when the setting is on and the WM32_CatalogTree
			// definition exists.
			if (StormCMSSystem.Settings.AsBool(CMSSettings.SettingsType.MultiCategory))
				if (Binder.Definition.DefinitionByName("WM32_CatalogTree", false, false) != null)
					multicat = true;
			// default WM05 select
			ISelect select = Binder["WM05_Catalog"];
			select = getSelect(select, productSort);
			// Orders by the same text passed to getSelect just above.
			select = select.Order(productSort);
			if (moduleKey != "")
				select = select.Where("WM05_ModuleKey={0}", moduleKey);
			// tree control
			if (treeParamName != "") {
				// In Left/Right mode, a single range subquery matches a category and all its
				// descendants at any depth. Example: a tree with Left 10 and Right 25 covers every
				// category with Left >= 10 and Right <= 25. The doubled braces survive
				// String.Format as {0} and {1}, so Where fills both arms with the bounds.
				if (StormCMSSystem.IsLPTree()) {
					if (Page.Request[treeParamName] != null && Page.Request[treeParamName] != "")
						treeId = Convert.ToInt32(Page.Request[treeParamName]);
					if (showChildCategories) {
						if (treeId > -1) {
							DObject tree = Binder.GetObject("WM04_Tree", treeId);
							if (tree != null) {
								String query = "WM05_WM04_id IN (SELECT WM04_id FROM WM04_Tree WHERE WM04_Left >= {0} AND WM04_Right <= {1})";
								if (multicat)
									query = String.Format(" ( WM05_id IN (SELECT WM32_WM05_id FROM WM32_CatalogTree JOIN WM04_Tree ON WM32_WM04_id = WM04_id WHERE WM32_activity=1 AND WM04_Left >= {{0}} AND WM04_Right <= {{1}}) ) OR ( {0} ) ", query);
								select = select.Where(query, tree["Left"].AsInt32N, tree["Right"].AsInt32N);
							}
						} else multicat = false; // not using OR for root
					} else if (treeId > -1)
						select = select.Where("WM05_WM04_id = {0}", treeId);
					else
						select = select.Where("WM05_WM04_id IS NULL ");
				} else {
					// In id-list mode, multi-category products are joined to their active WM32
					// links; Distinct keeps a product linked to several listed categories from
					// repeating.
					if (multicat)
						select = select.Distinct().Join("WM32_CatalogTree", "wm32_wm05_id = wm05_id AND wm32_activity=1", true);
					List<int> trees = new List<int>();
					if (Page.Request[treeParamName] != null && Page.Request[treeParamName] != "") {
						treeId = Convert.ToInt32(Page.Request[treeParamName]);
						trees.Add(treeId);
					} else if (rootId != -1)
						trees.Add(rootId);
					if (showChildCategories) {
						// The chosen category itself is already in the list, so descendants are
						// appended after it. With AllowRoot and no category, the helpers start
						// from the top-level categories.
						if (treeId > -1 || AllowRoot) {
							if (maxChildCategoryLevel > 0)
								getTreeLevel(treeId, ref trees);
							else
								getTreeIds(treeId, ref trees);
						}
					}
					// An empty id list leaves only uncategorised products.
					if (trees.Count == 0)
						select = select.Where("WM05_WM04_id IS NULL ");
					else {
						// Builds a flat OR chain. Example: ids [3, 7] with multi-category give
						// "WM05_WM04_id=3 OR WM32_WM04_id=3 OR WM05_WM04_id=7 OR WM32_WM04_id=7".
						String query = "";
						foreach (int tree in trees) {
							if (!string.IsNullOrEmpty(query))
								query += " OR ";
							query += " WM05_WM04_id=" + tree.ToString();
							if (multicat)
								query += " OR WM32_WM04_id=" + tree.ToString();
						}
						if (!string.IsNullOrEmpty(query))
							select = select.Where(query);
					}
				}
			} else {
				// Without a tree parameter there is no category filter, except that list mode with
				// ShowChildCategories off shows only uncategorised products.
				multicat = false;
				if (!ShowChildCategories && productId <= -1)
					select = select.Where("WM05_WM04_id IS NULL");
			}
			// actual product id
			if (productId > -1)
				select = select.Where("WM05_id=" + productId);
			else
				if (!HasEditorRights("WM05_Catalog"))
					select = select.Where("WM05_Visibility = 1");
			// filtr podle textu
			if (productFilter != "") {
				// Each space-separated word becomes its own parameter wrapped in %, and all terms
				// are OR-ed, so a product matches when any word appears in any searched column.
				// Localized sites search the localisation texts of the current language instead of
				// the four columns. Example: "red shoe" binds @search1 to "%red%" and @search2 to
				// "%shoe%". The counter also advances on empty pieces, so "a  b" uses @search1 and
				// @search3.
				string query = "";
				List<SelectParam> filterParams = new List<SelectParam>();
				int i = 0;
				foreach (string param in productFilter.Split(' ')) {
					i += 1;
					string value = param.Trim();
					if (value != "") {
						filterParams.Add(new SelectParam("@search" + i, "%" + value + "%"));
						if (StormCMSSystem.Localized) {
							filterParams.Add(new SelectParam("@language" + i, StormCMSSystem.Language));
							query += (query == "" ? "" : " OR ") + " ( WM05_id in (SELECT WM09_L_id FROM WM09_Localization WHERE WM09_Localization=@language" + i + " AND WM09_Object='wm05_catalog' AND WM09_Text LIKE @search" + i + " ) ) ";
						}
						else {
							foreach(string col in new String[]{"Name", "Text", "Code", "Description"})
							query += (query == "" ? "" : " OR ") + " ( WM05_"+col+" LIKE @search" + i + " ) ";
						}
					}
				}
				select = select.Where(query, filterParams);
			}
			// filtrace podle vlastního pole
			string productFieldsFilter = UrlHelper.GetParam(fieldsFilterParamName);
			if (!string.IsNullOrEmpty(productFieldsFilter))
				foreach (var param in StringHelper.SplitDictionary(productFieldsFilter)) {
					if (!string.IsNullOrEmpty(param.Value)) {
						string query = "";
						DObject field = Binder.GetObject("WM30_UserField", param.Key);
						var plist = new List<object>();
						plist.Add(param.Key);
						foreach (string value in param.Value.Split('|')) {
							if (!string.IsNullOrEmpty(query))
								query += " OR ";
							if (field["Type"].AsInt32N == 4) {
								query += " ( wm05_id in ( select wm31_wm05_id from wm31_FieldData where wm31_wm30_id={0} and (cast(cast(wm31_ValueText as varchar) as int) & {" + plist.Count + "} ) = {" + plist.Count + "}) ) ";
								plist.Add(Convert.ToInt64(value));
							} else {
								query += " ( wm05_id in ( select wm31_wm05_id from wm31_FieldData where wm31_wm30_id={0} and cast(wm31_ValueText as varchar)={" + plist.Count + "}) ) ";
								plist.Add(value);
							}
						}
						select = select.Where(query, plist.ToArray());
					}
				}
			// limit pro page
			int page = DefaultPage;
			// A non-numeric page here silently keeps DefaultPage, unlike CurrentPage, which
			// throws.
			if (Page.Request[PageParamName] != null && Page.Request[PageParamName] != "")
				try {
					page = Convert.ToInt32(Page.Request[PageParamName]);
				} catch {}
			// Pages are zero-based, while pageStart and pageEnd are one-based and inclusive.
			// Example: page 2 with size 20 gives 41 to 60.
			int pageStart = page * pageSize + 1;
			int pageEnd = (page + 1) * pageSize;
			int count = 0;
			// The count query is derived by replacing the first '*' of the generated SQL with
			// count(WM05_id) and cutting everything from ORDER BY onwards. It reuses the same
			// parameters, so it matches exactly the rows the list would show.
			string countSql = select.Sql;
			int start = countSql.ToLower().IndexOf("*");
			countSql = countSql.Substring(0, start) + "count(WM05_id)" + countSql.Substring(start + 1);
			int orderPos = countSql.ToLower().IndexOf("order by");
			if (orderPos > -1)
				countSql = countSql.Substring(0, orderPos);
			DataTable data = Binder.GetRawSql(countSql, select.DBParameters);
			if (data.Rows.Count > 0 && !Convert.IsDBNull(data.Rows[0][0]))
				count = Convert.ToInt32(data.Rows[0][0]);
			// A positive dataCount caps the reported total.
			if (dataCount > 0 && count > dataCount)
				count = dataCount;
			// Clamps the last row shown; with 45 matches, page 2 of size 20 shows rows 41 to 45.
			if (pageEnd > count)
				pageEnd = count;
			// create main template
			string containerUrl = "catalogItems";
			// workaround pro multiple tovarů .. nemůžou se totiž filtrovat podle rootu (neumím to napsat lip obcas je jich více u stejného rootu
			string pagesContainerUrl = "catalogPages_"+moduleKey.Replace("-","_").Replace(" ","_");
			// The main template receives count, pageStart, pageEnd and a server placeholder for
			// the pager. containerUrl is passed by reference so the template can report where
			// items go.
			System.Web.UI.Control main = createMainTemplateControl(null, ref containerUrl, new String[]{"count", "pageStart", "pageEnd", "Pages"}, new object[] {count, pageStart, pageEnd, "<asp:PlaceHolder id=\"" + pagesContainerUrl + "\" runat=\"server\" />"});
			this.Controls.Add(main);
			System.Web.UI.Control container = StormCMSSystem.FindControlFullRecursive(main, containerUrl);
			// The add menu is offered only to editors, and only when a category is chosen or the
			// root is allowed. Its filter presets the module key, the category and any configured
			// newValues for the new product.
			if (allowEditMenu && HasEditorRights("WM05_Catalog"))
				if (treeId > -1 || allowRoot) {
					String filterQuery = "ModuleKey=" + moduleKey;
					if (treeId > -1)
						filterQuery += ";WM04_id=" + treeId;
					if (!string.IsNullOrEmpty(newValues))
						filterQuery = filterQuery + ";" + newValues;
					createEditMenu(main, editMenuTitle, editMenuAddTitle, getDetailHref("WM05_Catalog", "-1", filterQuery));
				}
			if (container != null) {
				// Cleared before item templates are created, since each createTemplateControl call
				// may set it through the reference.
				containerUrl = "";
				if (productId > -1) {
					// A product that fails checkRights returns before anything is placed in the
					// container, although the main template is already on the page.
					if (select.Objects.Any()) {
						// detail
						DObject obj = select.Objects.First();
						if (!checkRights(obj))
							return;
						// set detail object
						this.detailObject = obj;
						// save click
						if (saveClicks)
							obj.Binder.ExecSql("UPDATE WM05_Catalog set WM05_Clicks=WM05_clicks+1 where wm05_id={0}", false, obj.PrimaryKey);
						setSEO(obj);
						// Variants and user fields are loaded only here, so they stay empty in
						// list mode.
						variants = GetProductVariants(obj);
						userFields = GetUserFields(obj);
						// The detail template receives a per-product lightbox group, a large
						// watermarked image as DetailUrl, a small image as PreviewUrl and the user
						// field list.
						Control c = createTemplateControl(getTemplateContent(detailTemplate, defaultDetailTemplate, detailTemplateFile), obj, ref containerUrl, new String[]{"Lightbox", "DetailUrl", "PreviewUrl", "UserFields"}, new object[]{"lightbox[" + obj.PrimaryKey + "]", StormCMSSystem.GetCachedImageURL(obj["Image"].AsStringN, displayWidth, displayHeight, watermark), StormCMSSystem.GetCachedImageURL(obj["Image"].AsStringN, previewWidth, previewHeight), userFields});
						container.Controls.Add(c);
						addItemEditAndBasket(c, obj);
					}
				} else {
					// list
					bool categoryTitleSet = false;
					// An empty result hides the parent for visitors, while editors still see the
					// module so that they can add products.
					if (count == 0 && !HasEditorRights("WM05_Catalog"))
						HideParent();
					bool sqlPaging = false;
					// SQL paging is used only when the matches exceed one page; when it is used,
					// the database returns just the requested page.
					if (pageSize > 0 && count > pageSize) {
						if (pageStart > 0 || pageEnd < count) {
							select = select.Paging(pageSize, page);
							// we don't need the rest if we use paging
							sqlPaging = true;
						}
					}
					// Without a chosen category and without allowRoot, no items and no pager are
					// rendered.
					if (treeId > -1 || allowRoot) {
						IEnumerable<DObject> it = optimizeMemory(select);
						int index = 0;
						// With SQL paging, numbering continues across pages, so the first item of
						// page 2 with size 20 gets index 41.
						if (sqlPaging)
							index = pageStart - 1;
						// Without SQL paging all matches fit on one page, so Skip and Take only
						// trim in memory.
						if (!sqlPaging && pageSize > 0)
							it = it.Skip(page * pageSize).Take(pageSize);
						// Products failing checkRights are skipped and do not advance index, but
						// they are still included in count.
						foreach (DObject obj in it) {
							if (checkRights(obj)) {
								index += 1;
								// The first product that has a category sets the category page
								// title and SEO once, and only when categoryPageTitle is
								// configured.
								if (!categoryTitleSet && !obj["WM04_id"].IsNullOrDBNull && !string.IsNullOrEmpty(categoryPageTitle)) {
									PageTitle = categoryPageTitle;
									SeoDescription = this.categoryDescription;
									SeoKeywords = this.categoryKeywords;
									setSEO(obj["WM04_id"].LinkObject);
									categoryTitleSet = true;
								}
								// In the list, ImageUrl is the preview size and DetailUrl is the
								// display-size watermarked image.
								Control c = createTemplateControl(getTemplateContent(itemTemplate, defaultItemTemplate, itemTemplateFile), obj, ref containerUrl, new String[]{"ImageUrl", "DetailUrl", "index", "count", "page"}, new object[]{StormCMSSystem.GetCachedImageURL(obj["Image"].AsStringN, previewWidth, previewHeight), StormCMSSystem.GetCachedImageURL(obj["Image"].AsStringN, displayWidth, displayHeight, watermark), index, count, page});
								container.Controls.Add(c);
								addItemEditAndBasket(c, obj);
							}
						}
						// The pager is built after the items and placed into the placeholder that
						// the main template received as "Pages".
						System.Web.UI.Control pagesContainer = StormCMSSystem.FindControlFullRecursive(this, pagesContainerUrl);
						if (pagesContainer != null)
							pagesContainer.Controls.Add(createPages(pageSize, count, page, "catalogPages"));
					}
				}
			}
		}
		
		// stores WM05 to _print_code dictionary on page
		protected void addPrintCode(object sender, EventArgs e) {
			// Recovers the product key from the menu anchor id: "catalogItemEdit_42_3" loses
			// everything up to "ItemEdit_", then is cut at the next underscore, giving "42". The
			// session list is created on first use, is keyed by primary key and ignores repeats.
			var id = ((System.Web.UI.HtmlControls.HtmlAnchor)sender).ID;
			id = id.Substring(id.IndexOf("ItemEdit_") + 9);
			id = id.Substring(0,id.IndexOf("_"));
			SortedList<int, DObject> store = null;
			if(Page.Session["print_codes"] != null) {
				store = (SortedList<int, DObject>)Page.Session["print_codes"];
			}
			else {
				store = new SortedList<int, DObject>();
				Page.Session["print_codes"] = store;
			}
			DObject obj = Binder.GetObject("WM05_Catalog", id);
			if(obj != null && !store.ContainsKey((int)obj.PrimaryKey))
				store.Add((int)obj.PrimaryKey,obj);
		}

		// add to basket, button must have name template "basketAdd_{id}" and input count "tovarPocet_{id}" when count input is not defined, default 1
		//implement EditorAmount variant Price when count is defined in variant, default it use basket count (only when is not Amount field)
		protected void addToBasket(object sender, EventArgs e) {
			// get itemId
			string id = ((System.Web.UI.Control)sender).ID;
			// The product id is the text after the last underscore of the button id, so
			// "basketAdd_42" gives 42; a non-numeric tail throws.
			id = id.Substring(id.LastIndexOf("_") + 1);
			int productId = Convert.ToInt32(id);
			// get count
			id = basketCountId.Replace("{id}", productId.ToString());
			System.Web.UI.Control control = StormCMSSystem.FindControlFullRecursive(this, id);
			// The variable is reused for the count text and defaults to "1"; a missing or
			// unparsable count also gives 1.
			id = "1";
			if (control != null) {
				if (control is HtmlInputText)
					id = ((HtmlInputText)control).Value;
				if (control is TextBox)
					id = ((TextBox)control).Text;
			}
			int count = 1;
			try {
				count = Convert.ToInt32(id);
			} catch {}
			// variant
			id = getVariantInput(productId);
			// add to basket
			StormCMSSystem.GetBasket(moduleKey).AddProduct(productId, count, -1, id);
			// redirect or display message
			if (!string.IsNullOrEmpty(this.RedirectUrl))
				StormCMSSystem.AddClientMessage(this.Page, "Zboží bylo přidáno do košíku.", "", MessageTimeout, RedirectUrl);
			else
				StormCMSSystem.AddClientMessage(this.Page, "Zboží bylo přidáno do košíku.", "", MessageTimeout, this.Page.Request.Url.ToString());
		}

		// returns the price with tax from WM05 catalog entry
		public static double GetPriceWithTax(int id) {
			// Returns the stored PriceWithTax when it is positive. Otherwise it returns Price
			// raised by the linked rate, so Price 100 with rate 21 gives 121. A product with no
			// rate yields its net price, and an unknown id yields 0.
			DObject cat_data = StormCMSSystem.Binder.GetObject("WM05_Catalog", id);
			double price_with_tax = 0;
			if (cat_data != null) {
				if (cat_data["PriceWithTax"].AsDoubleN > 0)
					price_with_tax = cat_data["PriceWithTax"].AsDoubleN;
				else {
					price_with_tax = cat_data["Price"].AsDoubleN;
					DObject katalog_sazba = cat_data["WM28_id"].LinkObject;
					if (katalog_sazba != null)
						price_with_tax *= 1 + katalog_sazba["Rate"].AsDoubleN / 100;
				}
			}
			return price_with_tax;
		}

		public static double GetVariantPriceWithTax(int id) {
			// Uses the same rule as GetPriceWithTax, but the rate comes from the variant's
			// product. A variant that is missing or has no linked product yields 0.
			DObject v_data = StormCMSSystem.Binder.GetObject("WM34_Variant", id);
			double price_with_tax = 0;
			if (v_data != null) {
				var catalog = v_data["WM05_id"].LinkObject;
				if (catalog != null) {
					if (v_data["PriceWithTax"].AsDoubleN > 0)
						price_with_tax = v_data["PriceWithTax"].AsDoubleN;
					else {
						price_with_tax = v_data["Price"].AsDoubleN;
						DObject katalog_sazba = catalog["WM28_id"].LinkObject;
						if (katalog_sazba != null)
							price_with_tax *= 1 + katalog_sazba["Rate"].AsDoubleN / 100;
					}
				}
			}
			return price_with_tax;
		}
	}
}
