/*
 * Converts between bool and Android ViewStates in both directions for ReactiveUI bindings: true
 * maps to Visible and false maps to Gone, or to Invisible for the UseInvisible instance, while
 * converting back treats only Visible as true.
 */
using System;
using Android.Views;
using ReactiveUI;

namespace CalveVia.Client.Views
{
    public class BooleanToViewStatesTypeConverter : IBindingTypeConverter
    {
        /// <summary>
        /// Each access returns a new instance.
        /// </summary>
        public static BooleanToViewStatesTypeConverter Default
        {
            get => new BooleanToViewStatesTypeConverter();
        }

        public static BooleanToViewStatesTypeConverter UseInvisible
        {
            get => new BooleanToViewStatesTypeConverter() { _UseInvisible = true };
        }

        private bool _UseInvisible { get; set; }

        /// <summary>
        /// Claims affinity 10 for bool to ViewStates and the reverse, and 0 otherwise, so other
        /// converters handle any other pair.
        /// </summary>
        public int GetAffinityForObjects(Type fromType, Type toType)
        {
            if (fromType == typeof(Boolean) && toType == typeof(ViewStates))
                return 10;
            if (fromType == typeof(ViewStates) && toType == typeof(Boolean))
                return 10;

            return 0;
        }

        public bool TryConvert(object from, Type toType, object conversionHint, out object result)
        {
            // Any target other than ViewStates is treated as bool, since these are the only two
            // pairs the affinity check claims.
            if (toType == typeof(ViewStates))
            {
                result = ((Boolean)from == true) ? ViewStates.Visible : (_UseInvisible ? ViewStates.Invisible : ViewStates.Gone);
                return true;
            }
            else
            {
                result = ((ViewStates)from == ViewStates.Visible);
                return true;
            }
        }
    }
}
