/*
 * Android activity for editing one order point, covering address, building, section and notes, and
 * returning it as a PointViewResult. After inflation it looks up each labelled block. On every
 * activation it binds display text, visibility, two-way edits and click commands to
 * PointViewViewModel, and fills a popular-address list through PointItemAdapter. The toolbar's
 * confirm item follows IsToolbarMenuConfirmVisible and runs the confirm command. It also builds
 * the point marker drawable for toolbars, and reports an unsuccessful result when destroyed.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using CalveVia.Client.ViewModels.Order;
using DynamicData.Binding;
using ReactiveUI;
using ua.com.calvevia.online.ui;

namespace CalveVia.Client.Views.Order
{
	[Activity(
		Label = "@string/calvevia.point",
		Theme = "@style/CalveViaTheme.Default",
		ScreenOrientation = ScreenOrientation.Portrait,
		WindowSoftInputMode = SoftInput.AdjustResize
	)]
	public class PointView : BaseView<PointViewViewModel>, IViewForResult<PointViewViewModel, PointViewResult>, IPointView<PointViewViewModel>
	{
		View layoutAddress;
		TextView textViewAddress;
		View layoutBuilding;
		TextView textViewBuilding;
		View layoutSection;
		EditText editTextSection;
		View layoutNotes;
		EditText editTextNotes;
		View buttonViaCity;
		View buttonMap;
		View layoutPopularAddress;
		View layoutPopularAddressProgressBar;
		RecyclerView recyclerViewPopularAddress;

		/// <summary>
		/// Kept for the shared result helper, which receives it by reference.
		/// </summary>
		bool isResultSet;

		protected override int? InflateResourceId => Resource.Layout.View_Order_Point;

		/// <summary>
		/// Returns null for a null context or a non-positive height. Otherwise it fills both colors
		/// for the index through PointViewViewModel and wraps the app's marker bitmap for that
		/// index. Height is only checked, not used for sizing.
		/// </summary>
		public static Drawable GetPointToolbarDrawable(Context context, int height, int index)
		{
			if (context == null || height <= 0)
				return null;
			Common.Color backgroundColor = null, fontColor = null;
			PointViewViewModel.GetPointColors(index, true, ref backgroundColor, ref fontColor);
			return new Android.Graphics.Drawables.BitmapDrawable(context.Resources, App.Current.AppUtilities.GetOrderPointMarkerImage(index, backgroundColor, fontColor));
		}

		protected override void OnAfterInflate()
		{
			base.OnAfterInflate();

			layoutAddress = FindViewById(Resource.Id.layoutAddress);
			// Each labelled block holds its text in the platform Text1 child, and ?. leaves that
			// field null when the block is missing.
			textViewAddress = layoutAddress?.FindViewById<TextView>(Android.Resource.Id.Text1);
			layoutBuilding = FindViewById(Resource.Id.layoutBuilding);
			textViewBuilding = layoutBuilding?.FindViewById<TextView>(Android.Resource.Id.Text1);
			layoutSection = FindViewById(Resource.Id.layoutSection);
			editTextSection = layoutSection?.FindViewById<EditText>(Android.Resource.Id.Text1);
			layoutNotes = FindViewById(Resource.Id.layoutNotes);
			editTextNotes = layoutNotes?.FindViewById<EditText>(Android.Resource.Id.Text1);
			buttonViaCity = FindViewById(Resource.Id.buttonViaCity);
			buttonMap = FindViewById(Resource.Id.buttonMap);
			layoutPopularAddress = FindViewById(Resource.Id.layoutPopularAddress);
			layoutPopularAddressProgressBar = layoutPopularAddress?.FindViewById(Resource.Id.layoutProgressBar);
			// Here the popular-address list has the platform List id, unlike SearchView.
			recyclerViewPopularAddress = layoutPopularAddress?.FindViewById<RecyclerView>(Android.Resource.Id.List);

			this.DefaultPointViewOnAfterInflate();
		}

		protected override void onViewModelChanged()
		{
			base.onViewModelChanged();

			// Shared result and point-view wiring reruns on every view-model change.
			this.DefaultViewForResultOnViewModelChanged(false);
			this.DefaultPointViewOnViewModelChanged(false);
		}

		protected override void OnWhenActivated(CompositeDisposable disposables)
		{
			base.OnWhenActivated(disposables);

			this.DefaultViewForResultOnWhenActivated(disposables, false);

			// Address and building texts are one-way and their layouts are clickable through
			// commands, while section and notes are two-way bindings.
			this.OneWayBind(ViewModel, x => x.AddressText, x => x.textViewAddress.Text).DisposeWith(disposables);
			this.BindCommand(ViewModel, x => x.LayoutAddressClickedCommand, x => x.layoutAddress).DisposeWith(disposables);
			this.OneWayBind(ViewModel, x => x.IsLayoutBuildingVisible, x => x.layoutBuilding.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
			this.OneWayBind(ViewModel, x => x.BuildingText, x => x.textViewBuilding.Text).DisposeWith(disposables);
			this.BindCommand(ViewModel, x => x.LayoutBuildingClickedCommand, x => x.layoutBuilding).DisposeWith(disposables);
			this.OneWayBind(ViewModel, x => x.IsLayoutSectionVisible, x => x.layoutSection.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
			this.Bind(ViewModel, x => x.SectionText, x => x.editTextSection.Text).DisposeWith(disposables);
			this.OneWayBind(ViewModel, x => x.IsLayoutNotesVisible, x => x.layoutNotes.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
			this.Bind(ViewModel, x => x.Notes, x => x.editTextNotes.Text).DisposeWith(disposables);
			this.OneWayBind(ViewModel, x => x.IsButtonViaCityVisible, x => x.buttonViaCity.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
			this.BindCommand(ViewModel, x => x.ButtonViaCityClickedCommand, x => x.buttonViaCity).DisposeWith(disposables);
			this.BindCommand(ViewModel, x => x.ButtonMapClickedCommand, x => x.buttonMap).DisposeWith(disposables);
			this.OneWayBind(ViewModel, x => x.IsPopularAddressLayoutVisible, x => x.layoutPopularAddress.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
			this.OneWayBind(ViewModel, x => x.IsPopularAddressProgressBarVisible, x => x.layoutPopularAddressProgressBar.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
			this.OneWayBind(ViewModel, x => x.IsPopularAddressListVisible, x => x.recyclerViewPopularAddress.Visibility, BooleanToViewStatesTypeConverter.Default).DisposeWith(disposables);
			// Each change of IsToolbarMenuConfirmVisible rebuilds the menu so OnPrepareOptionsMenu
			// can show or hide the confirm item.
			ViewModel.WhenAnyValue(x => x.IsToolbarMenuConfirmVisible)
				.Subscribe(x => InvalidateOptionsMenu())
				.DisposeWith(disposables);

			// Only the first activation sets the adapter, because later activations find one
			// already attached.
			if (recyclerViewPopularAddress != null && recyclerViewPopularAddress.GetAdapter() == null)
			{
				recyclerViewPopularAddress.SetLayoutManager(new LinearLayoutManager(this));
				// Rows render as PopularPlaces, and selection goes through
				// PopularAddressSelectedItem.
				recyclerViewPopularAddress.SetAdapter(new PointItemAdapter<PointViewViewModel>(ViewModel.PopularAddressItemCollection.ToObservableChangeSet(), ViewModel, x => x.PopularAddressSelectedItem, PointViewModelTypeEnum.PopularPlaces));
			}
		}

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.Confirm, menu);
			this.ColorizeToolbarMenu(menu);
			return base.OnCreateOptionsMenu(menu);
		}

		public override bool OnPrepareOptionsMenu(IMenu menu)
		{
			// Unlike the map item in SearchView, confirm stays hidden while there is no view
			// model.
			menu?.FindItem(Resource.Id.action_confirm)?.SetVisible(ViewModel != null && ViewModel.IsToolbarMenuConfirmVisible);
			return base.OnPrepareOptionsMenu(menu);
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item.ItemId == Resource.Id.action_confirm)
			{
				// Subscribing makes the command run. True marks the item handled even if the view
				// model is null.
				ViewModel?.ToolbarMenuConfirmClickedCommand.Execute().Subscribe();
				return true;
			}
			return base.OnOptionsItemSelected(item);
		}

		public void SetWindowResult(bool isSuccess, PointViewResult result = default)
		{
			this.DefaultViewForResultSetWindowResult(isSuccess, result, ref isResultSet);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Reports an unsuccessful result on destroy, passing isResultSet to the shared helper.
			SetWindowResult(false);
		}
	}
}
