/*
 * Copies values of attributed non-public instance members of a web control to and from ViewState,
 * the request's Items, Session or Application. loadViewState and saveViewState handle the
 * ViewState location for both fields and properties. onInit and onUnload handle the other three
 * locations, for fields only. Each stored value's key comes from GetKeyFor. A null stored value
 * never overwrites a member, so a member keeps its initial value until something has been saved.
 */
using System;
using System.Reflection;
using System.Web.UI;

namespace StormCMS
{
	/// <summary>Where a [PersistField] value is kept between requests.</summary>
	public enum PersistLocation { Nowhere, ViewState, Context, Session, Application }

	/// <summary>
	/// Because AllowMultiple is left at its default, a member has at most one such attribute, and
	/// GetCustomAttribute can return it without ambiguity.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class PersistFieldAttribute : Attribute
	{
		PersistLocation loc;
		string key;

		private const BindingFlags FieldBindingFlags = BindingFlags.Instance | BindingFlags.NonPublic;

		public PersistFieldAttribute()
			: this(PersistLocation.Nowhere, null)
		{
		}

		public PersistFieldAttribute(PersistLocation location)
			: this(location, null)
		{
		}

		public PersistFieldAttribute(PersistLocation location, string key)
		{
			this.Location = location;
			this.Key = key;
		}

		/// <summary>
		/// Joins the optional prefix and the member name. For example, Key "grid" on field "page"
		/// gives "grid_page", and a null Key gives just "page", so two members with the same name
		/// share a key under the same prefix.
		/// </summary>
		public string GetKeyFor(MemberInfo mi)
		{
			if (this.Key == null)
				return mi.Name;
			else
				return this.Key + "_" + mi.Name;
		}

		public string Key
		{
			get
			{
				return key;
			}
			set
			{
				key = value;
			}
		}

		public PersistLocation Location
		{
			get
			{
				return loc;
			}
			set
			{
				loc = value;
			}
		}

		public static PersistFieldAttribute GetAttribute(MemberInfo mi)
		{
			return (PersistFieldAttribute)Attribute.GetCustomAttribute(mi, typeof(PersistFieldAttribute));
		}

		/// <summary>
		/// Returns null both when the attribute is absent and when it names another location, so
		/// callers need only one null check.
		/// </summary>
		public static PersistFieldAttribute GetAttribute(MemberInfo mi, PersistLocation forLocation)
		{
			var res = PersistFieldAttribute.GetAttribute(mi);
			if (res == null || res.Location != forLocation)
				return null;
			return res;
		}



		internal static void loadViewState(Control control, StateBag ViewState, object savedState)
		{
			// Only non-public instance members are scanned; public or static members with the
			// attribute are ignored.
			foreach (var fi in control.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
			{
				var attr = PersistFieldAttribute.GetAttribute(fi, PersistLocation.ViewState);
				if (attr == null)
					continue;
				TrySetValue(fi, ViewState[attr.GetKeyFor(fi)], control);
			}

			foreach (var fi in control.GetType().GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty))
			{
				var attr = PersistFieldAttribute.GetAttribute(fi, PersistLocation.ViewState);
				if (attr == null)
					continue;
				TrySetValue(fi, ViewState[attr.GetKeyFor(fi)], control);
			}
		}

		internal static void saveViewState(Control control, StateBag ViewState)
		{
			foreach (var fi in control.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
			{
				var attr = PersistFieldAttribute.GetAttribute(fi, PersistLocation.ViewState);
				if (attr == null)
					continue;
				ViewState[attr.GetKeyFor(fi)] = TryGetValue(fi, control);
			}

			foreach (var fi in control.GetType().GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty))
			{
				var attr = PersistFieldAttribute.GetAttribute(fi, PersistLocation.ViewState);
				if (attr == null)
					continue;
				ViewState[attr.GetKeyFor(fi)] = TryGetValue(fi, control);
			}
		}

		internal static void onInit(Control control, System.Web.HttpContext Context)
		{
			foreach (var fi in control.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
			{
				var attr = PersistFieldAttribute.GetAttribute(fi);
				if (attr == null)
					continue;

				// Nowhere and ViewState have no case here; ViewState is handled by loadViewState
				// and saveViewState instead.
				switch (attr.Location)
				{
					case PersistLocation.Context:
						TrySetValue(fi, Context.Items[attr.GetKeyFor(fi)], control);
						break;

					case PersistLocation.Session:
						// Reaching Session or Application through control.Page requires the
						// control to already be on a page, and Session to be enabled there.
						TrySetValue(fi, control.Page.Session[attr.GetKeyFor(fi)], control);
						break;

					case PersistLocation.Application:
						TrySetValue(fi, control.Page.Application[attr.GetKeyFor(fi)], control);
						break;
				}
			}
		}

		internal static void onUnload(Control control, System.Web.HttpContext Context)
		{
			foreach (var fi in control.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
			{
				var attr = PersistFieldAttribute.GetAttribute(fi);
				if (attr == null)
					continue;

				switch (attr.Location)
				{
					case PersistLocation.Context:
						Context.Items[attr.GetKeyFor(fi)] = TryGetValue(fi, control);
						break;

					case PersistLocation.Session:
						control.Page.Session[attr.GetKeyFor(fi)] = TryGetValue(fi, control);
						break;

					case PersistLocation.Application:
						control.Page.Application[attr.GetKeyFor(fi)] = TryGetValue(fi, control);
						break;
				}
			}
		}


		internal static void TrySetValue(FieldInfo fi, object val, Control c)
		{
			// A null value is skipped instead of written, so a missing key leaves the member
			// unchanged.
			if (val == null)
				return;
			fi.SetValue(c, val);
		}
		internal static object TryGetValue(FieldInfo fi, Control c)
		{
			return fi.GetValue(c);
		}

		internal static void TrySetValue(PropertyInfo fi, object val, Control c)
		{
			if (val == null)
				return;
			fi.SetValue(c, val, null);
		}
		internal static object TryGetValue(PropertyInfo fi, Control c)
		{
			return fi.GetValue(c, null);
		}
	}
}
