// Stand-in for the Android Support libraries' app parts: Android.Support.V4.App (fragments, dialog fragments, the
// fragment manager, ActivityCompat), Android.Support.V4.Content (ContextCompat) and Android.Support.V7.App
// (AppCompatActivity with its action bar, AlertDialog, ActionBarDrawerToggle, AppCompatDelegate).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;

namespace Android.Support.V4.App
{
	using View = Android.Views.View;

	public class Fragment : Java.Lang.Object
	{
		internal enum State { Created, Started, Resumed, Destroyed }
		internal State LifecycleState;
		internal FragmentActivity Host;
		internal FragmentManager Manager;
		internal int Id;
		internal string TagName;

		public Context Context => Host;
		public Resources Resources => Host?.Resources;
		public Bundle Arguments { get; set; }
		public FragmentManager FragmentManager => Manager;
		public View View { get; internal set; }
		public string Tag => TagName;

		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
		public virtual void OnDestroy() { }

		internal virtual void PerformResume() => LifecycleState = State.Resumed;
		internal virtual void PerformPause() => LifecycleState = State.Started;

		// a <fragment android:name=.. android:id=..> in a layout: created, added to the host activity's manager, its view made
		internal static Fragment FromLayout(LayoutInflater inflater, XElement e, ViewGroup parent)
		{
			var attrs = new AttributeSet(e);
			var name = attrs.Get("name") ?? attrs.Get("class");
			var type = LayoutInflater.Resolve(name, typeof(Fragment)) ?? throw new InvalidOperationException($"InflateException: Error inflating fragment {name}");
			var host = Dialog.Owner(inflater.Context) as FragmentActivity;
			var fragment = (Fragment)Activator.CreateInstance(type, true);
			fragment.Id = attrs.Id;
			fragment.TagName = attrs.Get("tag");
			host.SupportFragmentManager.Attach(fragment, () =>
			{
				fragment.View = fragment.OnCreateView(inflater, parent, null);
				if (fragment.View != null && fragment.Id != 0)
					fragment.View.Id = fragment.Id;
			});
			return fragment;
		}
	}

	public class DialogFragment : Fragment, IDialogInterfaceOnDismissListener
	{
		bool dismissed, cancelable = true;
		internal Dialog Dialog;

		public bool Cancelable { get => cancelable; set { cancelable = value; if (Dialog != null) Dialog.Cancelable = value; } }

		public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Context);

		public virtual void Show(FragmentManager manager, string tag) => Show(manager.BeginTransaction(), tag);

		public virtual int Show(FragmentTransaction transaction, string tag) => transaction.Add(this, tag).CommitAllowingStateLoss();

		public virtual void OnDismiss(IDialogInterface dialog)
		{
			if (dismissed)
				return;
			dismissed = true;
			Manager?.BeginTransaction().Remove(this).CommitAllowingStateLoss();
		}

		public void Dismiss() => DismissAllowingStateLoss();

		public void DismissAllowingStateLoss()
		{
			if (dismissed)
				return;
			dismissed = true;
			var d = Dialog;
			if (d != null)
				Looper.MainLooper.Post(d.Dismiss);
			Manager?.BeginTransaction().Remove(this).CommitAllowingStateLoss();
		}

