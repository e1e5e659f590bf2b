using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Data;
using System.Web;
using System.Web.Script.Serialization;
using System.Globalization;
using GlobalLib;
using System.Reflection;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Web.Compilation;
using Microsoft.CSharp;
using System.ServiceModel;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using DynamicObjects;
using System.Xml.Serialization;
using System.Xml;

namespace StormCMS
{
    /// <summary>
    /// MathHelper
    /// </summary>
    public class MathHelper
    {
        /// <summary>
        /// Shared by all callers and created on first use by RandomInt.
        /// </summary>
        private static System.Random rnd;
        public MathHelper()
        {
        }

        /// <summary>
        /// Calculates Bayesian Average for given object. Uses ratingProperty as Rating and ratingCountProperty as C
        /// </summary>
        /// <param name="ratingObject">object on which you want to perform the Bayesian average calculation</param>
        /// <param name="ratingProperty">name of property on which you want to perform the Bayesian average calculation</param>
        /// <param name="ratingCountProperty">name of the property in which count of ratings is stored</param>
        /// <returns>Bayesian average value</returns>
        public static double BayesianAvarege(DynamicObjects.DObject ratingObject, string ratingProperty, string ratingCountProperty)
        {
            double objCount = ratingObject[ratingCountProperty].AsDoubleN;
            double objrating = ratingObject[ratingProperty].AsDoubleN;

            // The averages run over every row of the object's table, including the object itself;
            // a table with no rows or only NULLs leaves both at 0.
            string query = string.Format("SELECT AVG({1}), AVG({2}) FROM {0}", ratingObject.Name, ratingObject[ratingProperty].Name, ratingObject[ratingCountProperty].Name);
            System.Data.DataTable dt = ratingObject.Binder.GetRawSql(query);
            double avgCount = 0;
            double avgRating = 0;
            if (dt.Rows.Count > 0)
            {
                if (Convert.IsDBNull(dt.Rows[0][0]) == false)
                {
                    avgRating = Convert.ToDouble(dt.Rows[0][0]);
                }
                if (Convert.IsDBNull(dt.Rows[0][1]) == false)
                {
                    avgCount = Convert.ToDouble(dt.Rows[0][1]);
                }
            }

            // Guards the division when neither the object nor the table has any ratings.
            if ((objCount + avgCount) == 0) return 0;
            // Weighted mean of the object's rating and the table average. Example: 4 ratings
            // averaging 2.0 against a table average of 4.0 over 10 ratings gives (4*2 + 4*10) / (4
            // + 10) = 3.43.
            return ((objCount * objrating) + (avgRating * avgCount)) / (objCount + avgCount);
        }

        /// <summary>
        /// The specified number, rounded toward positive infinity.
        /// </summary>
        /// <param name="val">A double-precision floating-point number.</param>
        /// <returns>returns The smallest integral value that is greater than or equal to val. If val is equal to NaN, NegativeInfinity, or PositiveInfinity, that value is returne</returns>
        public static double Ceiling(double val)
        {
            return System.Math.Ceiling(val);
        }

        /// <summary>
        /// Calculates the integral part of a specified double-precision floating-point number.
        /// </summary>
        public static double Truncate(double val)
        {
            return System.Math.Truncate(val);
        }

        public static int RandomInt(int start, int end)
        {
            // Seeded from the low 32 bits of the tick count on the first call; end is exclusive,
            // so RandomInt(1, 7) yields 1 to 6.
            if (rnd == null) rnd = new System.Random((int)DateTime.Now.Ticks);
            return rnd.Next(start, end);
        }
    }

    public class ObjectHelper
    {
        public ObjectHelper()
        {
        }

        /// <summary>
        /// Type.GetType finds only assembly-qualified names or types in the core library and this
        /// assembly. The BuildManager fallback searches the application's compiled assemblies and,
        /// with throwOnError true, throws for an unknown name.
        /// </summary>
        private static Type getType(string typeName)
        {
            Type type = Type.GetType(typeName, false);
            if (type == null)
            {
                type = BuildManager.GetType(typeName, true);
            }
            return type;
        }

        /// <summary>
        /// Create new instance of object on given type. If type doesn't exists null value is returned.
        /// </summary>
        /// <param name="className">Name of type to instantiate object from (can be AP class)</param>
        /// <param name="constructParams">optional parameters for constructor</param>
        /// <code>
        /// // object creation in c#:
        /// {Namespace}.{ClassName} myObj = new {Namespace}.{ClassName}();
        /// 
        /// // object creation in TL
        /// object myObj = CreateObject("{Namespace}.{ClassName}")
        /// </code>
        public static object CreateObject(string className, params object[] constructParams)
        {
            Type type = getType(className);

