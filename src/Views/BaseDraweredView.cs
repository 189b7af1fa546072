/*
 * Adds a navigation drawer to a base view. Each lifecycle hook is forwarded to the base class
 * first and then to the matching DefaultDraweredView helper method: activation, view-model change,
 * inflation, toolbar text color and back press. The back-button state is kept in a private field
 * next to the base property, so drawer and back button can be coordinated.
 */
using System.Reactive.Disposables;
using Android.Content.PM;
using Android.OS;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using CalveVia.Client.Common;
using CalveVia.Client.ViewModels;
using ReactiveUI.AndroidSupport;
using ua.com.calvevia.online;
using ua.com.calvevia.online.ui;

namespace CalveVia.Client.Views
{
	public abstract class BaseDraweredView<TViewModel> : BaseView<TViewModel>, IDraweredView<TViewModel> where TViewModel : class, IDraweredViewViewModel
	{
		public DrawerLayout DrawerLayout { get; set; }
		public ActionBarDrawerToggle DrawerToggle { get; set; }
		public Drawer Drawer { get; set; }

		private bool isToolbarDrawerVisible;
		public bool IsToolbarDrawerVisible
		{
			get { return this.isToolbarDrawerVisible; }
			// The setter hands the helper the backing field by ref, a lambda that writes the base
			// back-button property, and the last requested back-button value, so the helper can
			// update both.
			set { this.SetToolbarDrawerVisible(value, ref this.isToolbarDrawerVisible, baseValue => base.IsToolbarBackButtonVisible = baseValue, this.toolbarBackButtonVisibleValue); }
		}

		private bool toolbarBackButtonVisibleValue;
		public override bool IsToolbarBackButtonVisible
		{
			// Visible only when the base reports visible and the value last set through this
			// property is true; for example, base true with stored false gives false.
			get { return base.IsToolbarBackButtonVisible && this.toolbarBackButtonVisibleValue; }
			set { this.DefaultDraweredViewSetToolbarBackButtonVisible(value, baseValue => base.IsToolbarBackButtonVisible = baseValue, ref this.toolbarBackButtonVisibleValue); }
		}

		protected override void OnWhenActivated(CompositeDisposable disposables)
		{
			base.OnWhenActivated(disposables);
			this.DefaultDraweredViewOnWhenActivated(disposables, false);
		}

		protected override void onViewModelChanged()
		{
			base.onViewModelChanged();
			this.DefaultDraweredViewOnViewModelChanged(false);
		}

		protected override void OnAfterInflate()
		{
			base.OnAfterInflate();
			this.DefaultDraweredViewOnAfterInflate();
		}

		protected override void setToolbarTextColor(Android.Graphics.Color? value)
		{
			base.setToolbarTextColor(value);
			// A null color is passed on as null; otherwise the Android color is cast to the
			// helper's Color type.
			this.DefaultDraweredViewSetToolbarTextColor(value.HasValue ? (Color) value.Value : null);
		}

		protected override bool OnBackPressedLocal()
		{
			// The drawer helper gets the back press first; the base handling runs only when the
			// helper returns false.
			if (this.DefaultDraweredViewOnBackPressed())
				return true;

			return base.OnBackPressedLocal();
		}
	}
}
