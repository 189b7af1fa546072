/*
 * Shows a dialog that lists car types in a vertical RecyclerView and returns a CarType result
 * through its base class. Both inflation and a view model change try to build the list adapter,
 * and whichever call first finds a view model and the list view does the work. The adapter watches
 * the dialog view model's item collection as a change set and tracks selection through its
 * SelectedItem property. Each view holder binds one car type's text and image.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using CalveVia.Client.ViewModels.Order;
using DynamicData.Binding;
using ReactiveUI;

namespace CalveVia.Client.Views.Order
{
    public class CarTypeDialog : BaseDialogForResult<ViewModels.Order.CarTypeDialogViewModel, Models.Order.CarType>
    {
        public const string TAG = "cartype_dialog";

        protected override string Tag => TAG;

        protected override int InflateResourceId => Resource.Layout.cartype_dialog;

        RecyclerView recyclerView;

        ItemAdapter recyclerViewAdapter;

        protected override void OnAfterInflate(LayoutInflater inflater, View view)
        {
            base.OnAfterInflate(inflater, view);

            // The list is looked up by the platform's standard list id, so the dialog layout must
            // give its RecyclerView that id.
            recyclerView = view.FindViewById<RecyclerView>(Android.Resource.Id.List);

            setRecyclerViewAdapter();
        }

        /// <summary>
        /// 根据传入的view model进行初始化
        /// </summary>
        /// <param name="viewModel"></param>
        public CarTypeDialog(ViewModels.Order.CarTypeDialogViewModel viewModel)
            : base(viewModel)
        {
        }

        void setRecyclerViewAdapter()
        {
            // Called from both OnAfterInflate and onViewModelChanged because either may happen
            // first. It waits until a view model and the list view both exist, and the adapter
            // check stops a second call from replacing an adapter that is already attached.
            if (ViewModel == null || recyclerView == null || recyclerViewAdapter != null) return;

            recyclerViewAdapter = new ItemAdapter(ViewModel);

            // Declares that item changes never alter the RecyclerView's own size, so it can skip
            // measuring itself again on updates.
            recyclerView.HasFixedSize = true;
            RecyclerView.LayoutManager layoutManager = new LinearLayoutManager(Context);
            recyclerView.SetLayoutManager(layoutManager);

            recyclerView.SetAdapter(recyclerViewAdapter);
        }

        protected override void onViewModelChanged()
        {
            base.onViewModelChanged();

            setRecyclerViewAdapter();
        }

        class ItemAdapter : BaseSelectableRecyclerViewAdapter<
            ViewModels.Order.CarTypeDialogViewModel,
            ViewModels.Order.CarTypeViewModel,
            ItemViewHolder>
        {
            /// <summary>
            /// ItemCollection is observed as a DynamicData change set, and the SelectedItem
            /// selector lets the base adapter tie row selection to the dialog view model.
            /// </summary>
            public ItemAdapter(ViewModels.Order.CarTypeDialogViewModel viewModel) : base(viewModel.ItemCollection.ToObservableChangeSet(), viewModel, x => x.SelectedItem) { }


            protected override int InflateResourceId => Resource.Layout.cartype_list_item;

            protected override RecyclerView.ViewHolder OnCreateViewHolder(View view) => new ItemViewHolder(this, view);
        }

        class ItemViewHolder : BaseSelectableRecyclerViewViewHolder<ItemAdapter, ViewModels.Order.CarTypeDialogViewModel, ViewModels.Order.CarTypeViewModel>
        {
            public ItemViewHolder(ItemAdapter adapter, View view) : base(adapter, view)
            {
            }

            ImageView imageView { get; set; }
            TextView textView { get; set; }

            protected override void OnCreateView(View view)
            {
                // A row layout may itself be the image or text view, so the root is tried first
                // and the standard icon and text1 ids are the fallback. Either field stays null if
                // neither matches.
                imageView = view as ImageView;
                if (imageView == null)
                {
                    imageView = view.FindViewById<ImageView>(Android.Resource.Id.Icon);
                }

                textView = view as TextView;
                if (textView == null)
                {
                    textView = view.FindViewById<TextView>(Android.Resource.Id.Text1);
                }
            }

            protected override void onViewModelChanged()
            {
                base.onViewModelChanged();

                this.OneWayBind(ViewModel, x => x.Text, x => x.textView.Text)
                    .DisposeWith(BindingDisposable);

                // The image follows ImageResourceOrDefault, and the null check lets rows without
                // an icon view still show their text.
                ViewModel
                    .WhenAnyValue(x => x.ImageResourceOrDefault)
                    .Subscribe(x =>
                    {
                        imageView?.SetImageResource(x);
                    })
                    .DisposeWith(BindingDisposable);
            }
        }
    }
}
