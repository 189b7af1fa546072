/*
 * Shows payment methods in a RecyclerView bound to a MethodWindowViewModel, with a button that
 * runs the view model's add-card command. The adapter is built once both the inflated view and the
 * view model exist, whichever comes last. Each row holder binds its text, icon, favourite marker
 * and favourite command to a MethodViewModel. Outside the dialog variant, card rows can be swiped
 * either way to delete, with a red strip and delete icon drawn underneath. Static helpers set
 * method icons and move the view's tint list in and out of a view tag.
 */
using System;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Support.Graphics.Drawable;
using Android.Support.V4.Graphics.Drawable;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Support.V7.Widget.Helper;
using Android.Views;
using Android.Widget;
using CalveVia.Client.Models.Payment;
using CalveVia.Client.ViewModels.Payment;
using CalveVia.Client.Views;
using DynamicData.Binding;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables;

namespace ua.com.calvevia.online.ui.Payment
{
	public class MethodFragment : BaseFragment<MethodWindowViewModel>
	{
		private RecyclerView recyclerView;
		private ItemAdapter recyclerViewAdapter;

		private View buttonAddCard;

		protected override int InflateResourceId => Resource.Layout.recycler_view_payment_methods;

		protected override void OnAfterInflate(LayoutInflater inflater, View view)
		{
			base.OnAfterInflate(inflater, view);

			recyclerView = view.FindViewById<RecyclerView>(Android.Resource.Id.List);
			buttonAddCard = view.FindViewById(Resource.Id.buttonAddCard);

			setRecyclerViewAdapter();
		}

		private void setRecyclerViewAdapter()
		{
			// Called from both OnAfterInflate and onViewModelChanged, so this guard lets setup run
			// once, only after the view model and list both exist, in either order.
			if (ViewModel == null || recyclerView == null || recyclerViewAdapter != null)
				return;

			recyclerViewAdapter = new ItemAdapter(ViewModel);

			recyclerView.HasFixedSize = true;
			RecyclerView.LayoutManager layoutManager = new LinearLayoutManager(Context);
			recyclerView.SetLayoutManager(layoutManager);
			recyclerView.SetAdapter(recyclerViewAdapter);

			// The dialog variant gets no swipe-to-delete.
			if (!(ViewModel is MethodDialogViewModel))
			{
				ItemCallback itemCallback = new ItemCallback(this);
				ItemTouchHelper itemTouchHelper = new ItemTouchHelper(itemCallback);
				itemTouchHelper.AttachToRecyclerView(recyclerView);
			}
		}

		protected override void onViewModelChanged()
		{
			base.onViewModelChanged();

			if (ViewModel is MethodDialogViewModel && recyclerView != null)
			{
				// Converts 300 dp to pixels by multiplying before dividing, so integer division
				// doesn't lose the scale: at 480 dpi, 300 * 480 / 160 = 900 px.
				recyclerView.SetMinimumHeight(300 * (int)Resources.DisplayMetrics.DensityDpi / 160);
			}

			setRecyclerViewAdapter();
		}

		protected override void OnWhenActivated(CompositeDisposable disposables)
		{
			base.OnWhenActivated(disposables);
			this.BindCommand(ViewModel, x => x.ButtonAddCardClickedCommand, x => x.buttonAddCard).DisposeWith(disposables);
		}

		/// <summary>
		/// Fills an icon and label for a Method using MethodViewModel's static lookups; a null
		/// label is skipped, and a null icon view is ignored by SetImageViewResource.
		/// </summary>
		public static void UpdateCostContent(Android.Content.Context context, ImageView imageView, TextView textView, Method paymentMethod, bool useOnlyStandard = false)
		{
			setImageViewImage(imageView, paymentMethod, useOnlyStandard);

			if (textView != null)
			{
				textView.Text = MethodViewModel.GetText(paymentMethod, useOnlyStandard);
				textView.Invalidate();
			}
		}

