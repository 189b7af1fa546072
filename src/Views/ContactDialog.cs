/*
 * Shows a dialog that lists the view model's contacts in a RecyclerView and yields a
 * Models.Contact result through BaseDialogForResult. The adapter needs both the inflated list and
 * the view model, so setRecyclerViewAdapter is called after inflation and again on each view model
 * change, and it bails out until both exist. Each row hides its icon and binds primary text,
 * secondary text and the secondary line's visibility to a ContactViewModel, while selection
 * follows the dialog view model's SelectedItem.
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
    public partial class ContactDialog: BaseDialogForResult<ContactDialogViewModel, Models.Contact>
    {
        public const string TAG = "contact_dialog";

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

        public ContactDialog(ContactDialogViewModel viewModel):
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

        private partial class ItemAdapter : BaseSelectableRecyclerViewAdapter<ContactDialogViewModel, ContactViewModel, ItemViewHolder>
        {
            /// <summary>
            /// Hands the base adapter ItemCollection as a DynamicData change set, plus SelectedItem
            /// as the selection property of the dialog view model.
            /// </summary>
            public ItemAdapter(ContactDialogViewModel viewModel) : base(viewModel.ItemCollection.ToObservableChangeSet(), viewModel, x => x.SelectedItem) { }


            protected override int InflateResourceId => Resource.Layout.recycler_view_item_contact;

            protected override RecyclerView.ViewHolder OnCreateViewHolder(View view)
            {
                return new ItemViewHolder(this, view);
            }
        }

        private class ItemViewHolder: BaseSelectableRecyclerViewViewHolder<ItemAdapter, ContactDialogViewModel, ContactViewModel>
        {
            TextView textViewPrimary { get; set; }
            TextView textViewSecondary { get; set; }


            public ItemViewHolder(ItemAdapter adapter, View view) : base(adapter, view)
            {
            }

            protected override void OnCreateView(View view)
            {
                // The shared row layout has an icon that contact rows do not use, so it is hidden.
                ua.com.calvevia.online.ui.Utilities.SetViewVisible(view.FindViewById(Android.Resource.Id.Icon), false, true);

                textViewPrimary = view.FindViewById<TextView>(Android.Resource.Id.Text1);
                textViewSecondary = view.FindViewById<TextView>(Android.Resource.Id.Text2);
            }

            /// <summary>
            /// Bindings are added to BindingDisposable each time a new contact is assigned;
            /// IsSecondaryTextVisible goes through the Default converter, so false collapses the
            /// secondary line to Gone rather than leaving an empty gap.
            /// </summary>
            protected override void onViewModelChanged()
            {
                base.onViewModelChanged();

                this.OneWayBind(ViewModel, x => x.PrimaryText, x => x.textViewPrimary.Text).
                    DisposeWith(BindingDisposable);

                this.OneWayBind(ViewModel, x => x.IsSecondaryTextVisible, x => x.textViewSecondary.Visibility, BooleanToViewStatesTypeConverter.Default).
                    DisposeWith(BindingDisposable);

                this.OneWayBind(ViewModel, x => x.SecondaryText, x => x.textViewSecondary.Text).
                    DisposeWith(BindingDisposable);

            }
        }
    }
}
