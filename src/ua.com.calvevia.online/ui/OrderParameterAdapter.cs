/*
 * Adapter for a multiple-choice ListView that shows each parameter in
 * App.Current.OrderApi.AvailableParameters as a row with an icon and a name. A row's id, and its
 * item as a Java Integer, are the parameter's int value. Because the ids are stable, the
 * ListView's checked ids map straight back to parameters in FillParameterSet. Starting checks come
 * from the constructor's set and are applied in GetView, once per parameter, until
 * NotifyDataSetChanged saves the current checks and starts over.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;

using Javax;
using Java.Lang;

using Utilities = ua.com.calvevia.online.Utilities;
using OrderApi = CalveVia.Online.OrderApi;
using CalveVia.Online;

namespace ua.com.calvevia.online.ui
{
    public class OrderParameterAdapter : ArrayAdapter
    {
        private Context _context;
        /// <summary>
        /// states is the set of checks to apply to rows. initialStatesSet lists the parameters
        /// whose row already got its check, so rebinding a row later does not undo what the user
        /// ticked.
        /// </summary>
        private OrderParameterSet initialStatesSet, states;
        private ListView _parentListView;

        public OrderParameterAdapter(Context context, ListView parent, OrderParameterSet set) : base(context, Android.Resource.Layout.SimpleListItemActivated1)
        {
            _context = context;
            _parentListView = parent;
            // A null or empty set leaves states null, so every row starts unchecked.
            if (set != null && set.Any())
            {
                states = new OrderParameterSet();
                states.UnionWith(set);
            }
        }

        public override long GetItemId(int position)
        {
            OrderParameter? parameter = this[position];
            // The id is the parameter's int value; a position out of range falls back to the base
            // id.
            return parameter.HasValue ? (int)parameter.Value : base.GetItemId(position);
        }

        public override int GetPosition(Java.Lang.Object item)
        {
            // Maps an Integer back to its index in AvailableParameters; any other object, or a
            // value not in the list, goes to the base method.
            Integer iteminteger = item as Integer;
            if (iteminteger != null)
            {
                int index = 0;
                foreach (OrderParameter parameter in App.Current.OrderApi.AvailableParameters)
                {
                    if (iteminteger.IntValue() == (int)parameter)
                        return index;

                    index++;
                }
            }

            return base.GetPosition(item);
        }

        public override Java.Lang.Object GetItem(int position)
        {
            OrderParameter? parameter = this[position];
            return parameter.HasValue ? new Integer((int)parameter.Value) : base.GetItem(position);
        }

        private OrderParameter? this[int position]
        {
            get
            {
                // Returns null for a position below zero or at or past Count; otherwise it is the
                // element at that index of AvailableParameters.
                return position >= 0 && Count > position ? App.Current.OrderApi.AvailableParameters.ElementAt(position) : (OrderParameter?)null;
            }
        }

        public override bool HasStableIds
        {
            get
            {
                // ListView returns checked item ids only when the adapter reports stable ids, and
                // FillParameterSet depends on those ids.
                return true;
            }
        }

        public override int Count
        {
            get
            {
                return App.Current.OrderApi.AvailableParameters.Count();
            }
        }

        public static int GetImageResourceId(OrderParameter? key)
        {
            if (key.HasValue)
            {
                switch (key.Value)
                {
                    case OrderParameter.Conditioner:
                        return Resource.Drawable.parameter_air_conditioner;
                    case OrderParameter.Baggage:
                        return Resource.Drawable.order_parameter_baggage;
                    case OrderParameter.Animal:
                        return Resource.Drawable.order_parameter_animal;
                    case OrderParameter.Check:
                        return Resource.Drawable.order_parameter_check;
                    case OrderParameter.Courier:
                        return Resource.Drawable.parameter_courier;
                    case OrderParameter.Terminal:
                        return Resource.Drawable.payment_cash;
                }
            }

            // Reached for null and for any parameter without a case here; GetView then clears the
            // icon.
            return 0;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View ret = convertView;
            if (ret == null)
            {
                // Inflation needs an Activity: the adapter's context is tried first, then the
                // parent's, then Utilities.Activity. The row is inflated without a parent.
                Activity activity = Utilities.GetActivity(_context);
                if (activity == null)
                {
                    activity = parent != null ? Utilities.GetActivity(parent.Context) : null;
                    if (activity == null)
                        activity = Utilities.Activity;
                }

                if (activity != null)
                    ret = activity.LayoutInflater.Inflate(Resource.Layout.simple_list_item_multiple_choice_imageview, null);
            }

            OrderParameter? _orderParameter = this[position];
            if (_orderParameter.HasValue)
            {
                // The row may itself be the ImageView or TextView; otherwise the children with the
                // platform Icon and Text1 ids are used.
                ImageView icon = ret as ImageView;
                if (icon == null)
                    icon = ret.FindViewById<ImageView>(Android.Resource.Id.Icon);

                int iconResourceId = GetImageResourceId(_orderParameter);
                if (iconResourceId != 0)
                {
                    if (icon != null)
                        icon.SetImageResource(iconResourceId);
                }
                else
                {
                    if (icon != null)
                        icon.SetImageDrawable(null);
                }

                TextView text = ret as TextView;
                if (text == null)
                    text = ret.FindViewById<TextView>(Android.Resource.Id.Text1);

                if (text != null)
                    text.Text = OrderParameterHelper.GetDisplayName(_orderParameter.Value);

                // The check from states is applied only the first time a parameter's row is bound,
                // and the parameter is then marked as done.
                if (initialStatesSet == null || !initialStatesSet.Contains(_orderParameter.Value))
                {
                    _parentListView.SetItemChecked(position, states != null && states.Contains(_orderParameter.Value));
                    if (initialStatesSet == null)
                        initialStatesSet = new OrderParameterSet();

                    initialStatesSet.Add(_orderParameter.Value);
                }
            }

            return ret;
        }

        /// <summary>
        /// Clears the given set, if there is one, then adds each available parameter whose int
        /// value is among the checked ids, in AvailableParameters order. A set that is null stays
        /// null when nothing is checked. For example, checked ids {3} add only the parameter whose
        /// value is 3.
        /// </summary>
        public void FillParameterSet(ref OrderParameterSet set)
        {
            if (set != null)
                set.Clear();

            long[] ids = _parentListView.GetCheckedItemIds();
            foreach (OrderParameter parameter in App.Current.OrderApi.AvailableParameters)
            {
                if (ids != null && ids.Contains((int)parameter))
                {
                    if (set == null)
                        set = new OrderParameterSet();

                    set.Add(parameter);
                }
            }
        }

        public override void NotifyDataSetChanged()
        {
            // Saves the current checks into states and forgets which rows were done, so rebound
            // rows show the saved checks.
            FillParameterSet(ref states);
            if (initialStatesSet != null)
                initialStatesSet.Clear();

            base.NotifyDataSetChanged();
        }
    }
}