		private static void setImageViewImage(ImageView view, Method paymentMethod, bool useOnlyStandard = false)
		{
			var imageResource = MethodViewModel.GetImageResource(paymentMethod, useOnlyStandard, out bool isStandard);
			SetImageViewResource(view, imageResource, isStandard);
		}

		/// <summary>
		/// Standard images keep the view's tint, other images are drawn untinted. Switching to a
		/// non-standard image stores the current tint list in a view tag and clears it. Switching
		/// back restores the stored list only if no tint is set. The tag is not cleared, so later
		/// switches reuse it.
		/// </summary>
		public static void SetImageViewResource(ImageView view, int resourceId, bool isStandard)
		{
			if (view == null)
				return;

			var tintList = ImageViewCompat.GetImageTintList(view);

			if (isStandard)
			{
				if (tintList == null)
				{
					tintList = (view.GetTag(Resource.Id.createdByMethodViewModel) as Android.Content.Res.ColorStateList);

					if (tintList != null)
					{
						ImageViewCompat.SetImageTintList(view, tintList);
					}
				}
			}
			else if (tintList != null)
			{
				view.SetTag(Resource.Id.createdByMethodViewModel, tintList);
				ImageViewCompat.SetImageTintList(view, null);
			}

			view.SetImageResource(resourceId);
		}

		private class ItemAdapter : BaseSelectableRecyclerViewAdapter<MethodWindowViewModel, MethodViewModel, ItemViewHolder>
		{
			/// <summary>
			/// Rows follow ItemCollection as a change set, and SelectedItem is the selection the
			/// base adapter tracks.
			/// </summary>
			public ItemAdapter(MethodWindowViewModel viewModel) : base(viewModel.ItemCollection.ToObservableChangeSet(), viewModel, x => x.SelectedItem) { }


			protected override int InflateResourceId => Resource.Layout.recycler_view_item_payment_method;

			protected override RecyclerView.ViewHolder OnCreateViewHolder(View view)
			{
				return new ItemViewHolder(this, view);
			}
		}

		private class ItemViewHolder : BaseSelectableRecyclerViewViewHolder<ItemAdapter, MethodWindowViewModel, MethodViewModel>
		{
			public ItemViewHolder(ItemAdapter adapter, View view) : base(adapter, view)
			{
			}

			private ImageView ImageView { get; set; }

			private TextView TextView { get; set; }

			private View LayoutFavourite { get; set; }

			private ImageView ImageViewFavourite { get; set; }

			protected override void OnCreateView(View view)
			{
				ImageView = view.FindViewById<ImageView>(Android.Resource.Id.Icon1);
				TextView = view.FindViewById<TextView>(Android.Resource.Id.Text1);
				LayoutFavourite = view.FindViewById<View>(Resource.Id.layoutFavourite);
				ImageViewFavourite = LayoutFavourite?.FindViewById<ImageView>(Android.Resource.Id.Icon2);
			}

			protected override void onViewModelChanged()
			{
				base.onViewModelChanged();

				// Each binding is added to BindingDisposable, which the base holder owns, so
				// bindings for one view model can be dropped together.
				this
					.OneWayBind(ViewModel, x => x.Text, x => x.TextView.Text)
					.DisposeWith(BindingDisposable);

				// The resource and the standard flag are combined into one value, so the tint
				// decision and the image are always applied together.
				ViewModel
					.WhenAnyValue(x => x.ImageResource, x => x.IsStandardImageResource, (imageResource, isStandard) => (imageResource, isStandard))
					.Subscribe(x => MethodFragment.SetImageViewResource(ImageView, x.imageResource, x.isStandard))
					.DisposeWith(BindingDisposable);

				this
					.OneWayBind(ViewModel, x => x.IsLayoutFavouriteVisible, x => x.LayoutFavourite.Visibility, BooleanToViewStatesTypeConverter.Default)
					.DisposeWith(BindingDisposable);

				// ImageViewFavourite is null when the row has no layoutFavourite, hence the
				// null-conditional call.
				ViewModel
					.WhenAnyValue(x => x.FavouriteImageResource)
					.Subscribe(x => ImageViewFavourite?.SetImageResource(x))
					.DisposeWith(BindingDisposable);

				this
					.BindCommand(ViewModel, x => x.ButtonFavouriteClickedCommand, x => x.ImageViewFavourite)
					.DisposeWith(BindingDisposable);
			}
		}