            if (type != null)
            {
                ConstructorInfo con = null;
                if (constructParams.Length == 0)
                {
                    con = type.GetConstructor(new Type[] { });
                }
                else
                {
                    // Constructor lookup uses the runtime type of each argument, so a null element
                    // throws on GetType; no matching public constructor gives null.
                    Type[] paramTypes = new Type[constructParams.Length];
                    for (int i = 0; i < constructParams.Length; i++)
                    {
                        paramTypes[i] = constructParams[i].GetType();
                    }
                    con = type.GetConstructor(paramTypes);
                }
                if (con != null)
                {
                    return con.Invoke(constructParams);
                }
            }
            return null;
        }

        public static DateTime DateTime
        {
            get
            {
                return System.DateTime.Now;
            }
        }

        public static object StaticCall(string className, string methodName, params object[] parameters)
        {
            Type type = getType(className);

            if (type != null)
            {
                // The overload is chosen by the runtime types of the arguments, so no element of
                // parameters may be null; only public methods are found.
                MethodInfo method = type.GetMethod(methodName, Type.GetTypeArray(parameters));
                if (method == null)
                    throw new MissingMethodException(string.Format("Class '{0}' don't have static method '{1}'", className, methodName));
                // A public instance method of that name is rejected here because Invoke is called
                // without a target.
                if (method.IsStatic == false)
                    throw new MissingMethodException(string.Format("Method '{1}' of  Class '{0}' is not static", className, methodName));

                return method.Invoke(null, parameters);
            }
            return null;
        }

        public virtual DynamicObjects.DObject CloneObject(DynamicObjects.DObject src, params string[] slaves)
        {
            if (src == null) return null;

            DynamicObjects.DObject newObj = src.Binder.NewObject(src.Definition);

            // The clone keeps neither the source's id nor its NiceUrl.
            newObj.CopyFrom(src, new string[] { "id", "NiceUrl" });
            if (slaves.Length > 0)
            {
                HashSet<string> sset = new HashSet<string>(slaves);

                foreach (DynamicObjects.DReferenceDefinition drdef in src.Definition.Slaves)
                {
                    // A slave list is copied when its reference name or the name of its target
                    // definition is listed in slaves.
                    if (sset.Contains(drdef.Name) || sset.Contains(drdef.ObjectDefinition.Name))
                    {
                        foreach (DynamicObjects.DObject slave in src.Slaves[drdef])
                        {
                            DynamicObjects.DObject newSlave = newObj.Slaves.NewObject(drdef, true);
                            // The key field is left out so the copied slave does not carry the
                            // source's parent key.
                            newSlave.CopyFrom(slave, new string[] { "id", drdef.KeyFieldName });
                        }
                    }
                }
            }
            // Saved before localization because each copied localization row needs
            // newObj.PrimaryKey.
            newObj.Save();

            #region Localization

            foreach (DynamicObjects.DFieldDefinition dfdef in newObj.Definition.Fields.Values)
            {
                // Localization rows are matched by the source key and the lower-cased object and
                // property names; each one is duplicated with L_id pointing to the clone.
                foreach (DynamicObjects.DObject obj in src.Binder["WM09_Localization"].Where("WM09_L_id={0} AND WM09_Object={1} AND WM09_Property={2}", src.PrimaryKey, src.Name.ToLower(), dfdef.Name.ToLower()).Objects)
                {
                    DynamicObjects.DObject newLoc = src.Binder.NewObject("WM09_Localization");
                    newLoc.CopyFrom(obj, new string[] { "id", "L_id" });
                    newLoc["L_id"].Value = newObj.PrimaryKey;
                    newLoc.Save();
                }
            }
            #endregion
            return newObj;
        }

        /// <summary>
        /// Change type of object to targetType. Throws exception when conversion cannot be performed.
        /// </summary>
        public static object ChangeType(object val, string targetType)
        {
            // The type name is matched case-insensitively and an unknown name throws
            // TypeLoadException.
            return Convert.ChangeType(val, Type.GetType(targetType, true, true));
        }

        /// <summary>
        /// Returns objects from the object of given name based on some filter
        /// </summary>
        /// <param name="objectName">Object name to retrieve (could be with alias)</param>
        /// <param name="filter">Filter to select objects</param>
        /// <param name="sort">Sorting selected objects.</param>
        /// <code>
        ///    DObjectList list=ObjectHelper.GetObjects("test","test.news_position='1A'");
        ///    
        ///    for(int i=0; i &lt; list.Count; ++i)
        ///        Response.Write(list[i]["h1"].ToString());
        /// </code>
        /// <code>
        /// f('[ObjectName -> res]'#
        ///		Sys.Dos(' '+res['h1'])#
        ///		#
        ///		';')
        /// </code>
        public static DynamicObjects.DObjectList GetObjects(string objectName, string filter, string sort)
        {
            return GetObjects(objectName, new string[0], new string[0], new bool[0], filter, sort);
        }

