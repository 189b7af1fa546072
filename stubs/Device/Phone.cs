// The stand-in phone: starts the app as Android would (the [Application] class via its (IntPtr, JniHandleOwnership)
// ctor, OnCreate, then the MainLauncher activity), runs one command at a time on the UI loop, waits until the app
// settles and describes what the screen shows.
using System;
using System.Collections.Generic;

using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Gms.Location;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Support.V7.Widget.Helper;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace Device
{
	public sealed class Phone : IDisposable
	{
		readonly string dataFolder;
		readonly Dictionary<string, string> strings;
		Looper looper;
		int toastsSeen, dialledSeen;

		static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(200), MaxWait = TimeSpan.FromSeconds(15);

		// dataFolder: where SharedPreferences live (null: a new temp folder); strings: string resources to override
		public Phone(string dataFolder = null, IDictionary<string, string> strings = null)
		{
			this.dataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "calvevia-phone-" + Guid.NewGuid().ToString("N"));
			this.strings = new Dictionary<string, string>(strings ?? new Dictionary<string, string>());
		}

		public string Start()
		{
			Http.Listen();
			lock (ResourceTable.Overrides)
			{
				ResourceTable.Overrides.Clear();
				foreach (var kv in strings)
					ResourceTable.Overrides[kv.Key] = kv.Value;
			}
			SharedPreferences.Reset();
			SharedPreferences.Folder = dataFolder;
			ActivityManager.Stack.Clear();
			ActivityManager.Dialled.Clear();
			lock (Toast.Shown) Toast.Shown.Clear();
			FusedLocationProviderClient.Reset();
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = null;
			Java.Util.Locale.Default = new Java.Util.Locale("en");
			looper = Looper.StartMain();
			looper.Run(() =>
			{
				var asm = Assembly.Load("CalveVia.Client");
				var types = asm.GetTypes();
				var appType = types.First(t => typeof(Application).IsAssignableFrom(t) && t.GetCustomAttribute<ApplicationAttribute>() != null);
				var app = (Application)Activator.CreateInstance(appType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
				app.Attach(new ContextImpl(new Resources(new Configuration { Locale = Java.Util.Locale.Default })));
				app.OnCreate();
				var launcher = types.First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
				app.StartActivity(new Intent(app, launcher).AddFlags(ActivityFlags.NewTask));
				return 0;
			});
			return Settle(null);
		}

		public string Do(string command)
		{
			var parts = (command ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0 || parts[0].StartsWith("#"))
				return "";
			var verb = parts[0].ToLowerInvariant();
			var rest = parts.Length > 1 ? parts[1].Trim() : "";
			var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			string note;
			try
			{
				switch (verb)
				{
					case "screen": note = null; break;
					case "wait":
						Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[0], CultureInfo.InvariantCulture)));
						note = null;
						break;
					case "quit": return "";
					case "drag": note = Drag(args[0], int.Parse(args[1]), int.Parse(args[2])); break;
					case "js": note = Js(args[0], args.Skip(1).ToArray()); break;
					default: note = looper.Run(() => Act(verb, args, rest)); break;
				}
			}
			catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
			{
				note = $"bad command: {command}";
			}
			catch (AggregateException e)
			{
				note = $"{verb} failed: {e.InnerException}";
			}
			return Settle(note);
		}

		string Settle(string note)
		{
			bool idle = looper.WaitIdle(Quiet, MaxWait, () => Http.Busy(Quiet));
			var sb = new StringBuilder();
			if (note != null)
				sb.AppendLine(note);
			if (!idle)
				sb.AppendLine("(the app is still busy)");
			lock (looper.Crashes)
			{
				foreach (var e in looper.Crashes)
					sb.AppendLine("crash: " + e);
				looper.Crashes.Clear();
			}
			sb.Append(looper.Run(Describe));
			return sb.ToString();
		}

		static Activity Top => ActivityManager.Top;

		static Dialog TopDialog => Top?.Dialogs.OfType<Dialog>().LastOrDefault();

		// the view root a user can touch: the top dialog's while one is open (it is modal), else the activity's
		static IEnumerable<View> Roots()
		{
			if (TopDialog is Dialog d)
			{
				if (d.ContentView != null)
					yield return d.ContentView;
			}
			else if (Top != null)
				yield return Top.Content;
		}

		static View FindView(string name)
		{
			var path = name.Split('/');
			foreach (var root in Roots())
			{
				IEnumerable<View> scope = new[] { root };
				foreach (var part in path)
					scope = int.TryParse(part, out var n) ? scope.OfType<RecyclerView>().Select(rv => Holder(rv, n)?.ItemView).Where(v => v != null).ToList()
						: scope.SelectMany(Shown).Where(v => Matches(v, part)).ToList();
				if (scope.FirstOrDefault() is View v)
					return v;
			}
			return null;
		}

		static IEnumerable<View> Shown(View v) => v.Shown().Skip(1);

		static bool Matches(View v, string name)
		{
			var id = ResourceTable.IdName(v.Id);
			return id != null && (string.Equals(id, name, StringComparison.OrdinalIgnoreCase) || string.Equals(id, "android:" + name, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(id.Replace("_", ""), name.Replace("_", ""), StringComparison.OrdinalIgnoreCase));
		}

		string Act(string verb, string[] args, string rest)
		{
			switch (verb)
			{
				case "tap":
					if (TopDialog is AlertDialog alert && Array.IndexOf(new[] { "positive", "negative", "neutral" }, args[0]) is int which && which >= 0)
					{
						if (alert.Buttons[which].text == null)
							return $"tap: the dialog has no {args[0]} button";
						alert.Click(-which - 1);
						return null;
					}
					{
						var v = FindView(args[0]);
						if (v == null) return $"tap: no view {args[0]} on screen";
						// Android's View.performClick runs the click listener even on a disabled
						// view; here a disabled view is refused before any click.
						if (!v.Enabled) return $"tap: {args[0]} is disabled";
						return v.PerformClick() ? null : $"tap: {args[0]} does nothing";
					}
				case "type":
					{
						var name = args[0];
						var text = rest.Length > name.Length ? rest.Substring(name.Length).TrimStart() : "";
						switch (FindView(name))
						{
							case null: return $"type: no view {name} on screen";
							case RatingBar r: r.SetRating(float.Parse(text, CultureInfo.InvariantCulture), true); return null;
							case Com.Wdullaer.Materialdatetimepicker.Date.DayPickerView d:
								var day = DateTime.Parse(text, CultureInfo.InvariantCulture);
								return d.Pick(day.Year, day.Month - 1, day.Day) ? null : $"type: {name} has no day {text}";
							case Com.Wdullaer.Materialdatetimepicker.Time.RadialPickerLayout c:
								var time = TimeSpan.Parse(text, CultureInfo.InvariantCulture);
								c.Pick(time.Hours, time.Minutes);
								return null;
							case EditText t when t.Enabled: t.RequestFocus(); t.Text = text; return null;
							case EditText: return $"type: {name} is disabled";
							default: return $"type: {name} is not a text field";
						}
					}
				case "item":
					{
						if (!(FindView(args[0]) is RecyclerView rv)) return $"item: no list {args[0]} on screen";
						var h = Holder(rv, int.Parse(args[1]));
						if (h == null) return $"item: {args[0]} has no item {args[1]}";
						return h.ItemView.PerformClick() ? null : $"item: {args[0]} item {args[1]} does nothing";
					}
				case "swipe":
					{
						var v = FindView(args[0]);
						if (v is SwipeRefreshLayout refresh && args.Length == 1) { refresh.Pull(); return null; }
						if (!(v is RecyclerView rv)) return $"swipe: no list {args[0]} on screen";
						if (rv.TouchHelper == null) return $"swipe: {args[0]} takes no gestures";
						var h = Holder(rv, int.Parse(args[1]));
						if (h == null) return $"swipe: {args[0]} has no item {args[1]}";
						var cb = rv.TouchHelper.TouchCallback;
						int dirs = cb.SwipeDirs(rv, h);
						int dir = args.Length > 2 && args[2] == "right" ? ItemTouchHelper.Right : args.Length > 2 && args[2] == "left" ? ItemTouchHelper.Left : (dirs & ItemTouchHelper.Left) != 0 ? ItemTouchHelper.Left : ItemTouchHelper.Right;
						if ((dirs & dir) == 0) return $"swipe: item {args[1]} of {args[0]} does not swipe that way";
						cb.OnSwiped(h, dir);
						return null;
					}
				case "scroll":
					{
						var v = FindView(args[0]);
						if (v == null) return $"scroll: no view {args[0]} on screen";
						v.Scroll();
						return null;
					}
				case "menu":
					{
						foreach (var (item, toolbar) in MenuItems())
							if (Matches(item, args[0]))
							{
								if (!item.Visible) return $"menu: {args[0]} is hidden";
								if (toolbar != null) toolbar.ClickMenuItem(item);
								else Top.OnOptionsItemSelected(item);
								return null;
							}
						return $"menu: no item {args[0]}";
					}
				case "drawer":
					{
						var layout = Top == null ? null : All(Top.Content).OfType<DrawerLayout>().FirstOrDefault();
						if (layout == null || layout.ChildCount < 2) return "drawer: no drawer on screen";
						foreach (var d in layout.Children.Skip(1).ToArray())
							layout.OpenDrawer(d);
						return null;
					}
				case "back":
					if (TopDialog is Dialog dialog)
					{
						// Android's Dialog answers back with cancel(), which also fires an
						// OnCancelListener; here the dialog is dismissed directly.
						if (dialog.Cancelable) dialog.Dismiss();
						return null;
					}
					// an open drawer takes the back key first
					if (Top != null && All(Top.Content).OfType<DrawerLayout>().FirstOrDefault(l => l.Open.Count > 0) is DrawerLayout open)
					{
						foreach (var d in open.Open.ToArray())
							open.CloseDrawer(d);
						return null;
					}
					Top?.OnBackPressed();
					return Top == null ? "back: no activity" : null;
				case "map":
					{
						var map = Maps().FirstOrDefault();
						if (map == null) return "map: no map on screen";
						map.Move(new LatLng(double.Parse(args[0], CultureInfo.InvariantCulture), double.Parse(args[1], CultureInfo.InvariantCulture)), null, GoogleMap.OnCameraMoveStartedListener.ReasonGesture);
						return null;
					}
				case "location":
					FusedLocationProviderClient.SetPosition(double.Parse(args[0], CultureInfo.InvariantCulture), double.Parse(args[1], CultureInfo.InvariantCulture));
					return null;
				case "go":
					{
						// the page in the WebView goes to URL (a link or a form's redirect), as Android asks the WebViewClient first
						var web = Top == null ? null : All(Top.Content).OfType<WebView>().FirstOrDefault(w => w.Visibility == ViewStates.Visible);
						if (web == null) return "go: no web page on screen";
						if (web.Client?.ShouldOverrideUrlLoading(web, rest) != true) web.LoadUrl(rest);
						return null;
					}
				default:
					return $"unknown command: {verb}";
			}
		}

		static bool Matches(Android.Views.MenuItem item, string name)
		{
			var id = ResourceTable.IdName(item.ItemId);
			return id != null && string.Equals(id, name, StringComparison.OrdinalIgnoreCase);
		}

		static RecyclerView.ViewHolder Holder(RecyclerView rv, int n) => n >= 0 && n < rv.Holders.Count ? rv.Holders[n] : null;

		static IEnumerable<View> All(View v) => v is ViewGroup g ? new[] { v }.Concat(g.Children.SelectMany(All)) : new[] { v };

		static IEnumerable<(Android.Views.MenuItem item, Toolbar toolbar)> MenuItems()
		{
			foreach (var root in Roots())
				foreach (var t in Shown(root).Prepend(root).OfType<Toolbar>())
					foreach (var i in t.ToolbarMenu.Items)
						yield return (i, t);
			if (TopDialog == null && Top?.OptionsMenu != null)
				foreach (var i in Top.OptionsMenu.Items)
					yield return (i, null);
		}

		static IEnumerable<GoogleMap> Maps() => (Top as FragmentActivity)?.SupportFragmentManager.Fragments.OfType<SupportMapFragment>().Select(f => f.Map) ?? Enumerable.Empty<GoogleMap>();

		// moves item FROM to TO one place at a time, as a finger would, letting the app settle after each step
		string Drag(string name, int from, int to)
		{
			var start = looper.Run(() =>
			{
				if (!(FindView(name) is RecyclerView rv)) return $"drag: no list {name} on screen";
				if (rv.TouchHelper == null) return $"drag: {name} takes no gestures";
				var h = Holder(rv, from);
				if (h == null) return $"drag: {name} has no item {from}";
				return rv.TouchHelper.TouchCallback.DragDirs(rv, h) == 0 ? $"drag: item {from} of {name} does not move" : null;
			});
			if (start != null)
				return start;
			for (int pos = from; pos != to;)
			{
				int next = pos + Math.Sign(to - pos);
				var moved = looper.Run(() =>
				{
					var rv = (RecyclerView)FindView(name);
					var cb = rv.TouchHelper.TouchCallback;
					RecyclerView.ViewHolder h = Holder(rv, pos), target = Holder(rv, next);
					if (h == null || target == null || !cb.CanDropOver(rv, h, target) || !cb.OnMove(rv, h, target))
						return false;
					cb.OnMoved(rv, h, pos, target, next, 0, 0);
					return true;
				});
				if (!moved)
					return $"drag: item {pos} of {name} stops there";
				looper.WaitIdle(Quiet, MaxWait, () => Http.Busy(Quiet));
				pos = next;
			}
			return null;
		}

		// the page in the WebView calls the app's JavaScript interface (on a background thread, as Android's WebView does)
		string Js(string name, string[] args)
		{
			var target = looper.Run<(Java.Lang.Object o, MethodInfo m)>(() => Top == null ? default : All(Top.Content).OfType<WebView>().SelectMany(w => w.Interfaces.Values)
				.SelectMany(o => o.GetType().GetMethods().Select(m => (o, m)))
				.FirstOrDefault(x => x.m.GetCustomAttribute<Java.Interop.ExportAttribute>() is Java.Interop.ExportAttribute e && ExportName(e, x.m) == name
					|| x.m.GetCustomAttribute<JavascriptInterfaceAttribute>() != null && string.Equals(x.m.Name, name, StringComparison.OrdinalIgnoreCase)));
			if (target.m == null)
				return $"js: the page has no {name} to call";
			var ps = target.m.GetParameters();
			var values = ps.Select((p, i) => i < args.Length ? Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture) : null).ToArray();
			Task.Run(() => target.m.Invoke(target.o, values)).Wait();
			return null;
		}

		static string ExportName(Java.Interop.ExportAttribute e, MethodInfo m) => e.Name ?? m.Name;

		string Describe()
		{
			var sb = new StringBuilder();
			var top = Top;
			if (top == null)
				return "(no activity)\n";
			sb.AppendLine($"activity: {top.GetType().Name}");
			if (All(top.Content).OfType<Toolbar>().FirstOrDefault(t => t.Visibility == ViewStates.Visible) is Toolbar toolbar)
				sb.AppendLine($"toolbar: {toolbar.Title}" + (string.IsNullOrEmpty(toolbar.Subtitle) ? "" : $" | {toolbar.Subtitle}"));
			var menu = MenuItems().Where(x => x.item.Visible).Select(x => ResourceTable.IdName(x.item.ItemId) + (x.item.Title == null ? "" : $" \"{x.item.Title}\"")).ToList();
			if (menu.Count > 0)
				sb.AppendLine("menu: " + string.Join(", ", menu));
			foreach (var c in top.Content.ShownChildren())
				Tree(sb, c, 0);
			foreach (var map in Maps())
			{
				var c = map.CameraPosition;
				sb.AppendLine(FormattableString.Invariant($"map: camera {c.Target} zoom {c.Zoom:0.#}"));
				foreach (var m in map.Markers.Where(m => m.Options.IsVisible))
					sb.AppendLine($"  marker {m.Options.Position}");
				foreach (var p in map.Polylines)
					sb.AppendLine($"  line of {p.Options.Points.Count} points");
			}
			foreach (var d in top.Dialogs.OfType<Dialog>())
			{
				if (d is AlertDialog a)
				{
					sb.AppendLine($"dialog: {a.Title}");
					if (a.Message != null)
						sb.AppendLine($"  \"{a.Message}\"");
					string[] names = { "positive", "negative", "neutral" };
					for (int i = 0; i < 3; i++)
						if (a.Buttons[i].text != null)
							sb.AppendLine($"  [{names[i]}] {a.Buttons[i].text}");
				}
				else
				{
					sb.AppendLine($"dialog: {d.Fragment?.GetType().Name ?? "Dialog"}");
					if (d.ContentView != null)
						Tree(sb, d.ContentView, 1);
				}
			}
			lock (Toast.Shown)
			{
				foreach (var t in Toast.Shown.Skip(toastsSeen))
					sb.AppendLine($"toast: {t}");
				toastsSeen = Toast.Shown.Count;
			}
			foreach (var n in ActivityManager.Dialled.Skip(dialledSeen))
				sb.AppendLine($"dialled: {n}");
			dialledSeen = ActivityManager.Dialled.Count;
			return sb.ToString();
		}

		// each shown view that has an id or text, indented under the shown views with an id that hold it
		static void Tree(StringBuilder sb, View v, int depth)
		{
			if (v.Visibility != ViewStates.Visible)
				return;
			var id = ResourceTable.IdName(v.Id);
			var line = Line(v, id);
			if (line != null)
				sb.Append(' ', depth * 2).AppendLine(line);
			int inner = line != null ? depth + 1 : depth;
			if (v is RecyclerView rv)
			{
				for (int i = 0; i < rv.Holders.Count; i++)
					if (rv.Holders[i] is RecyclerView.ViewHolder h)
					{
						sb.Append(' ', inner * 2).AppendLine($"[{i}]");
						Tree(sb, h.ItemView, inner + 1);
					}
				return;
			}
			if (v is ViewGroup g)
				foreach (var c in g.ShownChildren())
					Tree(sb, c, inner);
		}

		static string Line(View v, string id)
		{
			var bits = new List<string>();
			if (v is TextView t)
			{
				var shown = (t.InputType & Android.Text.InputTypes.TextVariationPassword) != 0 ? new string('•', t.Text.Length) : t.Text;
				if (shown.Length > 0) bits.Add($"\"{shown}\"");
				if (t.Hint != null && t.Text.Length == 0) bits.Add($"hint=\"{t.Hint}\"");
			}
			if (v is CheckBox cb && cb.Checked) bits.Add("checked");
			if (v is RatingBar r) bits.Add(FormattableString.Invariant($"rating={r.Rating}/{r.NumStars}"));
			if (v is ImageView iv && iv.ImageResource != 0) bits.Add("image=" + ResourceTable.NameOf(iv.ImageResource));
			if (v is SwipeRefreshLayout s && s.Refreshing) bits.Add("refreshing");
			if (v is WebView w && w.Loaded.Count > 0) bits.Add($"loaded {w.Loaded.Count}: \"{Short(w.Loaded.Last())}\"");
			if (id == null && bits.Count == 0)
				return null;
			if (!v.Enabled) bits.Add("disabled");
			return string.Join(" ", new[] { id ?? "-", v.GetType().Name }.Concat(bits));
		}

		static string Short(string s) => (s.Length > 80 ? s.Substring(0, 80) + "…" : s).Replace("\n", " ");

		public void Dispose()
		{
			looper?.Quit();
			looper = null;
		}

		// counts the app's HTTP requests in flight (the phone is not idle while one is)
		static class Http
		{
			static int inFlight, listening;
			static long lastChange;

			// a request in flight, or one that ended less than `quiet` ago (its reply is still on its way to the UI loop)
			public static bool Busy(TimeSpan quiet) => Volatile.Read(ref inFlight) > 0 || DateTime.UtcNow.Ticks - Interlocked.Read(ref lastChange) < quiet.Ticks;

			public static void Listen()
			{
				if (Interlocked.Exchange(ref listening, 1) == 1)
					return;
				System.Diagnostics.DiagnosticListener.AllListeners.Subscribe(new Observer<System.Diagnostics.DiagnosticListener>(l =>
				{
					if (l.Name == "HttpHandlerDiagnosticListener")
						l.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
						{
							if (e.Key.EndsWith("HttpRequestOut.Start")) Interlocked.Increment(ref inFlight);
							else if (e.Key.EndsWith("HttpRequestOut.Stop")) Interlocked.Decrement(ref inFlight);
							Interlocked.Exchange(ref lastChange, DateTime.UtcNow.Ticks);
						}), (name, a, b) => true);
				}));
			}

			sealed class Observer<T> : IObserver<T>
			{
				readonly Action<T> next;
				public Observer(Action<T> next) { this.next = next; }
				public void OnNext(T value) => next(value);
				public void OnError(Exception error) { }
				public void OnCompleted() { }
			}
		}
	}
}