		private class ItemCallback : ItemTouchHelper.SimpleCallback
		{
			private Drawable iconDrawable;
			private readonly MethodFragment _fragment;
			private Paint p = new Paint();

			/// <summary>
			/// No drag directions (0); swiping is allowed left and right.
			/// </summary>
			public ItemCallback(MethodFragment fragment) : base(0, ItemTouchHelper.Left | ItemTouchHelper.Right)
			{
				_fragment = fragment;
			}

			/// <summary>
			/// Only rows whose model is a card can be swiped. Any other row, or a holder without a
			/// view model, returns 0 and cannot be swiped.
			/// </summary>
			public override int GetSwipeDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
			{
				if (viewHolder == null)
					return 0;

				var itemViewModel = (viewHolder as ItemViewHolder)?.ViewModel;
				var method = itemViewModel?.Model;

				if (method == null || method.Mode != MethodEnum.Card)
					return 0;

				return base.GetSwipeDirs(recyclerView, viewHolder);
			}

			public override void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction)
			{
				if (viewHolder == null)
					return;

				var itemViewModel = (viewHolder as ItemViewHolder)?.ViewModel;
				if (itemViewModel == null)
					return;

				// The swiped row's view model is passed to the fragment's view model to delete.
				_fragment?.ViewModel?.OnItemDeleted(itemViewModel);
			}

			/// <summary>
			/// Dragging is disabled, so a move is never accepted.
			/// </summary>
			public override bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target) => false;

			public override void OnChildDraw(Canvas c, RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, float dX, float dY, int actionState, bool isCurrentlyActive)
			{
				if (actionState == ItemTouchHelper.ActionStateSwipe)
				{
					if (dX == 0)
						return;

					// A negative dX means the row slides left, so the strip it uncovers is on the
					// right edge. A positive dX uncovers a strip from 0 to dX.
					bool isRight = dX < 0;

					var itemView = viewHolder.ItemView;
					p.Color = Color.Red;
					RectF background = new RectF(isRight ? itemView.Right + dX : 0, itemView.Top,
						isRight ? itemView.Right : dX, itemView.Bottom);
					c.DrawRect(background, p);

					// The icon is drawn only once the swipe passes 10 px.
					if (Math.Abs(dX) > 10)
					{
						// Built lazily once; wrapping and Mutate keep the white tint from changing
						// other users of ic_delete.
						if (iconDrawable == null)
						{
							var vectorDrawable = VectorDrawableCompat.Create(PlatformUtilities.GetContext(recyclerView.Context, 0).Resources, Resource.Drawable.ic_delete, null);
							iconDrawable = DrawableCompat.Wrap(vectorDrawable);
							iconDrawable = iconDrawable.Mutate();
							DrawableCompat.SetTint(iconDrawable, (int)Color.White);
						}

						// The square icon is the row height minus 10, inset 5 px. For a 110 px row
						// the icon is 100 px and is filled at |dX| >= 110. At dX = -60 on the
						// right, icoPos = Right - 55, so it slides in with the row. At dX = -200
						// it stays at Right - 105. On the left it stays at x = 5.
						int iconSize = itemView.Height - 10;
						bool isFilled = Math.Abs(dX) >= iconSize + 10;
						var icoPos = isRight ? itemView.Right + (isFilled ? -iconSize - 5 : (int)dX + 5) : 5;
						iconDrawable.SetBounds(icoPos, itemView.Top + 5, icoPos + iconSize, itemView.Bottom - 5);

						iconDrawable.Draw(c);
					}
				}

				// The base call still runs, moving the row by dX over the drawn strip.
				base.OnChildDraw(c, recyclerView, viewHolder, dX, dY, actionState, isCurrentlyActive);
			}
		}
	}
}
