// Stand-in for the Android resource system: the id<->name maps come from the app's generated Resource class (named by
// its ResourceDesignerAttribute), the values from Resources/values*/*.xml beside the app (values-XX per language).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Runtime;

namespace Android.Content.Res
{
	static class ResourceTable
	{
		static readonly object gate = new object();
		static Dictionary<(string kind, string name), int> ids;
		static Dictionary<int, (string kind, string name)> names;
		static Dictionary<string, Dictionary<(string kind, string name), XElement>> values;

		internal static string Folder = Path.Combine(AppContext.BaseDirectory, "Resources");
		internal static readonly Dictionary<string, string> Overrides = new Dictionary<string, string>();

		static readonly Dictionary<string, string> kinds = new Dictionary<string, string>
		{
			["Array"] = "array", ["Attribute"] = "attr", ["Color"] = "color", ["Dimension"] = "dimen", ["Drawable"] = "drawable",
			["Id"] = "id", ["Integer"] = "integer", ["Layout"] = "layout", ["Menu"] = "menu", ["Raw"] = "raw", ["String"] = "string",
		};

		static void Load()
		{
			lock (gate)
			{
				if (ids != null)
					return;
				var i = new Dictionary<(string, string), int>();
				var n = new Dictionary<int, (string, string)>();
				foreach (var asm in System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(ResourceTable).Assembly).Assemblies)
				{
					var attr = asm.GetCustomAttribute<ResourceDesignerAttribute>();
					var type = attr == null ? null : asm.GetType(attr.FullName);
					if (type == null)
						continue;
					foreach (var nested in type.GetNestedTypes())
						if (kinds.TryGetValue(nested.Name, out var kind))
							foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
							{
								int v = (int)f.GetValue(null);
								i[(kind, f.Name)] = v;
								n[v] = (kind, f.Name);
							}
				}
				var vals = new Dictionary<string, Dictionary<(string, string), XElement>>();
				if (Directory.Exists(Folder))
					foreach (var dir in Directory.GetDirectories(Folder, "values*"))
					{
						var q = Path.GetFileName(dir).Split('-');
						// Only a qualifier of up to three lowercase letters counts as a language;
						// others share the default table, so values-v21 (digits fail char.IsLower)
						// or values-night overwrite default entries, while Android uses them only
						// under the matching configuration.
						string lang = q.Length > 1 && q[1].Length <= 3 && q[1].All(char.IsLower) ? q[1] : "";
						if (!vals.TryGetValue(lang, out var table))
							vals[lang] = table = new Dictionary<(string, string), XElement>();
						foreach (var file in Directory.GetFiles(dir, "*.xml"))
							foreach (var e in XDocument.Load(file).Root.Elements())
							{
								var kind = e.Name.LocalName == "item" ? (string)e.Attribute("type") : e.Name.LocalName.Replace("string-array", "array").Replace("integer-array", "array");
								var name = (string)e.Attribute("name");
								if (kind != null && name != null)
									table[(kind, name)] = e;
							}
					}
				names = n;
				values = vals;
				ids = i;
			}
		}

		internal static int IdOf(string kind, string name)
		{
			Load();
			return ids.TryGetValue((kind, name), out var id) ? id : 0;
		}

		internal static string NameOf(int id)
		{
			Load();
			return names.TryGetValue(id, out var n) ? n.name : null;
		}

		// "@string/x", "@android:id/text1", "@+id/x" -> id (0 if unknown)
		internal static int Reference(string value)
		{
			if (value == null || !value.StartsWith("@"))
				return 0;
			var s = value.TrimStart('@', '+');
			int slash = s.IndexOf('/');
			if (slash < 0)
				return 0;
			var kind = s.Substring(0, slash);
			var name = s.Substring(slash + 1);
			if (kind.StartsWith("android:"))
				return Framework(name);
			return IdOf(kind, name);
		}

		static readonly Dictionary<string, int> extraFramework = new Dictionary<string, int>();

