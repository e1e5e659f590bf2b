/*
 * Renders one literal child, computed during initialization from a text source that comes from
 * Source or, if that is empty, from the instantiated inner template. EvalType picks the output: a
 * parsed number formatted with the mask, ValueTrue or ValueFalse from a comparison, the result of
 * StormCMSSystem.FormatTemplate, or the secure request text. Numeric and Condition errors become
 * the rendered text instead of an exception.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using System;

namespace StormCMS.Controls { 
	/// <summary>What EvalControl does with its source: compute a number, test a condition, format a template or sign a request.</summary>
	public enum EvalType { Numeric, Condition, FormatTemplate, SecureRequest }

	/// <summary>
	/// Control sloužící k jednodušším výpočtům v šablonách
	/// </summary>
	public class EvalControl : PlaceHolder
	{
		#region fields

		/// <summary>
		/// Left unset, this is Numeric, the first enum member.
		/// </summary>
		private EvalType evalType;

		/// <summary>
		/// Zdroj po načtení šablony
		/// </summary>
		private string source = "";
		private ITemplate sourceTemplate = null;

		/// <summary>
		/// Format v jakém se má výsledek zobrazit
		/// </summary>
		private string format = "### ### ### ### ##0.00";

        /// <summary>
        /// Both default to empty, so a Condition with no values set renders nothing visible either
        /// way.
        /// </summary>
        private string valueTrue = "";
        private string valueFalse = "";

		#endregion


		#region properties

		public EvalType EvalType {
			get {return evalType;}
			set {evalType = value;}
		}


		[PersistenceMode(PersistenceMode.InnerProperty)]
		public string Source {
			get {return source; }
			set {source = value; }
		}

		[TemplateContainerAttribute(typeof(TextTemplateContainer))]
        [PersistenceMode(PersistenceMode.InnerProperty)]
		public ITemplate SourceTemplate {
			get {return sourceTemplate; }
			set { sourceTemplate = value; }
		}
		
		public string Format {
			get {return format;}
			set {format = value;}
		}

        public string ValueTrue
        {
            get { return valueTrue; }
            set { valueTrue = value; }
        }

        public string ValueFalse
        {
            get { return valueFalse; }
            set { valueFalse = value; }
        }

		#endregion

		#region constructors

		public EvalControl()
		{

		}
		#endregion
		#region methods
		protected override void OnInit(EventArgs e)
		{
			base.OnInit (e);
			
			// An explicit Source wins. The template is instantiated only when Source is still the
			// empty string, and its content then replaces source for the evaluation below.
			if (source == "" && sourceTemplate != null)
			{
				TextTemplateContainer container = new TextTemplateContainer();
				sourceTemplate.InstantiateIn (container);
				source = container.Content;
			}

			switch (evalType)
			{
				case EvalType.Numeric:
					try
					{
						Controls.Add (new LiteralControl (GlobalLib.Parser.ParseString (source).ToString (format)));
					}
					catch (Exception exc)
					{
						Controls.Add(new LiteralControl ("Chyba zpracování řetězce '" + this.source +"' : " + exc.Message));
					}
					break;
				
				case EvalType.Condition:
					try
					{
						// The first operator character found splits the text, so the left operand
						// must contain none of them. With no operator, pos is -1, Substring
						// throws, and the catch renders the error text.
						int pos = source.IndexOfAny(new char[]{'<', '>', '=', '!'});
						string sleftCondition = source.Substring (0, pos);
						string srelation = source.Substring(pos, 1);
						string srightCondition = source.Substring (pos + 1);
						// Two-character operators are taken from the right side's first character.
						// For "3<=5": left "3", relation "<", right "=5". '=' is then found at 0,
						// giving "<=" and right "5".
						pos = srightCondition.IndexOfAny(new char[]{'<', '>', '='});
						if (pos == 0) 
						{
							srelation += srightCondition.Substring (0, 1);
							srightCondition = srightCondition.Substring (1);
						}

						double leftCondition = GlobalLib.Parser.ParseString (sleftCondition);
						double rightCondition = GlobalLib.Parser.ParseString (srightCondition);

						bool result = false;
						// A pair not listed here, such as "><" or a lone "!", leaves result false,
						// so ValueFalse is shown.
						switch (srelation)
						{
							case "<":
								result = leftCondition < rightCondition;
								break;
							case "<=":
								result = leftCondition <= rightCondition;
								break;
							case "=<":
								result = leftCondition <= rightCondition;
								break;
							case "<>":
								result = leftCondition != rightCondition;
								break;
							case ">":
								result = leftCondition > rightCondition;
								break;
							case ">=":
								result = leftCondition >= rightCondition;
								break;
							case "=>":
								result = leftCondition >= rightCondition;
								break;
							case "=":
								result = leftCondition == rightCondition;
								break;
							case "==":
								result = leftCondition == rightCondition;
								break;
							case "!=":
								result = leftCondition != rightCondition;
								break;
						}
						if (result)
						{
							Controls.Add (new LiteralControl (valueTrue));
						}
						else Controls.Add (new LiteralControl (valueFalse));
							

					}
					catch (Exception exc)
					{
						Controls.Add(new LiteralControl ("Chyba zpracování podmínky '" + this.source +"' : " + exc.Message));
					}
					break;
				// Unlike Numeric and Condition, these two branches have no try, so an exception
				// from the called methods leaves OnInit. FormatTemplate gets this control and an
				// empty dictionary.
				case EvalType.FormatTemplate:
					Controls.Add (new LiteralControl (StormCMSSystem.FormatTemplate (this, source, new System.Collections.Generic.Dictionary<string, object>())));

                    break;
                case EvalType.SecureRequest:
                    // The numeric mask of Numeric has no placeholder; the request is then shown alone.
                    Controls.Add(new LiteralControl(string.Format(format.Contains("{0") ? format : "{0}", StormCMSSystem.GetSecureReqest(source))));
                    break;
			}
			
		}
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			
		}
		#endregion
	}
}
