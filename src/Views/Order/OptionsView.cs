/*
 * Portrait-only activity that shows order options, binds them to an OptionsViewViewModel and
 * returns an int? result to the screen that opened it. OnAfterInflate looks up all child views
 * once. OnWhenActivated then binds them on each activation, so the lookups must have happened
 * before the bindings run. A view missing from the layout leaves its field null. The confirm
 * toolbar item runs the view model's confirm command. Destroying the activity reports an
 * unsuccessful result through the shared view-for-result helpers.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Collections.Specialized;

using ReactiveUI;

using Android.App;
using Android.Views;
using Android.Widget;
using Android.Content.PM;
using Android.Text.Method;

using CalveVia.Client.ViewModels.Order;
using System.Linq;

namespace CalveVia.Client.Views.Order
{
	[Activity(
		Label = "@string/calvevia.additional_services",
		Theme = "@style/CalveViaTheme.Default",
		ScreenOrientation = ScreenOrientation.Portrait,
		WindowSoftInputMode = SoftInput.AdjustResize
	)]
	public class OptionsView : BaseView<OptionsViewViewModel>, IViewForResult<OptionsViewViewModel, int?>
	{
		public const int REQUEST_CODE = 3;

		/// <summary>
		/// Each button below is a container view: its Text2 child holds the shown value, and some
		/// buttons also have an Icon or list child.
		/// </summary>
		Android.Views.View buttonDatetime;
		TextView buttonDatetimeTextView;

		Android.Views.View buttonCarType;
		ImageView buttonCarTypeImageView;
		TextView buttonCarTypeTextView;

		Android.Views.View buttonParameters;
		TextView buttonParametersTextView;
		/// <summary>
		/// Wraps buttonParametersLayout so the list and the placeholder text can be shown or hidden
		/// independently.
		/// </summary>
		Android.Views.View buttonParametersLayoutContainer;
		ua.com.calvevia.online.ui.OrderParameterLayout buttonParametersLayout;

		EditText editTextNotes;

		Android.Views.View layoutIdleTime;
		EditText editTextIdleTime;
		Android.Views.View buttonIdleTimeDown;
		Android.Views.View buttonIdleTimeUp;

		/// <summary>
		/// Passed by reference to the shared result helper, so that helper can read and update it
		/// for this activity.
		/// </summary>
		bool isResultSet;

		protected override int? InflateResourceId => CalveVia.Client.Views.Order.Resource.Layout.OrderOptionsView;

		protected override void OnAfterInflate()
		{
			base.OnAfterInflate();

			// Lookups are nested: a child is searched only inside its parent, so a missing parent
			// leaves all of its children null as well.
			processButton(ref buttonDatetime, CalveVia.Client.Views.Order.Resource.Id.button_datetime, ref buttonDatetimeTextView);

			processButton(ref buttonCarType, CalveVia.Client.Views.Order.Resource.Id.button_car_type, ref buttonCarTypeTextView);
			if (buttonCarType != null)
			{
				buttonCarTypeImageView = buttonCarType.FindViewById<ImageView>(Android.Resource.Id.Icon);
			}

			processButton(ref buttonParameters, CalveVia.Client.Views.Order.Resource.Id.button_parameters, ref buttonParametersTextView);
			if (buttonParameters != null)
			{
				buttonParametersLayoutContainer = buttonParameters.FindViewById(Android.Resource.Id.ListContainer);
				if (buttonParametersLayoutContainer != null)
				{
					buttonParametersLayout = buttonParametersLayoutContainer.FindViewById<ua.com.calvevia.online.ui.OrderParameterLayout>(Android.Resource.Id.List);
				}
			}

			editTextNotes = FindViewById<EditText>(CalveVia.Client.Views.Order.Resource.Id.edit_notes);

			layoutIdleTime = FindViewById(CalveVia.Client.Views.Order.Resource.Id.layout_idle_time);
			if (layoutIdleTime != null)
			{
				editTextIdleTime = layoutIdleTime.FindViewById<EditText>(CalveVia.Client.Views.Order.Resource.Id.edit_number);
				if (editTextIdleTime != null)
				{
					// Clearing the transformation method makes the field display the typed text as
					// it is, instead of any transformation set in the layout.
					editTextIdleTime.TransformationMethod = null;

					var layoutNumber = layoutIdleTime.FindViewById(CalveVia.Client.Views.Order.Resource.Id.layout_number);
					if (layoutNumber != null)
					{
						buttonIdleTimeDown = layoutNumber.FindViewById(CalveVia.Client.Views.Order.Resource.Id.button_idle_time_down);
						buttonIdleTimeUp = layoutNumber.FindViewById(CalveVia.Client.Views.Order.Resource.Id.button_idle_time_up);
					}
				}
			}
		}

		/// <summary>
		/// Finds the button by id and, when it exists, its Text2 child. The ref parameters write
		/// straight into the caller's fields.
		/// </summary>
		void processButton(ref Android.Views.View button, int resourceId, ref TextView textView)
		{
			processButton(ref button, resourceId);

			if (button != null)
			{
				textView = button.FindViewById<TextView>(Android.Resource.Id.Text2);
			}
		}

		void processButton(ref Android.Views.View button, int resourceId)
		{
			button = FindViewById(resourceId);
		}

		protected override void OnWhenActivated(CompositeDisposable disposables)
		{
			base.OnWhenActivated(disposables);

			this.DefaultViewForResultOnWhenActivated(disposables);

			// Every binding is added to disposables, so it is torn down when the activity is
			// deactivated and created again on the next activation.
			this.BindCommand(this.ViewModel, x => x.ButtonDatetimeClickedCommand, x => x.buttonDatetime)
				.DisposeWith(disposables);
			this.OneWayBind(this.ViewModel, x => x.DatetimeText, x => x.buttonDatetimeTextView.Text)
				.DisposeWith(disposables);

			this.BindCommand(ViewModel, x => x.ButtonCarTypeClickedCommand, x => x.buttonCarType)
				.DisposeWith(disposables);
			// The icon is hidden while the car type has only its default image. The converter maps
			// the boolean to a view visibility.
			this.OneWayBind(this.ViewModel, x => x.CarType.IsImageResourceNonDefault, x => x.buttonCarTypeImageView.Visibility, BooleanToViewStatesTypeConverter.Default)
				.DisposeWith(disposables);
			// SetImageResource is a method, not a property, so the resource id is pushed through a
			// subscription. The null check covers a layout without an icon.
			this.ViewModel.WhenAnyValue(x => x.CarType.ImageResourceOrDefault)
				.Subscribe(x => buttonCarTypeImageView?.SetImageResource(x))
				.DisposeWith(disposables);
			this.ViewModel.WhenAnyValue(x => x.CarType.Text)
				.BindTo(this, x => x.buttonCarTypeTextView.Text)
				.DisposeWith(disposables);
			this.OneWayBind(this.ViewModel, x => x.IsLayoutCarTypeVisible, x => x.buttonCarType.Visibility, BooleanToViewStatesTypeConverter.Default)
				.DisposeWith(disposables);

			this.BindCommand(this.ViewModel, x => x.ButtonParametersClickedCommand, x => x.buttonParameters)
				.DisposeWith(disposables);
			// The list container and the "not selected" text follow separate flags, so the view
			// model decides which of the two is visible.
			this.OneWayBind(this.ViewModel, x => x.IsLayoutParameterContainerVisible, x => x.buttonParametersLayoutContainer.Visibility, BooleanToViewStatesTypeConverter.Default)
				.DisposeWith(disposables);
			this.OneWayBind(this.ViewModel, x => x.IsTextParameterNotSelectedVisible, x => x.buttonParametersTextView.Visibility, BooleanToViewStatesTypeConverter.Default)
				.DisposeWith(disposables);
			// Observable.Return(false) emits once at subscription, so the parameter layout is
			// filled immediately on activation. After that, every CollectionChanged event triggers
			// a refresh. The emitted value is ignored and only the timing matters. The layout
			// receives each item's Model, not the item view models.
			Observable.Merge(
				Observable.Return(false),
				Observable.FromEvent<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
					handler => (sender, args) => handler(args),
					handler => this.ViewModel.ParameterItemCollection.CollectionChanged += handler,
					handler => this.ViewModel.ParameterItemCollection.CollectionChanged -= handler
				)
				.Select(x => true)
			)
			.Subscribe(x =>
			{
				buttonParametersLayout?.Refresh(this.ViewModel.ParameterItemCollection.Select(y => y.Model));
			})
			.DisposeWith(disposables);
			this.OneWayBind(this.ViewModel, x => x.IsLayoutParametersVisible, x => x.buttonParameters.Visibility, BooleanToViewStatesTypeConverter.Default)
							.DisposeWith(disposables);

			// Two-way binding: edits in the field flow back into Notes, and changes to Notes
			// update the field.
			this.Bind(this.ViewModel, x => x.Notes, x => x.editTextNotes.Text)
				.DisposeWith(disposables);

			this.OneWayBind(this.ViewModel, x => x.IsLayoutIdleTimeVisible, x => x.layoutIdleTime.Visibility, BooleanToViewStatesTypeConverter.Default)
				.DisposeWith(disposables);
			this.Bind(this.ViewModel, x => x.IdleTimeText, x => x.editTextIdleTime.Text)
				.DisposeWith(disposables);
			// These buttons only invoke commands. The text field is not touched here and shows
			// only what IdleTimeText holds.
			this.BindCommand(this.ViewModel, x => x.ButtonIdleTimeDownClickedCommand, x => x.buttonIdleTimeDown)
				.DisposeWith(disposables);
			this.BindCommand(this.ViewModel, x => x.ButtonIdleTimeUpClickedCommand, x => x.buttonIdleTimeUp)
				.DisposeWith(disposables);
		}

		protected override void onViewModelChanged()
		{
			base.onViewModelChanged();

			// Keeps the shared result handling in step with the new view model.
			this.DefaultViewForResultOnViewModelChanged();
		}

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			// Inflates the shared confirm menu and tints its items to fit the toolbar.
			MenuInflater.Inflate(ua.com.calvevia.client.Resource.Menu.Confirm, menu);

			ua.com.calvevia.online.ui.Utilities.ColorizeToolbarMenu(this, menu);

			return base.OnCreateOptionsMenu(menu);
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			int itemId = item.ItemId;

			if (itemId == Resource.Id.action_confirm)
			{
				// Without a view model there is no confirm command to run, so confirming behaves
				// like going back.
				if (ViewModel == null)
				{
					OnBackPressedLocal();
				}
				else
				{
					// In ReactiveUI, Execute returns a cold observable, so Subscribe is what
					// actually runs the command. Returning true marks the item as handled.
					ViewModel.ToolbarMenuConfirmClickedCommand.Execute().Subscribe();
				}

				return true;
			}

			return base.OnOptionsItemSelected(item);
		}

		public void SetWindowResult(bool isSuccess, int? result = default)
		{
			this.DefaultViewForResultSetWindowResult(isSuccess, result, ref isResultSet);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Runs after the base teardown with isSuccess false, so closing the screen still
			// reports an unsuccessful result. The isResultSet flag goes along with the call.
			SetWindowResult(false);
		}
	}
}