		// framework ids by their xml names (text1, list_container...); ids the stand-in doesn't declare get made-up numbers
		internal static int Framework(string name)
		{
			var key = name.Replace("_", "").ToLowerInvariant();
			var f = typeof(Android.Resource.Id).GetFields().FirstOrDefault(x => x.Name.ToLowerInvariant() == key);
			if (f != null)
				return (int)f.GetValue(null);
			lock (extraFramework)
			{
				if (!extraFramework.TryGetValue(key, out var id))
					extraFramework[key] = id = 0x0102f000 + extraFramework.Count;
				return id;
			}
		}

		internal static string IdName(int id)
		{
			if (id == 0 || id == -1)
				return null;
			Load();
			if (names.TryGetValue(id, out var n))
				return n.name;
			var f = typeof(Android.Resource.Id).GetFields().FirstOrDefault(x => (int)x.GetValue(null) == id);
			if (f != null)
				return "android:" + char.ToLowerInvariant(f.Name[0]) + f.Name.Substring(1);
			lock (extraFramework)
				return extraFramework.Where(x => x.Value == id).Select(x => "android:" + x.Key).FirstOrDefault() ?? $"0x{id:x8}";
		}

		static XElement Element(string kind, string name, string language)
		{
			Load();
			if (language != null && values.TryGetValue(language, out var t) && t.TryGetValue((kind, name), out var e))
				return e;
			return values.TryGetValue("", out t) && t.TryGetValue((kind, name), out e) ? e : null;
		}

		static string NameFor(string kind, int id)
		{
			Load();
			if (!names.TryGetValue(id, out var n) || n.kind != kind)
				throw new InvalidOperationException($"Resources$NotFoundException: {kind} resource ID #0x{id:x8}");
			return n.name;
		}

		internal static string Value(string kind, int id, string language) => Value(kind, NameFor(kind, id), language);

		static string Value(string kind, string name, string language)
		{
			if (kind == "string")
				lock (Overrides)
					if (Overrides.TryGetValue(name, out var o))
						return o;
			var e = Element(kind, name, language) ?? throw new InvalidOperationException($"Resources$NotFoundException: {kind}/{name}");
			return Resolve(e.Value, kind, language);
		}

		static string Resolve(string v, string kind, string language)
		{
			v = v.Trim();
			if (v.StartsWith("@") && v.Contains('/'))
			{
				var s = v.TrimStart('@');
				return Value(s.Substring(0, s.IndexOf('/')), s.Substring(s.IndexOf('/') + 1), language);
			}
			return kind == "string" ? Unescape(v) : v;
		}

		internal static string Text(string value, string language)
		{
			if (value != null && value.StartsWith("@string/"))
				return Value("string", value.Substring(8), language);
			return value == null ? null : Unescape(value);
		}

		internal static string[] Array(int id, string language)
		{
			var e = Element("array", NameFor("array", id), language);
			return e?.Elements("item").Select(x => Resolve(x.Value, "string", language)).ToArray();
		}

		static string Unescape(string s)
		{
			if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
				s = s.Substring(1, s.Length - 2);
			return s.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\@", "@").Replace("\\\\", "\\");
		}

		internal static float Dimension(string v)
		{
			// The unit is dropped, so "16dp" and "16sp" both give 16, whereas Android converts
			// dimensions to pixels.
			var num = new string(v.TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
			return float.Parse(num, CultureInfo.InvariantCulture);
		}

		internal static int Color(string v)
		{
			var hex = v.Trim().TrimStart('#');
			if (hex.Length <= 4)
				hex = string.Concat(hex.Select(c => new string(c, 2)));
			uint argb = uint.Parse(hex, NumberStyles.HexNumber);
			if (hex.Length == 6)
				argb |= 0xff000000;
			return unchecked((int)argb);
		}

		internal static string File(string kind, int id)
		{
			var name = NameFor(kind, id);
			var dir = Path.Combine(Folder, kind);
			var path = Directory.Exists(dir) ? Directory.GetFiles(dir, name + ".*").FirstOrDefault() : null;
			return path ?? throw new InvalidOperationException($"Resources$NotFoundException: file {kind}/{name}");
		}
	}
}
