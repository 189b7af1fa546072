// Stand-in for Android.Views.LayoutInflater: reads Resources/layout/*.xml and creates the declared views (framework
// views of the stand-in and the app's own, through their (Context, IAttributeSet) ctor), <include>, <merge>, <fragment>.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Util;

namespace Android.Views
{
	public class LayoutInflater : Java.Lang.Object
	{
		internal LayoutInflater(Context context) { Context = context; }

		public Context Context { get; }

		public static LayoutInflater From(Context context) => new LayoutInflater(context);

		public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			var e = XDocument.Load(ResourceTable.File("layout", resource)).Root;
			// A merge is added to root even when attachToRoot is false, whereas Android throws an
			// InflateException unless a root is given and attachToRoot is true.
			if (e.Name.LocalName == "merge")
			{
				foreach (var c in e.Elements())
					Add(c, root);
				return root;
			}
			var view = Create(e, root);
			if (attachToRoot && root != null)
			{
				root.AddView(view);
				return root;
			}
			return view;
		}

		void Add(XElement e, ViewGroup parent)
		{
			switch (e.Name.LocalName)
			{
				case "include":
					var included = Inflate(ResourceTable.Reference((string)e.Attribute("layout")), parent, false);
					var a = new AttributeSet(e);
					if (a.Id != 0)
						included.Id = a.Id;
					if (a.Get("visibility") is string vis)
						included.Visibility = vis == "gone" ? ViewStates.Gone : vis == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
					included.LayoutParameters = Params(a, parent) ?? included.LayoutParameters;
					parent.AddView(included);
					break;
				case "fragment":
					var fragment = Android.Support.V4.App.Fragment.FromLayout(this, e, parent);
					if (fragment?.View != null)
						parent.AddView(fragment.View);
					break;
				// This is ignored, whereas Android requests focus for the parent.
				case "requestFocus":
					break;
				default:
					parent.AddView(Create(e, parent));
					break;
			}
		}

		View Create(XElement e, ViewGroup parent)
		{
			var attrs = new AttributeSet(e);
			var type = Resolve(e.Name.LocalName, typeof(View)) ?? throw new InvalidOperationException($"InflateException: Error inflating class {e.Name.LocalName}");
			var ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
			View view;
			try
			{
				// Android requires the (Context, IAttributeSet) constructor. This stub falls back
				// to a (Context) constructor.
				view = ctor != null ? (View)ctor.Invoke(new object[] { Context, attrs }) : (View)Activator.CreateInstance(type, Context);
			}
			catch (TargetInvocationException ex) { throw ex.InnerException; }
			view.LayoutParameters = Params(attrs, parent);
			if (view is ViewGroup group)
				foreach (var c in e.Elements())
					Add(c, group);
			return view;
		}

		static ViewGroup.LayoutParams Params(AttributeSet a, ViewGroup parent)
		{
			// Only width and height are read, and a missing one becomes match_parent, whereas
			// Android throws when it is missing and also reads margins, weight and gravity.
			int Size(string v) => v == null || v == "match_parent" || v == "fill_parent" ? ViewGroup.LayoutParams.MatchParent : v == "wrap_content" ? ViewGroup.LayoutParams.WrapContent : (int)ResourceTable.Dimension(v);
			int w = Size(a.Get("layout_width")), h = Size(a.Get("layout_height"));
			return parent switch
			{
				Android.Widget.LinearLayout => new Android.Widget.LinearLayout.LayoutParams(w, h),
				Android.Widget.RelativeLayout => new Android.Widget.RelativeLayout.LayoutParams(w, h),
				null => null,
				_ => new ViewGroup.MarginLayoutParams(w, h),
			};
		}

		static readonly ConcurrentDictionary<(string, Type), Type> types = new ConcurrentDictionary<(string, Type), Type>();

		// "TextView" -> Android.Widget/Views/Webkit.TextView; "android.support.v7.widget.Toolbar" or "ua.com....X" -> the type
		// of that full name, case-insensitively; failing that, a type of that simple name deriving from baseType
		internal static Type Resolve(string name, Type baseType) => types.GetOrAdd((name, baseType), k =>
		{
			var all = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(a) == System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(LayoutInflater).Assembly)).SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); } })
				.Where(t => baseType.IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericTypeDefinition).ToList();
			if (!name.Contains('.'))
				return all.FirstOrDefault(t => t.Assembly == typeof(View).Assembly && t.Name == name && (t.Namespace == "Android.Widget" || t.Namespace == "Android.Views" || t.Namespace == "Android.Webkit"));
			// The simple-name fallback has no equivalent in Android, which needs the exact class
			// name.
			return all.FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase))
				?? all.FirstOrDefault(t => string.Equals(t.Name, name.Substring(name.LastIndexOf('.') + 1), StringComparison.OrdinalIgnoreCase));
		});
	}

	// the attributes of one layout element, by local name
	sealed class AttributeSet : Java.Lang.Object, IAttributeSet
	{
		const string AndroidNs = "http://schemas.android.com/apk/res/android";
		readonly Dictionary<string, string> values = new Dictionary<string, string>();

		internal AttributeSet(XElement e)
		{
			foreach (var a in e.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.NamespaceName == AndroidNs))
				values[a.Name.LocalName] = a.Value;
		}

		internal string Get(string name) => values.TryGetValue(name, out var v) ? v : null;
		internal int Id => ResourceTable.Reference(Get("id"));

		internal static string Android(XElement e, string name) => (string)e.Attribute(XName.Get(name, AndroidNs)) ?? (string)e.Attribute(name);
	}
}
