/*
 * Dialog fragment base whose layout may hold a toolbar: OnCreateInflate inflates the layout,
 * applies BaseActivity's toolbar text auto-sizing, and gives the toolbar a back icon that
 * dismisses the dialog. The dialog is created without a title and with the cancel settings held in
 * the properties, and Show commits with state loss allowed.
 */
using System;
using Android.App;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Views;
using Exception = System.Exception;
using DialogFragment = Android.Support.V4.App.DialogFragment;
using FragmentManager = Android.Support.V4.App.FragmentManager;
using FragmentTransaction = Android.Support.V4.App.FragmentTransaction;

namespace ua.com.calvevia.online.ui
{
	public class BaseDialog : DialogFragment
	{
		/// <summary>
		/// Read only when the dialog is created, so it must be set before showing.
		/// </summary>
		public bool CanceledOnTouchOutside { get; set; } = true;

		public BaseDialog()
		{
			Cancelable = true;
		}

		public Toolbar Toolbar { get; private set; }

		/// <summary>
		/// Called from a subclass's OnCreateView; toolbar setup runs only when the layout has a
		/// view with the toolbar id.
		/// </summary>
		public virtual View OnCreateInflate(LayoutInflater inflater, ViewGroup container, int resourceId)
		{
			View view = inflater.Inflate(resourceId, container, false);
			Toolbar = view.FindViewById<Toolbar>(Resource.Id.toolbar);
			if (Toolbar != null)
			{
				updateToolbarTextViewAutoSize();
				Toolbar.SetNavigationIcon(Resource.Drawable.toolbar_back_button_dark);
				Toolbar.NavigationClick += OnToolbarNavigationClicked;
			}
			return view;
		}

		private void updateToolbarTextViewAutoSize()
		{
			BaseActivity.UpdateToolbarTextViewAutoSize(Toolbar);
		}

		private void OnToolbarNavigationClicked(object sender, Toolbar.NavigationClickEventArgs e)
		{
			Dismiss();
		}

		public string ToolbarTitle
		{
			private get { return Toolbar?.Title; }
			set
			{
				if (Toolbar != null)
				{
					Toolbar.Title = value;
					updateToolbarTextViewAutoSize();
					Toolbar.Invalidate();
				}
			}
		}

		public string ToolbarSubtitle
		{
			private get { return Toolbar?.Subtitle; }
			set
			{
				if (Toolbar != null)
				{
					Toolbar.Subtitle = value;
					updateToolbarTextViewAutoSize();
					Toolbar.Invalidate();
				}
			}
		}

		public Drawable ToolbarLogo
		{
			private get { return Toolbar?.Logo; }
			set
			{
				if (Toolbar != null)
				{
					Toolbar.Logo = value;
					Toolbar.Invalidate();
				}
			}
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			Dialog dialog = base.OnCreateDialog(savedInstanceState);
			dialog?.SetCancelable(Cancelable);
			dialog?.SetCanceledOnTouchOutside(CanceledOnTouchOutside);
			dialog?.RequestWindowFeature((int)WindowFeatures.NoTitle);
			return dialog;
		}

		public override void Show(FragmentManager manager, string tag)
		{
			Show(manager?.BeginTransaction(), tag);
		}

		public override int Show(FragmentTransaction transaction, string tag)
		{
			// Returns the commit id, or -1 when there is no transaction; committing with state
			// loss allows showing after state is saved, at the cost of the transaction possibly
			// not being restored.
			int? returnResult = transaction?.Add(this, tag)?.CommitAllowingStateLoss();
			return returnResult ?? -1;
		}
	}
}