        public static DynamicObjects.DObjectList GetObjects(string objectName, string joinObjects, string joinfilters, string leftjoins, string filter, string sort)
        {
            // The three ';'-separated lists pair up by position: "A;B", "f1;f2", "true;false"
            // joins A with f1 and true, B with f2 and false. Empty entries are dropped, which
            // shifts the pairing.
            string[] joinObjs = joinObjects.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            string[] joinfilter = joinfilters.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            string[] joinleftjoins = leftjoins.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            bool[] lf = new bool[joinleftjoins.Length];
            for (int i = 0; i < joinleftjoins.Length; ++i)
            {
                // Each entry must be "true" or "false" in any letter case; anything else throws
                // FormatException.
                lf[i] = bool.Parse(joinleftjoins[i]);
            }

            return GetObjects(objectName, joinObjs, joinfilter, lf, filter, sort);
        }

        public static DynamicObjects.DObjectList GetObjects(string objectName, string[] joinObjects, string[] joinfilters, bool[] leftjoins, string filter, string sort)
        {
            DynamicObjects.ISelect res = StormCMSSystem.Binder[objectName];
            // joinfilters and leftjoins need at least as many entries as joinObjects, otherwise
            // indexing throws.
            for (int i = 0; i < joinObjects.Length; i++)
            {
                res = res.Join(joinObjects[i], joinfilters[i], leftjoins[i]);
            }
            if (string.IsNullOrEmpty(filter) == false)
            {
                res = res.Where(filter);
            }
            if (string.IsNullOrEmpty(sort) == false)
            {
                res = res.Order(sort);
            }
            return res.Objects;
        }

        /// <summary>
        /// Convert parameters to types from the methodinfo object
        /// </summary>
        /// <param name="pars"></param>
        /// <param name="methodinfo"></param>
        /// <returns></returns>
        private static object[] convertParameters(System.Reflection.MethodInfo methodInfo, params object[] pars)
        {
            // pars needs an entry for each declared parameter; extra entries are ignored and a
            // null entry is passed on as null.
            object[] converted = new object[methodInfo.GetParameters().Length];

            int i = 0;
            foreach (System.Reflection.ParameterInfo pinfo in methodInfo.GetParameters())
            {
                object value = null;
                object arg = pars[i];

                if (arg != null)
                {
                    if (pinfo.ParameterType.IsArray)
                    {
                        Type elemType = pinfo.ParameterType.GetElementType();
                        // An array parameter expects an object[] argument, whose elements are
                        // converted one by one to the element type.
                        object[] arr = (object[])arg;
                        Array param = Array.CreateInstance(elemType, arr.Length);
                        for (int idx = 0; idx < arr.Length; ++idx)
                        {
                            param.SetValue(Convert.ChangeType(arr[idx], elemType), idx);
                        }
                        value = param;
                    }
                    else if (pinfo.ParameterType.IsAssignableFrom(arg.GetType()))
                    {
                        value = arg;
                    }
                    else
                    {
                        // Convert.ChangeType needs an IConvertible value and throws
                        // InvalidCastException or FormatException when the conversion fails.
                        value = Convert.ChangeType(arg, pinfo.ParameterType);
                    }
                }
                converted[i] = value;
                ++i;
            }
            return converted;
        }

        /// <summary>
        /// Invokes a object function for target
        /// </summary>
        public static object InvokeObject(object target, string functionname, params object[] parameters)
        {
            Type type = target.GetType();
            // The lookup is by name alone: an overloaded name throws AmbiguousMatchException, and
            // private and static members are found too.
            MethodInfo methodInfo = type.GetMethod(functionname, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic);
            if (methodInfo != null)
            {
                parameters = convertParameters(methodInfo, parameters);


                try
                {
                    if (methodInfo.IsStatic)
                    {
                        return methodInfo.Invoke(null, parameters);
                    }
                    else
                    {
                        return methodInfo.Invoke(target, parameters);
                    }
                }
                catch (Exception ex)
                {
                    // Invoke wraps the called method's exception; it is rethrown with the
                    // function, type, message and inner stack trace in the text.
                    if (ex.InnerException != null)
                        throw new Exception(string.Format("Exception {3} in call {0} of {1}: {2}", functionname, target.GetType().FullName, ex.InnerException.StackTrace, ex.InnerException.Message), ex.InnerException);
                    throw ex;
                }
            }
            else
            {
                throw new MissingMethodException(type.Name, functionname);
            }
        }

        public static DateTime CreateDate(int year, int month, int day)
        {
            return new DateTime(year, month, day);
        }

        public static DateTime ParseDate(string src, string format)
        {
            return DateTime.ParseExact(src, format, CultureInfo.CurrentCulture);
        }
    }

    public class StringHelper
    {

        public StringHelper()
        {
        }

