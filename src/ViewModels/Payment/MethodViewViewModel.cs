/*
 * Payment method window that reports through Result: a back press not consumed by the base class,
 * or closing the window, pushes a tuple of true and no value.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace CalveVia.Client.ViewModels.Payment
{
    public class MethodViewViewModel : MethodWindowViewModel, IViewForResultViewModel<int?>
    {
        protected readonly Subject<ValueTuple<bool, int?>> _result = new Subject<ValueTuple<bool, int?>>();
        public IObservable<ValueTuple<bool, int?>> Result => _result.AsObservable();

        public override bool UseBaseBackButtonProcessing => true;

        public MethodViewViewModel()
        {
            ToolbarLogoResource = CalveVia.Client.Resource.Drawable.mobile_auto_toolbar_payment_icon;
            ToolbarTitle = App.Current.TranslateEngine.GetString("Payment method", null);
            IsToolbarBackButtonVisible = true;
        }

        /// <summary>
        /// MethodWindowViewModel's implementation returns false, so each call pushes the tuple and
        /// returns false.
        /// </summary>
        public override bool ProcessBackButtonPress()
        {
            if (base.ProcessBackButtonPress())
                return true;

            _result.OnNext(new ValueTuple<bool, int?>(true, null));
            return false;
        }

        public override void OnWindowClosed()
        {
            base.OnWindowClosed();

            ProcessBackButtonPress();
        }
    }
}
