/*
 * Dialog that lists order parameters as a multiple-choice list, pre-checking those given as an int
 * array argument. A click on a toolbar menu item collects the checked parameters, dismisses the
 * dialog and then raises Confirmed with that set.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

using CalveVia.Online;
using Utilities = ua.com.calvevia.online.Utilities;

namespace ua.com.calvevia.online.ui
{
    public class OrderParameterDialog : BaseDialog
    {
        public const String TAG = "order_parameter_dialog";
        public const int REQUEST_CODE = 20;

        /// <summary>
        /// OrderOptionsActivity writes this same "parameter_set" key as a literal.
        /// </summary>
        public const String ARGUMENT_PARAMETER_SET = "parameter_set";

        public event EventHandler<OrderParameterDialogEventArgs> Confirmed;

        private ListView listView;
        private OrderParameterAdapter listViewAdapter;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View ret = OnCreateInflate(inflater, container, Resource.Layout.order_parameters_dialog);

            ToolbarLogo = Utilities.ColorizeToolbarLogo(Utilities.GetContext(inflater.Context), Resource.Drawable.order_parameter);
            ToolbarTitle = Resources.GetString(Resource.String.title_order_parameter);
            ToolbarSubtitle = Resources.GetString(Resource.String.subtitle_order_parameter);

            if (Toolbar != null)
            {
                Toolbar.InflateMenu(Resource.Menu.navigation);
                Utilities.ColorizeToolbarMenu(Utilities.GetContext(inflater.Context), Toolbar.Menu);
            
                Toolbar.MenuItemClick += OnMenuItemClick;
            }

            listView = ret.FindViewById<ListView>(Android.Resource.Id.List);
            if (listView != null)
            {
                // ps stays null when the argument is missing or the array is empty, and then the
                // adapter starts with every row unchecked.
                OrderParameterSet ps = null;

                Bundle arguments = Arguments;
                if (arguments != null && arguments.ContainsKey(ARGUMENT_PARAMETER_SET))
                {
                    int[] ints = arguments.GetIntArray(ARGUMENT_PARAMETER_SET);
                    if (ints != null)
                    {
                        foreach (int i in ints)
                        {
                            if (ps == null)
                                ps = new OrderParameterSet();

                            // Each int is cast back to OrderParameter without a check that it
                            // names a defined member.
                            ps.Add((OrderParameter)i);
                        }
                    }
                }

                listViewAdapter = new OrderParameterAdapter(Utilities.GetContext(inflater.Context), listView, ps);
                // Multiple choice mode is what lets the adapter read checked item ids in
                // FillParameterSet.
                listView.ChoiceMode = ChoiceMode.Multiple;
                listView.Adapter = listViewAdapter;
            }

            return ret;
        }

        /// <summary>
        /// Any menu item click confirms; the item id is not checked. ps is null when the adapter is
        /// missing or nothing was checked on a null set.
        /// </summary>
        public void OnMenuItemClick(object sender, Android.Support.V7.Widget.Toolbar.MenuItemClickEventArgs args)
        {
            OrderParameterSet ps = null;
            if (listViewAdapter != null)
                listViewAdapter.FillParameterSet(ref ps);
            
            Dismiss();
            if (Confirmed != null)
                Confirmed(this, new OrderParameterDialogEventArgs(ps));
        }
    }

    public class OrderParameterDialogEventArgs : EventArgs
    {
        /// <summary>
        /// The set handed over on confirm; it may be null.
        /// </summary>
        private OrderParameterSet _set;

        public OrderParameterDialogEventArgs(OrderParameterSet set)
        {
            _set = set;
        }

        public OrderParameterSet ParameterSet { get { return _set; } }
    }
}