        public static string[] SplitLines(string input)
        {
            // Only Environment.NewLine splits, so when it is \r\n a lone \n stays inside a line.
            return input.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string[] SplitLinesWithEmpty(string input)
        {
            return input.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
        }

        public static string[] Split(string input, string separator)
        {
            return input.Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string[] SplitWithEmpty(string input, string separator)
        {
            return input.Split(new string[] { separator }, StringSplitOptions.None);
        }

        public static string EncryptText(string text)
        {
            return SecurityCrypt.EncryptText(text);
        }

        public static string DecryptText(string text)
        {
            return SecurityCrypt.DecryptText(text);
        }

        public static string[] SplitLength(string input, int length)
        {
            // Example: 10 characters in chunks of 4 gives 3 parts of 4, 4 and 2. input must be
            // non-empty and length positive, since the last part is written at counts - 1.
            int counts = (int)Math.Ceiling((double)input.Length / length);
            string[] res = new string[counts];
            for (int i = 0; i < counts - 1; i++)
            {
                res[i] = input.Substring(i * length, length);
            }
            res[counts - 1] = input.Substring((counts - 1) * length);
            return res;
        }

        /// <summary>
        /// Wraps at spaces into pieces of at most length characters; a word longer than length is
        /// cut hard.
        /// </summary>
        public static string[] SplitWords(string input, int length)
        {
            List<string> result = new List<string>();
            int index = 0;
            while (index < input.Length)
            {
                if (input.Length - index <= length)  //pokud jsem za nebo rovno musime jen odebrat koncove mezery a pridat
                {
                    result.Add(input.Substring(index));
                    break;
                }
                string line = input.Substring(index, length);   //vezmi soubor taky dlouhy jak je limit
                int space = line.LastIndexOf(' '); //zjisti nejvzdesnejsi mezeru
                if (space == -1)    //pokud je mezera na indexu -1 tak delka prompt nevlezce a rozebereme radek od ostra a ohnem rozdelime na ruzne delky
                {
                    result.Add(line.TrimStart(' ')); //to rovnou trimneme ln
                    index += length;  //a zvysime inded o limit abychom pokracovali dal
                }
                else
                {
                    line = line.Substring(0, space); //trimneme line o nejvzdalenejsi mezeru

                    // Example: "hello a" is cut back to "hello" here, so a one- or two-letter word
                    // moves to the start of the next piece.
                    while (line.LastIndexOf(' ') > -1 && line.LastIndexOf(' ') >= line.Length - 3) //aby se slova nelepila na konec pridame sem kontrolu toho jestli nejsou 2 mezera blizko u sebe(udela se speced kdyz je slovo delsi nez 13
                    {
                        space = line.LastIndexOf(' ');  //zjistime delku
                        line = line.Substring(0, space); //ubereme o dve delku
                    }
                    if (line.Length == 0) // pokud uz jsme o vse prisli tak zvysime index o limit abychom nemeli nekonecny while
                        index += length;
                    else
                    {
                        // After the loop line.Length equals space, so this keeps the whole line,
                        // and index skips the cut text plus the space after it. Example: "ab cd
                        // ef" with length 5 gives "ab" and "cd ef".
                        result.Add(line.Substring(0, space).TrimStart(' '));  //odriznem retezec na delku mezery
                        index += space + 1;
                    }
                }
            }

            return result.ToArray();
        }

        public static Dictionary<string, string> SplitDictionary(string input)
        {
            return SplitDictionary(input, new string[] { Environment.NewLine, ";" });
        }

        public static Dictionary<string, string> SplitDictionary(string input, params string[] delimiters)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();
            // Only the first '=' splits, the first occurrence of a key wins, and an item without
            // '=' maps to an empty value: "a=1;b;a=2" gives a=1 and b empty.
            foreach (string item in input.Split(delimiters, StringSplitOptions.RemoveEmptyEntries))
            {
                string key = item;
                string val = string.Empty;
                int eIndex = item.IndexOf("=");
                if (eIndex > -1)
                {
                    key = item.Substring(0, eIndex);
                    val = item.Substring(eIndex + 1);
                }
                if (!res.ContainsKey(key))
                    res.Add(key, val);
            }
            return res;
        }

        /// <summary>
        /// Add nonbrekable space for a, i, o , u, v, s, z, k after word or sentence it must be have leading and following space and same with a upper case
        /// </summary>
        public static string HtmlPrepSentence(string input)
        {
            string[] singleLetterWords = { "a", "i", "o", "u", "v", "s", "z", "k" };

            foreach (string i in singleLetterWords)
            {
                input = input.Replace(string.Format(" {0} ", i), string.Format(" {0}&nbsp;", i));
                input = input.Replace(string.Format(" {0} ", i.ToUpper()), string.Format(" {0}&nbsp;", i.ToUpper()));
            }
            return input;
        }


        public static string Format(string format, params object[] values)
        {
            return string.Format(format, values);
        }

        public static string HtmlDecode(string str)
        {
            return HttpUtility.HtmlDecode(str);
        }

        public static string HtmlRemove(string src)
        {
            return Regex.Replace(src, "<[^>]*>", string.Empty);
        }

        public static string HtmlEncode(string str)
        {
            return HttpUtility.HtmlEncode(str);
        }

        public static string RandomText(int length, bool charsOnly)
        {
            string randChars = "ACDEFGHJKLNPQRTUVXYZ";
            if (!charsOnly)
                randChars += "2346789";

            StringBuilder sb = new StringBuilder(length);
            int charCount = randChars.Length;
            using (System.Security.Cryptography.RandomNumberGenerator rand = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i <= length - 1; i++)
                {
                    rand.GetBytes(buffer);
                    // Each character takes four random bytes reduced modulo the alphabet size, 20
                    // letters or 27 with digits.
                    sb.Append(randChars.Substring((int)(BitConverter.ToUInt32(buffer, 0) % (uint)charCount), 1));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replace "\r\n" => "<br />" 
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string HtmlBreakLines(string input)
        {
            // A \r\n pair, a lone \r and a lone \n each become one break.
            return System.Text.RegularExpressions.Regex.Replace(input, @"\r\n?|\n", @"<br />");
        }

        /// <summary>
        /// Vytvoří ze zadaného ordinálního čísla znakový řetězec
        /// </summary>
        public static string GetChar(byte b)
        {
            return GetOrdString(new byte[] { b });
        }

        /// <summary>
        /// Vytvoří ze zadaných ordinálních čísel znakový řetězec
        /// </summary>
        public static string GetOrdString(params byte[] bytes)
        {
            string str = "";
            // Each byte maps straight to the char of that code, 0–255 to U+0000–U+00FF, with no
            // encoding applied.
            foreach (byte b in bytes)
                str += ((char)b).ToString();
            return str;
        }

        /// <summary>
        /// Returns encoded sstring if they can be embedded in XML
        /// </summary>
        public static string EncodeForXml(string s)
        {
            // Drops control characters other than tab, LF and CR, as well as U+FFFE and U+FFFF;
            // surrogate code units are kept.
            return Regex.Replace(HtmlEncode(s), @"[^\x09\x0A\x0D\x20-\uD7FF\uE000-\uFFFD\uD800-\uDFFF]", "");
        }

        /// <summary>
        /// When addedString is at least length long, l is not positive and s comes back
        /// untruncated. Example: 20 characters, length 10, "..." cuts to 7, then to the last space
        /// if betweenWords, then appends "...".
        /// </summary>
        public static string MaxLength(string s, int length, bool betweenWords = false, string addedString = "")
        {
            if (s.Length > length)
            {
                int l = length;
                if (!string.IsNullOrEmpty(addedString))
                    l -= addedString.Length;
                if (l > 0)
                {
                    s = s.Substring(0, l);
                    if (betweenWords)
                    {
                        l = s.LastIndexOf(" ");
                        if (l > -1)
                            s = s.Substring(0, l);
                    }
                    if (!string.IsNullOrEmpty(addedString))
                        s += addedString;
                }
            }
            return s;
        }

        /// <summary>
        /// Returns one of 3 suffixes based on count.
        /// </summary>
        /// <param name="count">Integer count</param>
        /// <param name="one">Suffix for 1 (nepřítel)</param>
        /// <param name="two">Suffix for 2, 3, 4 (nepřátelé)</param>
        /// <param name="more">Suffix for other (nepřátel)</param>
        /// <returns></returns>
        public static string GetCzechCountSuffix(int count, string one, string two, string more)
        {
            // 0, negative numbers and numbers such as 21 or 22 all take more.
            switch (count)
            {
                case 1: return one;
                case 2:
                case 3:
                case 4: return two;
                default: return more;
            }
        }

        /// <summary>
        /// Replace \ to /
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public static string ReplaceBackSlash(string src)
        {
            return src.Replace("\\", "/");
        }

 
    }

    /// <summary>
    /// The current request's page, original URL and parameters.
    /// </summary>
    public class UrlHelper
    {
        /// <summary>The page handling the current request, or null.</summary>
        public static System.Web.UI.Page CurrentPage
        {
            get { return HttpContext.Current == null ? null : HttpContext.Current.Handler as System.Web.UI.Page; }
        }

        /// <summary>The requested URL before rewriting (StormCMSSystem.OriginalUrl).</summary>
        public static string OriginalUrl
        {
            get { return StormCMSSystem.OriginalUrl.ToString(); }
        }

        /// <summary>A request parameter, or null when the request has none of that name.</summary>
        public static string GetParam(string name)
        {
            return HttpContext.Current.Request[name];
        }

        /// <summary>Redirects to the original URL, so that a refresh does not repeat a post.</summary>
        public static void ReloadPage()
        {
            HttpContext.Current.Response.Redirect(OriginalUrl, false);
        }

        /// <summary>The original URL with the keys removed and the parameters of change set.</summary>
        public static string ChangeUrl(string change, params string[] removeKeys)
        {
            return StormCMSSystem.ChangeUrl(change, false, removeKeys);
        }
    }

    public class WebProjectsHelper
    {
        private static WebProjectsService service = new WebProjectsService();
        private static int clientId = -1;

        private static string licence = "";

        public static string Licence
        {
            set
            {
                licence = value;
            }
            get
            {
                return licence;
            }
        }

        /// <summary>
        /// The first call logs in with -1 to get a client id; every call then logs in again with
        /// encrypted text built from that id. The lock keeps concurrent requests from running the
        /// first login twice.
        /// </summary>
        private static void checkService()
        {
            lock (service)
            {
                if (clientId == -1)
                {
                    clientId = service.Login(-1, "");
                }
                service.Login(clientId, SecurityCrypt.EncryptText(string.Format("WebprojectsWebService_{0}", clientId)));
            }
        }

        public static System.Data.DataTable GetGlobalList(string name)
        {
            checkService();
            return service.GetGlobalList(clientId, name);
        }


        public static bool CheckLicence()
        {
            return true;
        }
    }

    public class AcceptAllCertificatePolicy : System.Net.ICertificatePolicy
    {

        public AcceptAllCertificatePolicy()
        {
        }
        public bool CheckValidationResult(ServicePoint sPoint,
           X509Certificate cert, WebRequest wRequest, int certProb)
        {
            // Accept only when the platform reports no certificate problem
            return certProb == 0;
        }
    }

    public class CMSServiceProxy
    {
        /// <summary>
        /// Default TCP Port for CMSService
        /// </summary>
        public const int DefaultTCPPort = 25846;

        public static int TCPPort
        {
            get
            {
                // The CMSServiceTCPPort app setting overrides the default; a non-numeric value
                // throws FormatException.
                return int.Parse(System.Web.Configuration.WebConfigurationManager.AppSettings["CMSServiceTCPPort"] ?? DefaultTCPPort.ToString());
            }
        }

        /// <summary>
        /// Last exception if CMSService is not started !!!
        /// </summary>
        public static Exception LastException;

        /// <summary>
        /// Returns client proxy object
        /// </summary>
        public static CMSServiceInterfaceClient CreateInterface()
        {
            BasicHttpBinding binding = new BasicHttpBinding();
            binding.HostNameComparisonMode = System.ServiceModel.HostNameComparisonMode.StrongWildcard;
            binding.Security.Mode = BasicHttpSecurityMode.None;

            CMSServiceInterfaceClient client = new CMSServiceInterfaceClient(binding, new EndpointAddress(String.Format("http://localhost:{0}/CMSServiceInterface", TCPPort)));

            // Returns null when the service does not answer, keeping the exception in
            // LastException.
            try
            {
                client.GetScheduleCount(); // Call GetScheduleCount with ficticious values (we only want determine whether servis is running !)
                return client;
            }
            catch (Exception e)
            {
                LastException = e;
            }

            return null;
        }

        public static void RunHttpRequest(string url, bool logInfo)
        {
            CMSServiceInterfaceClient client = CreateInterface();

            client.RunHttpRequest(url, logInfo);
        }
    }

    /// <summary>
    /// Class DynamicWebService - calls any web service dynamicaly. Does not need generated interface. Uses SOAP 1.2 for calling methods.
    /// </summary>
    public class DynamicWebService
    {

        private string serviceName = "DynamicWebService";

        /// <summary>
        /// ServiceName property
        /// </summary>
        public string ServiceName
        {
            get
            {
                return serviceName;
            }
            set
            {
                serviceName = value;
            }
        }

        private string url;

        /// <summary>
        /// Url property
        /// </summary>
        public string Url
        {
            get
            {
                return url;
            }
            set
            {
                url = value;
            }
        }
                    
        public DynamicWebService(string url)
        {
            this.url = url;

            string serv = url;

            // The service name is the file name before ".asmx": "app/Orders.asmx" gives "Orders".
            // Without ".asmx" the default name stays.
            int lastid = serv.ToLower().IndexOf(".asmx");
            if (lastid > -1)
            {
                serv = url.Substring(0, lastid);
                lastid = serv.LastIndexOf("/");
                if (lastid > -1)
                {
                    serv = serv.Substring(lastid + 1);
                }
                serviceName = serv;
            }
        }

        /// <summary>
        /// Call this webservices method with given ref params
        /// </summary>
        public object CallWebService(string methodName, ref object[] args)
        {
            return CallWebService(url, serviceName, methodName, ref args);
        }

        /// <summary>
        /// Call webservice method based on url (should returns wsdl file) and serviceName generally it could be same.
        /// </summary>
        public static object CallWebService(string webServiceAsmxUrl, string serviceName,
            string methodName, ref object[] args)
        {
            // Each call downloads the WSDL and compiles and loads a new proxy assembly, so that
            // cost is paid on every call.
            WebClient client = new WebClient();

            System.Web.Services.Description.ServiceDescription sd =
                System.Web.Services.Description.ServiceDescription.Read(client.OpenRead(
                webServiceAsmxUrl + "?wsdl"));

            //Now that we have a ServiceDescription object, we can get a
            //ServiceDescriptionImporter object and set properties to
            //choose the client type, protocol, and various other options.
            System.Web.Services.Description.ServiceDescriptionImporter schemImporter =
                new System.Web.Services.Description.ServiceDescriptionImporter();

            schemImporter.ProtocolName = "Soap12";

            //Adding the service description to the service importer
            //gives it all the information it needs to generate a client
            schemImporter.AddServiceDescription(sd, null, null);

            //Generate a proxy client.
            schemImporter.Style =
                 System.Web.Services.Description.ServiceDescriptionImportStyle.Client;

            // Generate properties to represent primitive values.
            schemImporter.CodeGenerationOptions =
                System.Xml.Serialization.CodeGenerationOptions.GenerateProperties;

            //Create a CodeNamespace in which to compile the web service accessor on the fly.
            System.CodeDom.CodeNamespace codeNamespace = new System.CodeDom.CodeNamespace();

            //Create the CodeCompileUnit and build the temporary assembly.
            System.CodeDom.CodeCompileUnit codeCompileUnit = new
                System.CodeDom.CodeCompileUnit();

            codeCompileUnit.Namespaces.Add(codeNamespace);

            System.Web.Services.Description.ServiceDescriptionImportWarnings impWarnings =

                schemImporter.Import(codeNamespace, codeCompileUnit);

            // Any import warning skips compiling, and the method returns null without calling the
            // service.
            if (impWarnings == 0)
            {
                //Compile the temporary code on the fly and create an instance of the proxy.
                //Create a C# code provider.
                System.CodeDom.Compiler.CodeDomProvider provider =
                    System.CodeDom.Compiler.CodeDomProvider.CreateProvider("C#");

                //Create the compiler parameter object.
                System.CodeDom.Compiler.CompilerParameters clp =
                    new System.CodeDom.Compiler.CompilerParameters(new string[] { "System.dll",
              "System.Web.Services.dll", "System.Web.dll",
              "System.Xml.dll", "System.Data.dll" });

                clp.GenerateInMemory = true;

                System.CodeDom.Compiler.CompilerResults crs =
                    provider.CompileAssemblyFromDom(clp,

                    new System.CodeDom.CodeCompileUnit[] { codeCompileUnit });

                //Check for compile errors.
                if (crs.Errors.Count > 0)
                {
                    foreach (System.CodeDom.Compiler.CompilerError ce in crs.Errors)
                    {
                        System.Diagnostics.Debug.WriteLine(ce.ErrorText);
                    }
                    throw new Exception("Compile Error Occurred calling webservice.");
                }

                //Create an instance of the proxy.
                object wsvcClass = crs.CompiledAssembly.CreateInstance(serviceName);

                //Get the method ws we want to run and call it with our parameters.
                MethodInfo mi = wsvcClass.GetType().GetMethod(methodName);

                // Invoke writes ref and out results back into args, which the caller sees through
                // the ref array.
                return mi.Invoke(wsvcClass, args);
            }
            return null;
        }
    }

    public class CSharpCodeProvider : Microsoft.CSharp.CSharpCodeProvider
    {
        private string libPath = "";
        private string libraries = "";

        public CSharpCodeProvider()
        {
            initPath();
        }

        public CSharpCodeProvider(IDictionary<string, string> providerOptions)
            : base(providerOptions)
        {
            // providerOptions must contain a "Libraries" key holding a ';'-separated list of
            // assembly names; a missing key throws KeyNotFoundException.
            this.libraries = providerOptions["Libraries"];
            initPath();
        }

        private void initPath()
        {
            // Libraries\GAC is located relative to the site root when hosted, otherwise relative
            // to this assembly's folder.
            if (System.Web.Hosting.HostingEnvironment.IsHosted)
                libPath = Path.Combine(Directory.GetParent(System.Web.Hosting.HostingEnvironment.MapPath("/")).Parent.FullName, "Libraries\\GAC");
            else
                libPath = Path.Combine(Directory.GetParent(typeof(CSharpCodeProvider).Assembly.Location).Parent.FullName, "Libraries\\GAC");
        }

        public override CompilerResults CompileAssemblyFromSource(CompilerParameters options, params string[] sources)
        {
            return base.CompileAssemblyFromSource(options, sources);
        }

        public override CompilerResults CompileAssemblyFromFile(CompilerParameters options, params string[] fileNames)
        {
            try
            {
                // The extra libraries are added only for file compilation; the source and DOM
                // overloads pass options through unchanged.
                if (!string.IsNullOrEmpty(libraries))
                {
                    foreach (string library in libraries.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                    {
                        string path = Path.Combine(libPath, library);
                        // ".dll" is appended when missing, and a path already referenced is not
                        // added twice.
                        if (!path.ToLower().EndsWith(".dll"))
                            path += ".dll";
                        if (options.ReferencedAssemblies.IndexOf(path) == -1)
                            options.ReferencedAssemblies.Add(path);
                    }
                }
                return base.CompileAssemblyFromFile(options, fileNames);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public override CompilerResults CompileAssemblyFromDom(CompilerParameters options, params CodeCompileUnit[] compilationUnits)
        {
            return base.CompileAssemblyFromDom(options, compilationUnits);
        }
    }

    public class DebugPerformance
    {
        public const string Key = "Debug.Performance";

        public enum PerfCounterComparerType
        {
            TotalTimeAsc = 1,
            TotalTimeDesc = 2,
            AvgTimeAsc = 3,
            AvgTimeDesc = 4,
            CountAsc = 5,
            CountDesc = 6
        }

        public class PerfCounter
        {
            #region attributes
            private string url = "";

            #endregion attributes

            public string Url
            {
                get
                {
                    return url;
                }
            }

            public TimeSpan TotalTime
            {
                get
                {
                    return new TimeSpan(ticks);
                }
            }

            public TimeSpan AvgTime
            {
                get
                {
                    // Integer tick division; with no samples the average is zero.
                    if (count > 0)
                        return new TimeSpan(ticks / count);
                    return new TimeSpan(0);
                }
            }

            public int Count
            {
                get
                {
                    return count;
                }
            }

            public PerfCounter(string url, long ticks)
            {
                this.url = url;
                this.ticks = ticks;
                // The constructor records the first sample, so count starts at 1.
                count = 1;
            }

            public void AddTime(long addticks)
            {
                    // Locked because concurrent requests can add time to the same URL.
                    lock (this)
                    {
                        ticks += addticks;
                        ++count;
                    }
            }

            private int count;
            private long ticks;
        }

        public class PerfCounterComparer : IComparer<PerfCounter>
        {
            private PerfCounterComparerType type;

            public PerfCounterComparer(PerfCounterComparerType type)
            {
                this.type = type;
            }

            public int Compare(PerfCounter x, PerfCounter y)
            {
                switch (type)
                {
                    case PerfCounterComparerType.AvgTimeAsc:
                        return x.AvgTime.CompareTo(y.AvgTime);

                    case PerfCounterComparerType.AvgTimeDesc:
                        // Descending order negates the ascending result.
                        return -x.AvgTime.CompareTo(y.AvgTime);

                    case PerfCounterComparerType.TotalTimeAsc:
                        return x.TotalTime.CompareTo(y.TotalTime);

                    case PerfCounterComparerType.TotalTimeDesc:
                        return -x.TotalTime.CompareTo(y.TotalTime);

                    case PerfCounterComparerType.CountAsc:
                        return x.Count.CompareTo(y.Count);

                    case PerfCounterComparerType.CountDesc:
                        return -x.Count.CompareTo(y.Count);

                    default:
                        // Sort codes outside 1 to 6 end up here; List.Sort reports this as
                        // InvalidOperationException.
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Returns true if graphic debug of performance is enabled by StormCMS system settings (WM01_Settings)
        /// </summary>
        public static bool Enabled
        {
            get
            {
                bool ret = false;
                if (HttpContext.Current!=null && HttpContext.Current.Cache != null)
                {
                    // The setting is read once and then kept in the cache, so a changed setting
                    // shows only after the entry leaves the cache.
                    if(HttpContext.Current.Cache[Key] != null)
                        ret = (bool)HttpContext.Current.Cache[Key];
                    else if (StormCMSSystem.Settings != null)
                    {
                        ret= StormCMSSystem.Settings[Key] == "true";
                        HttpContext.Current.Cache.Insert(Key, ret);
                    }
                }
                else
                    ret = StormCMSSystem.Settings[Key] == "true";
                return ret;
            }
        }

        private static Dictionary<string, PerfCounter> getCounters()
        {
            HttpContext httpcontext = HttpContext.Current;
            // Outside a request there is no application state to keep the counters in, so null is
            // returned.
            if (httpcontext == null)
                return null;

            Dictionary<string,PerfCounter> counters = null;

            if (httpcontext.Application[Key] != null)
            {
                counters = (Dictionary<string, PerfCounter>)httpcontext.Application[Key];
            }

            if (counters == null)
            {
                counters = new Dictionary<string, PerfCounter>();
                httpcontext.Application[Key] = counters;
            }
            return counters;
        }

        /// <summary>
        /// Returns top performance counters.
        /// </summary>
        /// <param name="count">Count  of counters to return</param>
        /// <param name="sort">Sort type to sort before adding to result</param>
        public static List<PerfCounter> GetTopCounters(int count, int sort)
        {
            return GetTopCounters(count, (PerfCounterComparerType)sort);
        }

        public static List<PerfCounter> GetTopCounters(int count, PerfCounterComparerType sort)
        {
            Dictionary<string, PerfCounter> counters = getCounters();

            List<PerfCounter> list = new List<PerfCounter>(counters.Values);
            list.Sort(new PerfCounterComparer(sort));
            // With fewer counters than count, all are returned; a negative count makes GetRange
            // throw.
            if (list.Count < count)
                return list;
            return list.GetRange(0, count);
        }

        public static void AddPagePerformance(HttpContext context, string rewritedUrl,long ticks)
        {
            Dictionary<string, PerfCounter> counters = getCounters();

            lock(counters)
            {
                // The lock covers both the check and the add, so two first hits on the same URL
                // don't both add.
                if (counters.ContainsKey(rewritedUrl))
                {
                    counters[rewritedUrl].AddTime(ticks);
                }
                else
                {
                    counters.Add(rewritedUrl, new PerfCounter(rewritedUrl, ticks));
                }
            }
        }
    }
}
