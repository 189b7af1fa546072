// Stand-in for Android.App (the application object, activities with their lifecycle and back stack, dialogs and alert
// dialogs) and Plugin.CurrentActivity. All of it runs on the UI loop (Android.OS.Looper.MainLooper).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
	public enum Result { Canceled = 0, Ok = -1 }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public string Theme { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
		public SoftInput WindowSoftInputMode { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ApplicationAttribute : Attribute
	{
		public string Icon { get; set; }
		public bool Debuggable { get; set; }
	}

	public class Application : ContextWrapper
	{
		static Application current;
		readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

		public Application(IntPtr javaReference, JniHandleOwnership transfer) : base(null) { current = this; }

		public static Context Context => current;
		public override Context ApplicationContext => this;

		public virtual void OnCreate() { }
		public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
		public virtual void OnTerminate() { }

		public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Add(callback);
		public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => callbacks.Remove(callback);

		internal static void Dispatch(Action<IActivityLifecycleCallbacks> action)
		{
			if (current != null)
				foreach (var c in current.callbacks.ToArray())
					action(c);
		}

		public interface IActivityLifecycleCallbacks
		{
			void OnActivityCreated(Activity activity, Bundle savedInstanceState);
			void OnActivityStarted(Activity activity);
			void OnActivityResumed(Activity activity);
			void OnActivityPaused(Activity activity);
			void OnActivityStopped(Activity activity);
			void OnActivitySaveInstanceState(Activity activity, Bundle outState);
			void OnActivityDestroyed(Activity activity);
		}
	}

	public class Activity : ContextThemeWrapper
	{
		internal enum State { New, Created, Started, Resumed, Paused, Stopped, Destroyed }
		internal State LifecycleState;
		internal Activity Caller;
		internal int? RequestCode;
		internal Result ResultCode = Result.Canceled;
		internal Intent ResultData;
		internal readonly List<(int code, Result result, Intent data)> PendingResults = new List<(int, Result, Intent)>();
		internal readonly List<object> Dialogs = new List<object>();
		internal readonly ViewGroup Content;
		internal Menu OptionsMenu;

		public Activity()
		{
			Content = new Android.Widget.FrameLayout(this) { Id = Android.Resource.Id.Content };
		}

		public Intent Intent { get; set; }
		public bool IsFinishing { get; private set; }
		public bool IsTaskRoot => ActivityManager.Stack.FirstOrDefault(a => !a.IsFinishing) == this;
		public LayoutInflater LayoutInflater => LayoutInflater.From(this);
		public MenuInflater MenuInflater => new MenuInflater(this);
		public Window Window { get; } = new Window();
		// the phone types into views directly: no view holds the focus of a soft keyboard
		public View CurrentFocus => null;

		protected virtual void OnCreate(Bundle savedInstanceState)
		{
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = this;
			Application.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
		}
		protected virtual void OnStart() => Application.Dispatch(c => c.OnActivityStarted(this));
		protected virtual void OnResume()
		{
			Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity = this;
			Application.Dispatch(c => c.OnActivityResumed(this));
		}
		protected virtual void OnPause() => Application.Dispatch(c => c.OnActivityPaused(this));
		protected virtual void OnStop() => Application.Dispatch(c => c.OnActivityStopped(this));
		protected virtual void OnDestroy() => Application.Dispatch(c => c.OnActivityDestroyed(this));
		protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
		public virtual void OnBackPressed() => Finish();
		public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
		public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

		/// <summary>
		/// Always passes a null bundle to OnCreate, so in this stub an activity never gets restored
		/// state, unlike Android, which passes the saved bundle when it recreates an activity.
		/// </summary>
		internal void PerformCreate() { LifecycleState = State.Created; OnCreate(null); }
		internal void PerformStart() { LifecycleState = State.Started; OnStart(); }
		internal virtual void PerformResume()
		{
			foreach (var r in PendingResults.ToArray())
				OnActivityResult(r.code, r.result, r.data);
			PendingResults.Clear();
			LifecycleState = State.Resumed;
			OnResume();
			InvalidateOptionsMenu();
			ViewTreeObserver.RequestLayoutPass(Content);
		}
		internal virtual void PerformPause() { LifecycleState = State.Paused; OnPause(); }
		internal void PerformStop() { LifecycleState = State.Stopped; OnStop(); }
		internal virtual void PerformDestroy() { LifecycleState = State.Destroyed; OnDestroy(); }
		internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
		internal void PerformRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) => OnRequestPermissionsResult(requestCode, permissions, grantResults);

		public void InvalidateOptionsMenu() => Looper.MainLooper.Post(() =>
		{
			if (LifecycleState == State.Destroyed)
				return;
			var menu = new Menu();
			if (OnCreateOptionsMenu(menu) && OnPrepareOptionsMenu(menu))
				OptionsMenu = menu;
			else
				OptionsMenu = null;
		});

		public void SetContentView(int layoutResID)
		{
			foreach (var c in Content.Children.ToArray())
				Content.RemoveView(c);
			LayoutInflater.Inflate(layoutResID, Content, true);
		}

		public View FindViewById(int id) => Content.Find(id);
		public T FindViewById<T>(int id) where T : View => (T)Content.Find(id);

		public void RunOnUiThread(Action action)
		{
			if (Looper.MainLooper.IsCurrentThread)
				action();
			else
				Looper.MainLooper.Post(action);
		}

		public void SetResult(Result resultCode) => SetResult(resultCode, null);
		public void SetResult(Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }

		public void Finish()
		{
			if (IsFinishing)
				return;
			IsFinishing = true;
			Looper.MainLooper.Post(() => ActivityManager.Remove(this));
		}

		public override void StartActivity(Intent intent) => ActivityManager.Start(this, intent, null);
		internal void StartActivityForResult(Intent intent, int requestCode) => ActivityManager.Start(this, intent, requestCode);
	}

	// the back stack of activities and everything that moves it
	static class ActivityManager
	{
		internal static readonly List<Activity> Stack = new List<Activity>();
		internal static readonly List<string> Dialled = new List<string>();

		internal static Activity Top => Stack.LastOrDefault(a => !a.IsFinishing) ?? Stack.LastOrDefault();

		internal static void Start(Activity caller, Intent intent, int? requestCode) => Looper.MainLooper.Post(() => Launch(caller, intent, requestCode));

		static void Launch(Activity caller, Intent intent, int? requestCode)
		{
			// Any intent with an action launches nothing here. Call and dial intents only record
			// the number, without its "tel:" prefix, in Dialled, and other actions are dropped,
			// whereas Android would start a matching activity.
			if (intent.Action != null)
			{
				if (intent.Action == Intent.ActionCall || intent.Action == Intent.ActionDial)
					Dialled.Add(intent.Data?.Replace("tel:", ""));
				return;
			}
			var previous = Stack.Where(a => a.LifecycleState == Activity.State.Resumed).ToList();
			foreach (var p in previous)
				p.PerformPause();
			var activity = (Activity)Activator.CreateInstance(intent.Component);
			activity.Intent = intent;
			activity.Caller = caller;
			activity.RequestCode = requestCode;
			activity.Attach(new ContextImpl(new Android.Content.Res.Resources(Application.Context.Resources.Configuration)));
			Stack.Add(activity);
			activity.PerformCreate();
			if (!activity.IsFinishing)
			{
				activity.PerformStart();
				activity.PerformResume();
			}
			foreach (var a in Stack.Where(a => a != activity && a.LifecycleState == Activity.State.Paused).ToList())
				a.PerformStop();
			bool clear = (intent.Flags & ActivityFlags.ClearTop) != 0;
			// With ClearTop this stub finishes every other activity on the stack, unlike Android,
			// which closes only the activities above an existing instance of the one being
			// launched.
			foreach (var a in Stack.Where(a => a != activity && (clear || a.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)).ToList())
				a.Finish();
		}

		internal static void Remove(Activity activity)
		{
			if (!Stack.Contains(activity))
				return;
			bool wasResumed = activity.LifecycleState == Activity.State.Resumed;
			if (wasResumed)
				activity.PerformPause();
			Stack.Remove(activity);
			if (activity.RequestCode is int code && activity.Caller != null && Stack.Contains(activity.Caller))
				activity.Caller.PendingResults.Add((code, activity.ResultCode, activity.ResultData));
			var next = Top;
			if (next != null && !next.IsFinishing && !Stack.Any(a => a.LifecycleState == Activity.State.Resumed))
			{
				if (next.LifecycleState == Activity.State.Stopped)
					next.PerformStart();
				next.PerformResume();
			}
			if (activity.LifecycleState is Activity.State.Started or Activity.State.Paused)
				activity.PerformStop();
			activity.PerformDestroy();
		}
	}

	public class Dialog : Java.Lang.Object, IDialogInterface
	{
		internal readonly Context Context;
		internal bool Cancelable = true;
		internal IDialogInterfaceOnDismissListener DismissListener;
		internal View ContentView;
		internal Android.Support.V4.App.DialogFragment Fragment;

		public Dialog(Context context) { Context = context; }

		public void SetCancelable(bool flag) => Cancelable = flag;
		/// <summary>
		/// Does nothing in this stub, whereas Android's dialog would start or stop cancelling on
		/// touches outside its window.
		/// </summary>
		public void SetCanceledOnTouchOutside(bool cancel) { }
		/// <summary>
		/// Ignores the feature and always returns true, where Android returns whether the feature
		/// is supported.
		/// </summary>
		public bool RequestWindowFeature(int featureId) => true;

		/// <summary>
		/// Nothing is displayed: the dialog is only added to its owning activity's Dialogs list,
		/// where Android would open a window.
		/// </summary>
		internal void Show() => Owner(Context)?.Dialogs.Add(this);

		public void Dismiss()
		{
			var owner = ActivityManager.Stack.FirstOrDefault(a => a.Dialogs.Contains(this));
			if (owner == null)
				return;
			owner.Dialogs.Remove(this);
			DismissListener?.OnDismiss(this);
		}

		// the activity a context belongs to (the top one when the context is not an activity's)
		internal static Activity Owner(Context context)
		{
			while (context is ContextWrapper w && !(context is Activity))
				context = w.BaseContext;
			return context as Activity ?? ActivityManager.Top;
		}
	}

	public class AlertDialog : Dialog
	{
		internal string Title, Message;
		internal readonly (string text, EventHandler<DialogClickEventArgs> handler)[] Buttons = new (string, EventHandler<DialogClickEventArgs>)[3];

		internal AlertDialog(Context context) : base(context) { }

		// which: -1 positive, -2 negative, -3 neutral (DialogInterface.BUTTON_*)
		internal void Click(int which)
		{
			var b = Buttons[-which - 1];
			b.handler?.Invoke(this, new DialogClickEventArgs(which));
			Dismiss();
		}

		public class Builder : Java.Lang.Object
		{
			readonly AlertDialog dialog;
			public Builder(Context context) { dialog = new AlertDialog(context); }
			public Builder SetTitle(string title) { dialog.Title = title; return this; }
			public Builder SetMessage(string message) { dialog.Message = message; return this; }
			public Builder SetCancelable(bool cancelable) { dialog.Cancelable = cancelable; return this; }
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.Buttons[0] = (text, handler); return this; }
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.Buttons[1] = (text, handler); return this; }
			public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.Buttons[2] = (text, handler); return this; }
			public Builder SetOnDismissListener(IDialogInterfaceOnDismissListener onDismissListener) { dialog.DismissListener = onDismissListener; return this; }
			/// <summary>
			/// Show adds this builder's single dialog on each call, so calling it twice adds the
			/// same dialog twice, while Android's builder creates a new dialog on every call.
			/// </summary>
			public AlertDialog Show() { dialog.Show(); return dialog; }
		}
	}
}

namespace Plugin.CurrentActivity
{
	public interface ICurrentActivity
	{
		Android.App.Activity Activity { get; set; }
	}

	public static class CrossCurrentActivity
	{
		public static ICurrentActivity Current { get; } = new Implementation();

		sealed class Implementation : ICurrentActivity
		{
			WeakReference<Android.App.Activity> activity;
			public Android.App.Activity Activity
			{
				get => activity != null && activity.TryGetTarget(out var a) ? a : null;
				set => activity = new WeakReference<Android.App.Activity>(value);
			}
		}
	}
}
