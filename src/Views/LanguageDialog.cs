/*
 * Shows a dialog that lists languages in a RecyclerView and yields a string result through
 * BaseDialogForResult. The adapter is created only once both the inflated list and the view model
 * exist, whichever comes last, because setRecyclerViewAdapter bails out until then and is called
 * from both places. Rows are LanguageViewModel items whose selection follows the dialog view
 * model's SelectedItem; each row hides its icon if it has one and binds a single text view to
 * Text.
 */
using System.Reactive.Disposables;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using CalveVia.Client.ViewModels;
using DynamicData.Binding;
using ReactiveUI;
using RecyclerView = Android.Support.V7.Widget.RecyclerView;

namespace CalveVia.Client.Views
{
    public partial class LanguageDialog: BaseDialogForResult<LanguageDialogViewModel, string>
    {
        public const string TAG = "langauge_dialog";

        RecyclerView recyclerView;
        ItemAdapter recyclerViewAdapter;

        protected override string Tag => TAG;
        protected override int InflateResourceId => Resource.Layout.dialog_list;

        protected override void OnAfterInflate(LayoutInflater inflater, View view)
        {
            base.OnAfterInflate(inflater, view);
            recyclerView = view.FindViewById<RecyclerView>(Android.Resource.Id.List);

            setRecyclerViewAdapter();
        }

        public LanguageDialog(LanguageDialogViewModel viewModel):
            base(viewModel)
        {
        }

        void setRecyclerViewAdapter()
        {
            // This guard makes repeated calls harmless, and it means the adapter is created at
            // most once per dialog instance.
            if (ViewModel == null || recyclerView == null || recyclerViewAdapter != null)
                return;

            recyclerViewAdapter = new ItemAdapter(ViewModel);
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

        private partial class ItemAdapter : BaseSelectableRecyclerViewAdapter<LanguageDialogViewModel, LanguageViewModel, ItemViewHolder>
        {
            /// <summary>
            /// Hands the base adapter ItemCollection as a DynamicData change set, plus SelectedItem
            /// as the selection property of the dialog view model.
            /// </summary>
            public ItemAdapter(LanguageDialogViewModel viewModel) : base(viewModel.ItemCollection.ToObservableChangeSet(), viewModel, x => x.SelectedItem) { }


            protected override int InflateResourceId => Resource.Layout.list_item_language;

            protected override RecyclerView.ViewHolder OnCreateViewHolder(View view)
            {
                return new ItemViewHolder(this, view);
            }
        }

        private class ItemViewHolder : BaseSelectableRecyclerViewViewHolder<ItemAdapter, LanguageDialogViewModel, LanguageViewModel>
        {
            TextView textView { get; set; }


            public ItemViewHolder(ItemAdapter adapter, View view) : base(adapter, view)
            {
            }

            protected override void OnCreateView(View view)
            {
                // The row view itself may be the ImageView; otherwise the icon is looked up by id,
                // and a row layout without one is accepted.
                var imageView = view as ImageView ?? view.FindViewById<ImageView>(Android.Resource.Id.Icon);
                if (imageView != null)
                {
                    imageView.Visibility = ViewStates.Gone;
                }

                textView = view.FindViewById<TextView>(Android.Resource.Id.Text1);
            }

            /// <summary>
            /// After the base handling, adds the Text binding to BindingDisposable each time a new
            /// LanguageViewModel is assigned to this holder.
            /// </summary>
            protected override void onViewModelChanged()
            {
                base.onViewModelChanged();

                this.OneWayBind(ViewModel, x => x.Text, x => x.textView.Text).
                    DisposeWith(BindingDisposable);
            }
        }
    }
}