		internal void CreateDialog(LayoutInflater inflater)
		{
			dismissed = false;
			Dialog = OnCreateDialog(null) ?? new Dialog(Context);
			Dialog.DismissListener = this;
			Dialog.Cancelable = Cancelable;
			View = OnCreateView(inflater, null, null);
			Dialog.ContentView = View;
			Dialog.Fragment = this;
			Dialog.Show();
		}
	}

	public class FragmentActivity : Activity
	{
		public FragmentActivity() { SupportFragmentManager = new FragmentManager(this); }

		public FragmentManager SupportFragmentManager { get; }
		/// <summary>
		/// This only finishes the activity; Android first runs any exit transition.
		/// </summary>
		public void SupportFinishAfterTransition() => Finish();

		internal override void PerformResume()
		{
			base.PerformResume();
			foreach (var f in SupportFragmentManager.Fragments.ToArray())
				f.PerformResume();
		}

		internal override void PerformPause()
		{
			foreach (var f in SupportFragmentManager.Fragments.ToArray())
				f.PerformPause();
			base.PerformPause();
		}

		internal override void PerformDestroy()
		{
			foreach (var f in SupportFragmentManager.Fragments.ToArray())
				SupportFragmentManager.Detach(f);
			base.PerformDestroy();
		}
	}

	public class FragmentManager : Java.Lang.Object
	{
		readonly FragmentActivity host;
		internal readonly List<Fragment> Fragments = new List<Fragment>();

		internal FragmentManager(FragmentActivity host) { this.host = host; }

		public Fragment FindFragmentById(int id) => Fragments.LastOrDefault(f => f.Id == id);
		public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

		internal void Attach(Fragment fragment, Action createView)
		{
			if (fragment.Manager == this)
				return;
			fragment.Host = host;
			fragment.Manager = this;
			Fragments.Add(fragment);
			createView();
			fragment.LifecycleState = Fragment.State.Started;
			if (host.LifecycleState == Activity.State.Resumed)
				fragment.PerformResume();
		}

		internal void Detach(Fragment fragment)
		{
			if (!Fragments.Remove(fragment))
				return;
			if (fragment.LifecycleState == Fragment.State.Resumed)
				fragment.PerformPause();
			if (fragment is DialogFragment d && d.Dialog != null)
				host.Dialogs.Remove(d.Dialog);
			fragment.View?.ParentGroup?.RemoveView(fragment.View);
			fragment.LifecycleState = Fragment.State.Destroyed;
			fragment.OnDestroy();
			fragment.Manager = null;
		}
	}

	public class FragmentTransaction : Java.Lang.Object
	{
		readonly FragmentManager manager;
		readonly List<Action> ops = new List<Action>();
		static int commits;

		internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

		public FragmentTransaction Add(Fragment fragment, string tag)
		{
			ops.Add(() =>
			{
				fragment.TagName = tag;
				manager.Attach(fragment, () => (fragment as DialogFragment)?.CreateDialog(LayoutInflater.From(fragment.Context)));
			});
			return this;
		}

		public FragmentTransaction Remove(Fragment fragment)
		{
			ops.Add(() => manager.Detach(fragment));
			return this;
		}

		public int CommitAllowingStateLoss()
		{
			var run = ops.ToArray();
			// The returned number counts every commit in the process, unlike the support library,
			// which returns a negative value unless the transaction was added to the back stack.
			Looper.MainLooper.Post(() => { foreach (var op in run) op(); });
			return ++commits;
		}
	}

	public static class ActivityCompat
	{
		/// <summary>
		/// Every permission is reported as granted on the next loop turn, with no prompt, unlike
		/// Android, where the user answers a system dialog.
		/// </summary>
		public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) =>
			Looper.MainLooper.Post(() => activity.PerformRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray()));

		/// <summary>
		/// This is always false in this stub; Android returns true after the user has denied the
		/// permission.
		/// </summary>
		public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) => false;
	}
}

namespace Android.Support.V4.Content
{
	public static class ContextCompat
	{
		/// <summary>
		/// This is always Granted in this stub; Android returns Denied for a permission the app
		/// does not hold.
		/// </summary>
		public static Permission CheckSelfPermission(Context context, string permission) => Permission.Granted;
		public static Android.Graphics.Drawables.Drawable GetDrawable(Context context, int id) => new Android.Graphics.Drawables.Drawable { ResourceId = id };
		public static int GetColor(Context context, int id) => context.Resources.GetColor(id);
	}
}

namespace Android.Support.V7.App
{
	public class AppCompatActivity : Android.Support.V4.App.FragmentActivity
	{
		public ActionBar SupportActionBar { get; private set; }
		// as AppCompat does, a toolbar without a title of its own shows the activity's label
		public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar)
		{
			SupportActionBar = toolbar == null ? null : new ActionBar(toolbar);
			if (toolbar != null && string.IsNullOrEmpty(toolbar.Title))
				toolbar.Title = ResourceTable.Text(GetType().GetCustomAttributes(typeof(ActivityAttribute), true).OfType<ActivityAttribute>().FirstOrDefault()?.Label, Resources.Language);
		}
		public virtual bool OnSupportNavigateUp() => false;
	}

	public class ActionBar : Java.Lang.Object
	{
		internal readonly Android.Support.V7.Widget.Toolbar Toolbar;
		internal ActionBar(Android.Support.V7.Widget.Toolbar toolbar) { Toolbar = toolbar; }

		public string Title { get => Toolbar.Title; set => Toolbar.Title = value; }
		public string Subtitle { get => Toolbar.Subtitle; set => Toolbar.Subtitle = value; }
		/// <summary>
		/// The height is always 0 in this stub, not the bar's height in pixels.
		/// </summary>
		public int Height => 0;
		internal bool HomeAsUp;
		public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => HomeAsUp = showHomeAsUp;
		public void SetHomeButtonEnabled(bool enabled) { }
		public void SetLogo(int resId) => Toolbar.Logo = new Android.Graphics.Drawables.Drawable { ResourceId = resId };
	}

	public class AlertDialog : Android.App.AlertDialog
	{
		AlertDialog(Context context) : base(context) { }

		public new class Builder : Android.App.AlertDialog.Builder
		{
			public Builder(Context context) : base(context) { }
		}
	}

	public class ActionBarDrawerToggle : Java.Lang.Object, Android.Support.V4.Widget.DrawerLayout.IDrawerListener
	{
		public ActionBarDrawerToggle(Activity activity, Android.Support.V4.Widget.DrawerLayout drawerLayout, Android.Support.V7.Widget.Toolbar toolbar, int openDrawerContentDescRes, int closeDrawerContentDescRes) { }
		/// <summary>
		/// This does nothing, and the constructor ignores its arguments, so no drawer indicator is
		/// kept in step with the drawer.
		/// </summary>
		public void SyncState() { }
	}

	public static class AppCompatDelegate
	{
		public static bool CompatVectorFromResourcesEnabled { get; set; }
	}
}
