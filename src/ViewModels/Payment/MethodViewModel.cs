/*
 * Wraps one payment method model for a list row and derives its text, icon and favourite state
 * from it through ReactiveUI observables. Text and the icon pair are recomputed whenever Model
 * changes, and card icons come from matching the card number's leading digits against a static
 * table of patterns. IsFavourite starts from the model's IsDefault flag and each later change is
 * written back. The favourite button either marks the item itself or hands the click to the parent
 * collection, and equality follows the wrapped model.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using Android.OS;
using CalveVia.Client.Models.Payment;
using ReactiveUI;

namespace CalveVia.Client.ViewModels.Payment
{
    public class MethodViewModel : ViewModelCollectionItem<Method>
    {
        /// <summary>
        /// Brands told apart by a card number's prefix; each maps to its own drawable in
        /// GetImageResource.
        /// </summary>
        private enum CardBrand
        {
            Visa,
            VisaElectron,
            MasterCard,
            Maestro,
            AmericanExpress,
            DinersClub,
            Discover,
            JCB,
            UnionPay
        }

        /// <summary>
        /// Pairs each brand with a regular expression over the leading digits. Patterns overlap: a
        /// number starting 4508 matches both the Visa Electron and the Visa entry, so getCardBrand
        /// returns whichever it reaches first.
        /// </summary>
        private static readonly Dictionary<CardBrand, string> cardBrandDetectMap;

        private bool _isFavourite;
        public bool IsFavourite
        {
            get => _isFavourite;
            set => this.RaiseAndSetIfChanged(ref _isFavourite, value);
        }

        /// <summary>
        /// When true, cards skip brand detection and get the generic card icon; Text is unaffected,
        /// as it is always computed with false.
        /// </summary>
        private bool _useOnlyStandardImageResource;

        /// <summary>
        /// Falls back to true when there is no parent collection or it has no owner; read directly,
        /// with no change notification.
        /// </summary>
        public bool IsLayoutFavouriteVisible => _parentCollection?.Owner?.IsLayoutFavouriteVisible ?? true;

        private readonly ObservableAsPropertyHelper<bool> _isStandardImageResource;
        public bool IsStandardImageResource => _isStandardImageResource.Value;

        private readonly ObservableAsPropertyHelper<int> _imageResource;
        public int ImageResource => _imageResource.Value;

        private readonly ObservableAsPropertyHelper<string> _text;
        public string Text => _text.Value;

        private readonly ObservableAsPropertyHelper<int> _favouriteImageResource;
        public int FavouriteImageResource => _favouriteImageResource.Value;

        public ReactiveCommand<Unit, Unit> ButtonFavouriteClickedCommand { get; }

        private MethodCollectionViewModel _parentCollection;

        public MethodViewModel(Method model, MethodCollectionViewModel parentCollection = null, bool useOnlyStandardImageResource = false)
            : base(model)
        {
            _parentCollection = parentCollection;
            _useOnlyStandardImageResource = useOnlyStandardImageResource;
            var modelObservable = this.WhenAnyValue(x => x.Model);
            modelObservable
                .Select(x => GetText(x, false))
                .ToProperty(this, x => x.Text, out _text);

            // Each of the two subscriptions below runs this selector on its own, so
            // GetImageResource is evaluated twice per model value.
            var containingTupleObservable = modelObservable
                 .Select(x =>
                 {
                     int resource = GetImageResource(x, _useOnlyStandardImageResource, out bool isStandard);
                     return (resource, isStandard);
                 });

            containingTupleObservable
                .Select(x => x.Item2)
                .ToProperty(this, x => x.IsStandardImageResource, out _isStandardImageResource);

            containingTupleObservable
                .Select(x => x.Item1)
                .ToProperty(this, x => x.ImageResource, out _imageResource);

            // Инициализируем состояние чекбокса на основе значения по умолчанию модели
            modelObservable.Select(x => x != null && x.IsDefault)
                .Subscribe(x => IsFavourite = x);

            ButtonFavouriteClickedCommand = ReactiveCommand.Create(onButtonFavouriteClicked);

            // WhenAnyValue emits the current value on subscribe, so the first subscription below
            // at once writes the initial IsFavourite, taken from IsDefault, back to the model.
            var isFavouriteObservable = this.WhenAnyValue(x => x.IsFavourite);

            // При изменении состояния чекбокса - меняем его значение в модели
            isFavouriteObservable
                .Subscribe(x => 
                {
                    // Writes to the model captured from the constructor argument, not to whatever
                    // Model holds at the time.
                    if (model != null)
                        model.IsDefault = x;
                });

            isFavouriteObservable
                .Select(x => x ? CalveVia.Client.Resource.Drawable.mobile_auto_selected : CalveVia.Client.Resource.Drawable.mobile_auto_unselected)
                .ToProperty(this, x => x.FavouriteImageResource, out _favouriteImageResource);
        }

        /// <summary>
        /// An item that is already favourite ignores the click, so the button only turns the flag
        /// on. Without a parent the item marks itself; otherwise the collection's
        /// OnItemFavouriteClicked handles it.
        /// </summary>
        void onButtonFavouriteClicked()
        {
            if (IsFavourite)
                return;

            if (_parentCollection == null)
                IsFavourite = true;
            else
                _parentCollection?.OnItemFavouriteClicked(this);
        }

        /// <summary>
        /// Compares the given model with this item's Model through Equals.
        /// </summary>
        public override bool IsFor(Method model) => Equals(model);

        /// <summary>
        /// A view model argument is unwrapped and re-dispatched to the Method branch, so two items
        /// are equal when their models are. If the other item's Model is null, this ends in
        /// base.Equals(null) and returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var methodViewModel = obj as MethodViewModel;
            if (methodViewModel != null)
                return Equals(methodViewModel.Model);

            var methodModel = obj as CalveVia.Client.Models.Payment.Method;
            if (methodModel != null)
                return methodModel.Equals(Model);

            return base.Equals(obj);
        }

        /// <summary>
        /// Hashes the model so items equal by model share a hash; 0 when Model is null.
        /// </summary>
        public override int GetHashCode() => Model?.GetHashCode() ?? 0;

        /// <summary>
        /// Returns the first brand whose pattern matches, or null for a null, empty or unmatched
        /// number. Only leading digits are tested: 5105… is MasterCard, 6011… Discover, 36… Diners
        /// Club.
        /// </summary>
        private static CardBrand? getCardBrand(string cardNumber)
        {
            if (string.IsNullOrEmpty(cardNumber))
                return null;

            foreach (var item in cardBrandDetectMap)
                if (Regex.IsMatch(cardNumber, item.Value))
                    return item.Key;

            return null;
        }

        static MethodViewModel()
        {
            cardBrandDetectMap = new Dictionary<CardBrand, string>()
            {
                { CardBrand.VisaElectron, @"^4(?:026|17500|405|508|844|91[37]).*" },
                { CardBrand.Visa, @"^4.*" },
                { CardBrand.Maestro, @"^(?:5(?:0(?:18|20|38)|612|893)|6(?:3(?:04|90)|7(?:59|6[1-3]))|0604).*$" },
                { CardBrand.MasterCard, @"^(?:5[1-5]|222[1-9]|22[3-9]|2[3-6]|27[01]|2720).*$" },
                { CardBrand.AmericanExpress, @"^3[47].*$" },
                { CardBrand.DinersClub, @"^3(?:0[0-5]|[689]).*$" },
                { CardBrand.Discover, @"^6(?:011|5).*$" },
                { CardBrand.JCB, @"^(?:2131|1800|35).*$" },
                { CardBrand.UnionPay, @"^(?:62|88).*$" }
            };
        }

        /// <summary>
        /// A null model or any mode other than Bonus, Noncash or Card shows as cash. A card uses
        /// its own ToString text when useOnlyStandard is false and that text is non-empty, else the
        /// translated card label.
        /// </summary>
        public static string GetText(Method paymentMethod, bool useOnlyStandard)
        {
            switch (paymentMethod?.Mode ?? MethodEnum.Cash)
            {
                case MethodEnum.Bonus:
                    return App.Current.TranslateEngine.GetString("Bonuses", "Payment method");
                case MethodEnum.Noncash:
                    return App.Current.TranslateEngine.GetString("Noncash", "Payment method");
                case MethodEnum.Card:
                    if (!useOnlyStandard)
                    {
                        string text = paymentMethod.ToString();
                        if (!string.IsNullOrEmpty(text))
                            return text;
                    }
                    return App.Current.TranslateEngine.GetString("Card", "Payment method");
                default:
                    return App.Current.TranslateEngine.GetString("Cash", "Payment method");
            }
        }

        /// <summary>
        /// Follows GetText's mode handling and reports through isStandard whether a generic icon
        /// was chosen. Only a MethodCard whose number matches a brand pattern, with useOnlyStandard
        /// false, gets a brand icon and isStandard false; every other card gets the generic card
        /// icon.
        /// </summary>
        public static int GetImageResource(Method paymentMethod, bool useOnlyStandard, out bool isStandard)
        {
            switch (paymentMethod?.Mode ?? MethodEnum.Cash)
            {
                case MethodEnum.Bonus:
                    isStandard = true;
                    return CalveVia.Client.Resource.Drawable.ic_card_bonuses;
                case MethodEnum.Noncash:
                    isStandard = true;
                    return CalveVia.Client.Resource.Drawable.ic_card_bill;
                case MethodEnum.Card:
                    if (!useOnlyStandard)
                    {
                        var cardBrand = getCardBrand((paymentMethod as MethodCard)?.Number);
                        if (cardBrand.HasValue)
                        {
                            isStandard = false;
                            switch (cardBrand.Value)
                            {
                                case CardBrand.AmericanExpress: return CalveVia.Client.Resource.Drawable.ic_card_amex;
                                case CardBrand.VisaElectron: return CalveVia.Client.Resource.Drawable.ic_card_visa_electron;
                                case CardBrand.Visa: return CalveVia.Client.Resource.Drawable.ic_card_visa;
                                case CardBrand.MasterCard: return CalveVia.Client.Resource.Drawable.ic_card_master;
                                case CardBrand.Maestro: return CalveVia.Client.Resource.Drawable.ic_card_maestro;
                                case CardBrand.JCB: return CalveVia.Client.Resource.Drawable.ic_card_jcb;
                                case CardBrand.UnionPay: return CalveVia.Client.Resource.Drawable.ic_card_unionpay;
                                case CardBrand.Discover: return CalveVia.Client.Resource.Drawable.ic_card_discover;
                                case CardBrand.DinersClub: return CalveVia.Client.Resource.Drawable.ic_card_diners;
                            }
                        }
                    }
                    isStandard = true;
                    return CalveVia.Client.Resource.Drawable.ic_card_nocard;
                default:
                    isStandard = true;
                    return CalveVia.Client.Resource.Drawable.ic_card_cash;
            }
        }
    }
}
