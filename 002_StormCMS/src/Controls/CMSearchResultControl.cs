/*
 * Renders a paged list of search hits gathered from several content tables, each source described
 * by a SearchContents entry given as inner markup. createControl reads the search text from the
 * request, sends each source to internalSearch, sorts the combined hits, drops repeats of the same
 * table row, and caches the set when CacheTimeout is positive; it then renders the current page.
 * internalSearch builds either a CONTAINSTABLE query scored per field or a LIKE query with one
 * parameter per word and field, and records that SQL in the field behind SearchSql. initResult
 * fills each hit's title, preview, link and score, using searchPreview and containsCount. It runs
 * at once for LIKE searches, and for full-text searches only when a hit on the displayed page is
 * initialised.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;
using StormCMS.app_code;
using DynamicObjects;

namespace StormCMS.Controls
{    
    /// <summary>Full-text match: BroadMatch also weighs each word and its prefix, PhraseMatch only the words near each other.</summary>
    public enum SearchType { BroadMatch, PhraseMatch }

    /// <summary>
    /// Inner markup elements are parsed into the SearchContents list instead of becoming child
    /// controls, and each entry selects one source by its SearchType.
    /// </summary>
    [ParseChildren(true, "SearchContents")]
    [PersistChildren(false)]    
    public class CMSearchResultControl : ModuleControl
    {
        /// <summary>
        /// Holds the SQL of the most recent internalSearch call, which runs once per source, so
        /// after createControl it shows the query for the last source searched; it stays empty when
        /// the hits came from the cache.
        /// </summary>
        public string SearchSql
        {
            get { return sql; }
        }

        /// <summary>
        /// Name of the request parameter that SearchString reads.
        /// </summary>
        private string searchParamName = "searchstring";
        private int resultCount = 20;
        private int pageSize = 20;
        /// <summary>
        /// A single snippet is cut to its last 500 characters, and searchPreview stops adding
        /// snippets once its result grows past this length.
        /// </summary>
        private int maxPreviewLength = 500;

        private bool useDiacritics;
        private bool fullTextSearch;
        /// <summary>
        /// Markup shown above the hits, with {Count} replaced by the number of distinct hits over
        /// all pages, not just the current one; an empty value shows no count and adds no wrapping
        /// div.
        /// </summary>
        private string resultCountText = "<div class=\"search-count\">Nalezeno {Count} odkazů...</div><div class=\"cleaner\"></div>";
        /// <summary>
        /// Cache lifetime in seconds; zero or less turns caching off, so every non-postback request
        /// searches again.
        /// </summary>
        private int cacheTimeout;

        private List<CMSearchContent> searchContents = new List<CMSearchContent>();
        private SearchType searchMatchType = SearchType.BroadMatch;
        private string sql = "";


        /// <summary>
        /// When true, the LIKE search compares stored text and words as they are; when false, both
        /// sides pass through unaccent and are compared with ILIKE, so accents and case are
        /// ignored. Only the non-full-text search reads this.
        /// </summary>
        public bool UseDiacritics
        {
            get { return useDiacritics; }
            set { useDiacritics = value; }
        }
        
        public int CacheTimeout
        {
            get { return cacheTimeout; }
            set { cacheTimeout = value; }
        }



        /// <summary>
        /// Switches internalSearch from per-word LIKE conditions to a CONTAINSTABLE query ranked
        /// per field, and delays filling each hit until it is rendered.
        /// </summary>
        public bool FullTextSearch
        {
            get { return fullTextSearch; }
            set { fullTextSearch = value; }
        }
        

        public SearchType SearchMatchType
        {
            get { return searchMatchType; }
            set { searchMatchType = value; }
        }
        
        /// <summary>
        /// Number of hits per page; zero or less renders every hit on one page.
        /// </summary>
        public int PageSize
        {
            get { return pageSize; }
            set { pageSize = value; }
        }
        
        [PersistenceMode(PersistenceMode.InnerDefaultProperty)]
        public List<CMSearchContent> SearchContents
        {
            get { return searchContents; }
            set { searchContents = value; }
        }

        /// <summary>
        /// Read on every access from the request parameter "searchstring", which the request has decoded. It is
        /// empty when the parameter is absent, and then nothing is searched.
        /// </summary>
        public string SearchString
        {
            get
            {
                if (Page.Request[searchParamName] != null)
                    return Page.Request[searchParamName];
                return "";
            }
        }

        public string ResultCountText
        {
            get { return resultCountText; }
            set { resultCountText = value; }
        }

        /// <summary>
        /// Item markup with {Url}, {Index}, {Title} and {Content} placeholders, followed by a
        /// clearing div.
        /// </summary>
        public CMSearchResultControl()
        {
            defaultItemTemplate = "<div class=\"search-result\">" + Environment.NewLine +
                                  "  <h3><a href=\"{Url}\">{Index}. {Title}</a></h3>" + Environment.NewLine +
                                  "  <div class=\"search-result-content\">{Content}</div>" + Environment.NewLine +
                                  "</div>" + Environment.NewLine +
                                  "<div class=\"cleaner\"></div>" + Environment.NewLine;
        }

        /// <summary>
        /// The main template comes from the resource SearchResult.html, and createControl adds hits
        /// only if that template contains a control named searchItems.
        /// </summary>
        protected override string getDefaultTemplate(DObject obj)
        {
            return getDefaultResourceTemplate("SearchResult.html");
        }

        

        
        
        /// <summary>
        /// Builds the highlighted preview from HTML-stripped text. For each word it walks the
        /// case-insensitive matches. If a sentence mark (. ; ? :) comes before a match, the text up
        /// to that mark is dropped and the word is searched again. Otherwise the text from the
        /// current start to the next space after the match becomes a snippet, with the match in
        /// strong tags and an ellipsis added. Example: in 'Hello world. Nice cat here' the word
        /// 'cat' first drops 'Hello world.', then yields ' Nice
        /// &lt;strong&gt;cat&lt;/strong&gt;...'.
        /// </summary>
        private string searchPreview(string text)
        {
            string ret = "";

            text = StormCMSSystem.RemoveHtml(text);

            foreach (string s in SearchString.Split(' '))
            {
                if (s.Trim() == "")
                    continue;

                string tx = text;

                int index = tx.ToLower().IndexOf(s.Trim().ToLower());
                while (index >= 0)
                {
                    int firstDot = tx.IndexOfAny(new char[] { '.', ';', '?', ':' });
                    int lastSpace = tx.IndexOf(" ", index);
                    // With no space after the match, the snippet ends right after the matched
                    // word.
                    if (lastSpace == -1)
                        lastSpace = index + s.Length;
                    if (firstDot > index || firstDot == -1)
                    {
                        string p = tx.Substring(0, lastSpace);
                        p = p.Insert(index + s.Length, "</strong>").Insert(index, "<strong>");
                        // An over-long snippet keeps its last maxPreviewLength characters, the end
                        // where the match sits, behind a leading ellipsis.
                        if (p.Length > maxPreviewLength)
                            p = "..." + p.Substring(p.Length - maxPreviewLength);
                        ret += p + "...";
                    }
                    else
                    {
                        tx = tx.Substring(firstDot + 1);
                        index = tx.ToLower().IndexOf(s.Trim().ToLower());
                        continue;
                    }

                    // The preview is returned as soon as it passes maxPreviewLength, so later
                    // words may get no snippet at all.
                    if (ret.Length > maxPreviewLength)
                        return ret;
                    // Searching resumes one character after the match start, so one word can yield
                    // several snippets. Each later snippet starts just after the first character
                    // of the previous match unless a sentence mark lies between them.
                    tx = tx.Substring(index + 1);
                    index = tx.ToLower().IndexOf(s.Trim().ToLower());
                }


            }
            return ret;
        }


        /// <summary>
        /// Counts the case-insensitive occurrences of every search word in the text and sums them.
        /// Overlapping matches count, because the search resumes one character after each match.
        /// Example: for the search 'aa', the text 'aaa' gives 2.
        /// </summary>
        private int containsCount(string text)
        {
            int count = 0;
            string tx = text.ToLower();

            foreach (string s in SearchString.Split(' '))
            {

                if (s.Trim() == "")
                    continue;

                
                int index = tx.IndexOf(s.Trim().ToLower());
                while (index >= 0)
                {
                    count++;
                    tx = tx.Substring(index + 1);
                    index = tx.IndexOf(s.Trim().ToLower());
                }
            }

            return count;
        }

        private void googleSearch(List<CMSearchResult> list, string searchContext)
        {
        }

        /// <summary>
        /// Joins two SQL conditions with AND and returns the second alone when the first is null or
        /// empty; no parentheses are added.
        /// </summary>
        private string addAndFilter(string filter, string addfilter)
        {
            if (String.IsNullOrEmpty(filter))
                return addfilter;
            return filter + " AND " + addfilter;
        }

        /// <summary>
        /// Queries one source and appends its hits to list. The source type fixes the table and the
        /// fields to search, each with a weight: 100 for titles, names and codes, and 10 for body
        /// fields. ModuleKey narrows the rows when set. ForceFields replaces the field list and
        /// CustomFields adds to it. Every non-null id returned becomes a CMSearchResult, numbered
        /// from 1 within this source.
        /// </summary>
        private void internalSearch(List<CMSearchResult> list, CMSearchContent searchContent)
        {
            sql = "";
            int ix = 0;

            string objectName = "";
            Dictionary<string, int> fields = new Dictionary<string, int>();
            string filter = "";

            List<SelectParam> p = new List<SelectParam>();

            switch (searchContent.SearchType)
            {
                case CMSearchContentType.Content:
                    objectName = "WM01_Menu";
                    fields = new Dictionary<string, int>() {
                            { "WM01_Title", 100 },
                            { "WM01_Content", 10 } };

                    // Users with editor rights also get hidden rows; everyone else gets only rows
                    // whose visibility flag is set.
                    if (!base.HasEditorRights(null, objectName, searchContent.ModuleKey))
                        filter = "WM01_Visible=1";
                    if (searchContent.ModuleKey != "")
                        filter = addAndFilter(filter, " WM01_ModuleKey='" + searchContent.ModuleKey + "'");

                    break;
                case CMSearchContentType.Article:
                    objectName = "WM02_Article";
                    fields = new Dictionary<string, int>() {
                            { "WM02_Title", 100 },
                            { "WM02_Perex", 10 },
                            { "WM02_Text", 10 } };

                    if (!base.HasEditorRights(null, objectName, searchContent.ModuleKey))
                        filter = "WM02_Visible=1";
                    if (searchContent.ModuleKey != "")
                        filter = addAndFilter(filter, " WM02_ModuleKey='" + searchContent.ModuleKey + "'");

                    break;
                case CMSearchContentType.Category:
                    objectName = "WM04_Tree";
                    fields = new Dictionary<string, int>() {
                            { "WM04_Title", 100 },
                            { "WM04_Text", 10 } };

                    filter ="";
                    if (searchContent.ModuleKey != "")
                        filter = addAndFilter(filter, " WM04_ModuleKey='" + searchContent.ModuleKey + "'");

                    break;

                case CMSearchContentType.Catalog:
                    objectName = "WM05_Catalog";
                    fields = new Dictionary<string, int>() {
                            { "WM05_Name", 100 },
                            { "WM05_Text", 10 },
                            { "WM05_Code", 100 },
                            { "WM05_Description", 10 } };

                    if (!base.HasEditorRights(null, objectName, searchContent.ModuleKey))
                        filter = " WM05_Visibility=1 ";
                    if (searchContent.ModuleKey != "")
                        filter = addAndFilter(filter, " WM05_ModuleKey='" + searchContent.ModuleKey + "'");

                    break;

                case CMSearchContentType.Gallery:
                    objectName = "WM03_Gallery";
                    fields = new Dictionary<string, int>() {
                            { "WM03_Title", 100 },
                            { "WM03_Text", 10 } };
                    filter = "";
                    if (searchContent.ModuleKey != "")
                        filter = addAndFilter(filter, " WM03_ModuleKey='" + searchContent.ModuleKey + "'");

                    break;

                case CMSearchContentType.Files:
                    objectName = "WM12_Files";
                    fields = new Dictionary<string, int>() {
                            { "WM12_Title", 100 },
                            { "WM12_FileUrl", 10 },
                            { "WM12_SearchText", 10 } };
                    filter = "";
                    if (searchContent.ModuleKey != "")
                        filter = addAndFilter(filter, " WM12_ModuleKey='" + searchContent.ModuleKey + "'");

                    break;

                default:
                    // Any other type lands here, GoogleSearch included, but createControl sends
                    // GoogleSearch elsewhere before calling this method.
                    throw new Exception("Neznámý typ contentu: '" + searchContent.SearchType.ToString() + "'");

            }

            // ForceFields discards the type's default fields, and a value that is not an integer
            // gets weight 100; CustomFields are added to the defaults, so a key already present
            // makes Dictionary.Add throw.
            if (!string.IsNullOrEmpty(searchContent.ForceFields))
            {
                fields.Clear();
                foreach (KeyValuePair<string, string> f in StringHelper.SplitDictionary(searchContent.ForceFields))
                {

                    int priority;
                    if (!Int32.TryParse(f.Value, out priority))
                        priority = 100;
                    fields.Add(f.Key, priority);
                }
            }
            else if (!string.IsNullOrEmpty(searchContent.CustomFields))
            {
                foreach (KeyValuePair<string, string> f in StringHelper.SplitDictionary(searchContent.CustomFields))
                {

                    int priority;
                    if (!Int32.TryParse(f.Value, out priority))
                        priority = 100;
                    fields.Add(f.Key, priority);
                }
            }

            ISelect s = Binder[objectName];
            // The conditions before DataFilter are saved because the full-text branch writes its
            // own SQL and has to repeat them there.
            string baseFilter = filter;
            
            if (filter != "")
                s = s.Where(filter);
            
            if (!String.IsNullOrEmpty(searchContent.DataFilter))
                s = s.Where(searchContent.DataFilter);

            // From here on, filter holds the text-matching condition.
            filter = "";
                    
            // When the site is localized, a row also matches if its translation in the current
            // language contains the whole search string, and the LIKE branch joins this subquery
            // by OR to the per-field conditions. A set ForceFields, lowercased, limits the
            // translated properties to those whose name charindex finds in it.
            if (StormCMSSystem.Localized) {
                p.Add(new SelectParam("@searchstring", "%" + SearchString + "%"));

                // The first five characters of the objectName plus "id" form the key column, for
                // example WM01_id. This works because every objectName here starts with a
                // five-character prefix.
                filter = objectName.Substring(0, 5) + "id in (SELECT WM09_L_id FROM WM09_Localization WHERE WM09_Localization='" + StormCMSSystem.Language +
                    "' AND WM09_Object='" + objectName.ToLower() + "' ";
                if (!string.IsNullOrEmpty(searchContent.ForceFields))
                    filter += " AND charindex( WM09_Property, '" + searchContent.ForceFields.ToLower() + "') > 0 ";
                filter += " AND WM09_Text LIKE @searchstring ) ";                
            }

            int i = 0;

            if (fullTextSearch)
            {

                // Builds the ISABOUT weighted term list for CONTAINSTABLE, skipping words shorter
                // than two characters and adding an HTML-encoded form when it differs from the
                // word. Example for 'red car' with BroadMatch: "red" weight(0.5), "red*"
                // weight(0.2), the same two for car, then "red" NEAR "car" weight(0.7).
                // PhraseMatch keeps only the NEAR term.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("'ISABOUT(");
                string fulltextSearch = "";
                // Single quotes are doubled and double quotes are dropped because the search text
                // is spliced into a quoted CONTAINSTABLE literal.
                string safeSearchString = SearchString.Replace("'", "''").Replace("\"", "");
                foreach (string r in safeSearchString.Split(' '))
                {
                    if (r.Length < 2)
                        continue;
                    string encodedWord = StringHelper.HtmlEncode(r);
                    if (searchMatchType == SearchType.BroadMatch)
                    {
                        sb.AppendLine(string.Format("\"{0}\" weight(0.5),", r));
                        sb.AppendLine(string.Format("\"{0}*\" weight(0.2),", r));
                        if (r != encodedWord)
                        {
                            sb.AppendLine(string.Format("\"{0}\" weight(0.5),", encodedWord));
                            sb.AppendLine(string.Format("\"{0}*\" weight(0.2),", encodedWord));

                        }
                    }
                    fulltextSearch += (string.IsNullOrEmpty(fulltextSearch) ? r : "\" NEAR \"" + r ?? "");
                    if (r != encodedWord)
                    {
                        fulltextSearch += "\" NEAR \"" + encodedWord;
                    }
                }
                // If every word was skipped, the whole cleaned search string becomes one prefix
                // term, and that line also closes the ISABOUT list.
                if (string.IsNullOrEmpty(fulltextSearch))
                {
                    sb.AppendLine(string.Format("\"{0}*\" weight(0.2) )'", safeSearchString));
                }
                else
                {
                    sb.AppendLine(string.Format("\"{0}\" weight(0.7)", fulltextSearch));
                    sb.AppendLine(")'");
                }
                fulltextSearch = sb.ToString();


                sb = new StringBuilder();
                sb.AppendLine();
                i = 0;
                string rank = "";
                // Each field gets its own left outer join to CONTAINSTABLE, aliased ft0, ft1 and
                // so on, and a row's rank is the sum of each field's rank times its weight.
                // Example: Title 100 and Content 10 give
                // ISNULL(ft0.rank,0)*100+ISNULL(ft1.rank,0)*10.
                foreach (KeyValuePair<string, int> f in fields)
                {
                    sb.AppendFormat(@"
left outer join containstable({0},{1},
{2}) ft{3}
on ft{3}.[key] = {4}
", s.Definition.Name, f.Key, fulltextSearch, i, s.Definition.KeyName);

                    rank += string.Format("+ISNULL(ft{0}.rank,0)*{1}", i, f.Value);
                    i++;
                }
                // Drops the leading + of the first term.
                rank = rank.Substring(1);

                // The SELECT and FROM go in front of the joins. Rows need a positive combined rank
                // and the table's activity flag set, and are ordered with the highest rank first.
                // Column 1, fullrank, becomes the hit's Priority below.
                sb.Insert(0,string.Format("select {0}, {1} as fullrank from {2}", s.Definition.KeyName, rank, s.Definition.Name));
                sb.AppendLine(string.Format("where {0} > 0 and {1}activity=1", rank, s.Definition.Prefix));
                if (!string.IsNullOrEmpty(searchContent.DataFilter))
                    sb.AppendLine(string.Format(" AND ( {0} )", searchContent.DataFilter));
                if (!string.IsNullOrEmpty(baseFilter))
                    sb.AppendLine(string.Format(" AND ( {0} )", baseFilter));

                sb.AppendLine(string.Format("order by {0} desc", rank));
                sql = sb.ToString();
            }
            else
            {
                // Each word gets its own parameter per field, numbered by one counter across all
                // fields so that names never clash. Words are ANDed within a field and fields are
                // ORed. Example for 'red car' on Title and Content: Title LIKE @searchstring0 AND
                // Title LIKE @searchstring1 OR Content LIKE @searchstring2 AND Content LIKE
                // @searchstring3.
                foreach (KeyValuePair<string, int> f in fields)
                {
                    string fs = "";
                    foreach (string r in SearchString.Split(' '))
                    {
                        if (r.Trim() == "")
                            continue;

                        p.Add(new SelectParam("@searchstring" + i, "%" + r.Trim() + "%"));

                        if (useDiacritics)
                            fs += (fs == "" ? "" : " AND ") + f.Key + " LIKE @searchstring" + i;
                        else
                            fs += (fs == "" ? "" : " AND ") + "unaccent(" + f.Key + ") ILIKE unaccent(@searchstring" + i + ")";

                        i++;
                    }
                    filter += (filter == "" ? "" : " OR ") + fs;
                }
                // If the search string holds only spaces and localization is off, no text
                // condition is added, and every row passing the earlier filters is returned.
                if (filter != "")
                    s = s.Where(filter, p);
                // Any ' * ' in the generated SQL is replaced by the prefix-based id column, so
                // that the query returns ids in column 0.
                sql = s.Sql.Replace(" * ", " " + s.Definition.Prefix + "id ");
            }

            ix = 1;
            // Both branches return the id in column 0. Rows with a null id are skipped, and ix
            // numbers this source's hits from 1.
            foreach (System.Data.DataRow r in s.Binder.GetRawSql(sql, s.DBParameters).Rows)
            {
                if (Convert.IsDBNull(r[0]))
                    continue;

                int id = Convert.ToInt32(r[0]);
                CMSearchResult res = new CMSearchResult(ix, s.Definition.Name, id, searchContent);
                if (fullTextSearch)
                    res.Priority = Convert.ToInt32(r[1]);
                list.Add(res);
                ix++;
                // initResult runs from OnObjectInit to fill title, preview, URL and score. LIKE
                // searches call Init right away, while full-text hits wait until createControl
                // calls Init for those on the displayed page.
                res.OnObjectInit += (sender, e) =>
                {
                    CMSearchResult searchResult = (CMSearchResult)sender;
                    initResult(searchResult);
                };

                if (!FullTextSearch)
                    res.Init();

            }


        }

        /// <summary>
        /// Fills a hit from its loaded object. A set TargetUrlFormat gives the URL and a set
        /// TemplateFile overrides the item template; otherwise each type has its own URL fallback,
        /// except Article, which has none. The score is computed only when the query gave none
        /// (Priority &lt;= 0): 1000 per title match plus 100 per preview match. Example: title 'Red
        /// car' and three preview matches for 'red car' give 2*1000 + 3*100 = 2300.
        /// </summary>
        private void initResult(CMSearchResult r)
        {
            CMSearchContent searchContent = r.SearchContent;
            DObject resultObject = r.Object;
            if (searchContent.TargetUrlFormat != "")
            {
                r.Url = StormCMSSystem.FormatTemplate(this, searchContent.TargetUrlFormat, resultObject, new Dictionary<string, object>());                
            }

            if (searchContent.TemplateFile != "") {
                r.TemplateFile = searchContent.TemplateFile;
            }

            switch (searchContent.SearchType)
            {
                case CMSearchContentType.Content:
                    r.Title = resultObject["Title"].AsStringN;
                    r.Content = searchPreview(resultObject["Content"].AsStringN);
                    if (r.Priority <= 0)
                        r.Priority = 1000 * containsCount(r.Title) + 100 * containsCount(r.Content);
                    if (r.Url == "")
                        if (resultObject["URL"].AsStringN != "")
                            r.Url = resultObject["URL"].AsStringN;
                        else
                            r.Url = "Content.aspx?content_id=" + resultObject.PrimaryKey;
                    break;
                case CMSearchContentType.Article:
                    r.Title = resultObject["Title"].AsStringN;
                    r.Content = searchPreview(resultObject["Perex"].AsStringN + resultObject["Text"].AsStringN);
                    if (r.Priority <= 0)
                        r.Priority = 1000 * containsCount(r.Title) + 100 * containsCount(r.Content);
                    break;
                case CMSearchContentType.Category:
                    r.Title = resultObject["Title"].AsStringN;
                    r.Content = "";
                    if (r.Priority <= 0)
                        r.Priority = 1000 * containsCount(r.Title);
                    if (r.Url == "")
                        r.Url = searchContent.TargetUrl + "?" + searchContent.TargetKey + "=" + resultObject.PrimaryKey;
                    break;
                case CMSearchContentType.Catalog:
                    r.Title = resultObject["Name"].AsStringN;
                    r.Content = searchPreview(resultObject["Text"].AsStringN + " " + resultObject["Description"].AsStringN + " ");
                    // Catalog items also score matches in their code at the title weight of 1000.
                    if (r.Priority <= 0)
                        r.Priority = 1000 * containsCount(r.Title) + 1000 * containsCount(resultObject["Code"].AsStringN) + 100 * containsCount(r.Content);
                    // The category parameter name comes from the source's target parameters and
                    // defaults to catalog; the link carries both the item's category id and its
                    // own key.
                    string treeParamName = searchContent.getTargetParam("treeParamName");
                    if (treeParamName == "") treeParamName = "catalog";
                    if (r.Url == "")
                        r.Url = searchContent.TargetUrl + "?" + treeParamName + "=" + resultObject["WM04_id"].AsInt32N + "&" + searchContent.TargetKey + "=" + resultObject.PrimaryKey;
                    break;
                case CMSearchContentType.Gallery:
                    r.Title = resultObject["Title"].AsStringN;
                    r.Content = searchPreview(resultObject["Text"].AsStringN);
                    if (r.Priority <= 0)
                        r.Priority = 1000 * containsCount(r.Title) + 100 * containsCount(r.Content);
                    if (r.Url == "")
                        r.Url = searchContent.TargetUrl + "?" + searchContent.TargetKey + "=" + resultObject.PrimaryKey;
                    break;
                case CMSearchContentType.Files:
                    r.Title = resultObject["Title"].AsStringN;
                    r.Content = searchPreview(resultObject["SearchText"].AsStringN);
                    if (r.Priority <= 0)
                        r.Priority = 1000 * containsCount(r.Title) + 100 * containsCount(r.Content);
                    if (r.Url == "")
                        r.Url = StormCMSSystem.GetVirtualPath(resultObject["FileUrl"].AsStringN);
                    break;

            }
        }

        /// <summary>
        /// Results are cached per search string, match type and user name, for cacheTimeout seconds.
        /// The source set and the page are not part of the key, so anything that
        /// differs by those shares one entry. On a postback without a cache entry, an empty result
        /// is shown.
        /// </summary>
        protected override void createControl()
        {
            if (SearchString != "")
            {
                // The user name is part of the key because hits differ with editor rights, and
                // anonymous users share the key with an empty name.
                string cacheKey = "SearchResults_" + SearchString + "_" + searchMatchType.ToString() + "_" + (Page.User != null && Page.User.Identity != null ? Page.User.Identity.Name : "");

                string it = getItemTemplate();

                List<CMSearchResult> results = new List<CMSearchResult>();
                Dictionary<string, CMSearchResult> cachedResults = new Dictionary<string, CMSearchResult>();

                int ix = -1;

                int page = 0;
                // The page number is zero-based; an absent or empty parameter means the first
                // page.
                if (Page.Request[this.PageParamName] != null && Page.Request[this.PageParamName] != "")
                    page = Convert.ToInt32(Page.Request[this.PageParamName]);


                cachedResults = Cache[cacheKey] as Dictionary<string, CMSearchResult>;



                if (cachedResults == null)
                {
                    cachedResults = new Dictionary<string, CMSearchResult>();
                    if (!IsPostBack)
                    {
                        foreach (CMSearchContent searchContent in searchContents)
                        {
                            if (searchContent.SearchType == CMSearchContentType.GoogleSearch)
                                googleSearch(results, searchContent.ModuleKey);
                            else
                                internalSearch(results, searchContent);
                        }
                        // Hits from all sources are sorted together before duplicates are dropped.
                        // For an object found more than once, the entry that sorts first is kept,
                        // keyed by table name and id.
                        results.Sort();
                        foreach (CMSearchResult res in results)
                        {
                            ix++;
                            string oid = string.Format("{0}_{1}", res.ObjectName, res.ObjectId);

                            
                            if (!cachedResults.ContainsKey(oid))
                            {
                                cachedResults.Add(oid, res);
                            }
                        }
                        // The expiration is absolute: the entry lives cacheTimeout seconds from
                        // insertion, however often it is read.
                        if (cacheTimeout > 0)
                            Cache.Insert(cacheKey, cachedResults, null, DateTime.Now.AddSeconds(cacheTimeout), System.Web.Caching.Cache.NoSlidingExpiration);
                    }
                }

                string controlName = "searchItems";
                // The main template receives the whole dictionary as results; hits go into its
                // control named searchItems, found below.
                Control template = createMainTemplateControl(null, ref controlName, new string[] { "results" }, new object[] { cachedResults });
                this.Controls.Add(template);

                Control items = StormCMSSystem.FindControlFullRecursive(template, controlName);
                if (items != null)
                {
                    ix = -1;

                    // When a count is shown, the hits go into a new div after it instead of
                    // straight into searchItems.
                    if (!string.IsNullOrEmpty(resultCountText))
                    {
                        string resultCountHtml = formatTemplate(resultCountText, null, new string[] { "Count" }, new object[] { cachedResults.Count });
                        items.Controls.Add(new LiteralControl(resultCountHtml));

                        var wrapper = new System.Web.UI.HtmlControls.HtmlGenericControl("div");
                        items.Controls.Add(wrapper);
                        items = wrapper;
                    }

                    foreach (CMSearchResult res in cachedResults.Values)
                    {
                        ix++;
                        // Only hits from page*pageSize to (page+1)*pageSize-1 are rendered.
                        // Example: pageSize 20 and page 2 show hits 40 to 59, numbered 41 to 60
                        // through Index, and the loop stops at 60.
                        if (pageSize > 0 && ix >= (page + 1) * pageSize)
                            break;
                        if (pageSize <= 0 || ix >= (page) * pageSize)
                        {
                            // Init here completes the delayed full-text hits, and Index is the
                            // hit's position over all pages.
                            res.Init();
                            res.Index = ix + 1;
                            // The plain item template string is used only when neither the hit's
                            // source nor the control sets a template. Otherwise a template control
                            // is built with count, searchResult and index available.
                            if (string.IsNullOrEmpty(res.TemplateFile) && itemTemplateFile == "" && itemTemplate == null)
                            {
                                items.Controls.Add(new LiteralControl(res.ToString(it)));
                            }
                            else
                            {
                                string itt = "";
                                if (!string.IsNullOrEmpty(res.TemplateFile))
                                    itt = getTemplateContent(null, "", res.TemplateFile);
                                else
                                    itt = getTemplateContent(itemTemplate, "", itemTemplateFile);


                                controlName = "SearchResultItems";

                                Control tp = createTemplateControl(itt, res.Object, ref controlName, new string[] { "count", "searchResult", "index" }, new object[] { cachedResults.Count, res, ix + 1 });
                                items.Controls.Add(tp);
                                // Users with editor rights on a hit's object also get an edit link
                                // for it.
                                if (HasEditorRights(res.Object, res.Object.Name))
                                {
                                    createItemEdit(tp, "searchItemEdit_" + res.Object.PrimaryKey,
                                        getDetailHref(res.Object.Name, res.Object.PrimaryKey.ToString(), ""));
                                }

                            }
                        }
                    }

                    #region Pagination
                    // Page links appear only when there are more hits than one page holds.
                    if (cachedResults.Count > pageSize)
                    {

                        items.Controls.Add(new LiteralControl("<div class=\"cleaner\"></div>"));
                        items.Controls.Add(createPages(pageSize, cachedResults.Count, page, "searchPages"));
                    }
                    #endregion

                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }
    }
}
