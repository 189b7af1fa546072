/*
 * Wraps a CarType model for display in a list and derives its label and icon from it. The
 * constructor turns changes of Model into read-only reactive properties, which recompute whenever
 * Model changes. The static GetText and TryGetImageResource helpers do the mapping from the
 * model's Key and can also be called without an instance. Equality and hashing go by the wrapped
 * model, so a view model matches either another view model or a bare CarType with an equal model.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI;

using CalveVia.Client.Models;
using CalveVia.Client.Models.Order;

namespace CalveVia.Client.ViewModels.Order
{
    public class CarTypeViewModel : ViewModelCollectionItem<CarType>
    {
        public bool
            IsImageResourceDefault => _isImageResourceDefault.Value;
        
        public bool
            IsImageResourceNonDefault => _isImageResourceNonDefault.Value;

        public int?
            ImageResource => _imageResource.Value;

        public int
            ImageResourceOrDefault => _imageResourceOrDefault.Value;

        public string
            Text => _text.Value;

        private readonly ObservableAsPropertyHelper<bool>
            _isImageResourceDefault,
            _isImageResourceNonDefault;

        private readonly ObservableAsPropertyHelper<int?>
            _imageResource;

        private readonly ObservableAsPropertyHelper<int>
            _imageResourceOrDefault;

        private readonly ObservableAsPropertyHelper<string>
            _text;

        public CarTypeViewModel(CarType model)
            : base(model)
        {
            // WhenAnyValue emits the current Model at once, so every derived property gets a value
            // during construction and not only after the first change.
            var modelChanged = this
                .WhenAnyValue(x => x.Model);

            _text = modelChanged
                .Select(x => GetText(x))
                .ToProperty(this, x => x.Text);

            // This observable is cold, so each of the three ToProperty subscriptions below runs
            // TryGetImageResource again on every model change.
            var imageResource = modelChanged
                .Select(x => TryGetImageResource(x));

            _isImageResourceDefault = imageResource
                .Select(x => !x.HasValue)
                .ToProperty(this, x => x.IsImageResourceDefault);

            // This reads IsImageResourceDefault and therefore must be built after
            // _isImageResourceDefault; in the other order the property getter would hit a null
            // helper.
            _isImageResourceNonDefault = this
                .WhenAnyValue(x => x.IsImageResourceDefault)
                .Select(x => !x)
                .ToProperty(this, x => x.IsImageResourceNonDefault);

            _imageResource = imageResource
                .ToProperty(this, x => x.ImageResource);

            // With Key Minibus this yields ic_cartype_bus. With a null Key or an unmatched key the
            // resource is null, IsImageResourceDefault becomes true, and this falls back to
            // ic_local_taxi.
            _imageResourceOrDefault = imageResource
                .Select(x => GetImageResourceOrDefault(x))
                .ToProperty(this, x => x.ImageResourceOrDefault);
        }

        /// <summary>
        /// Matching goes through the CarType case of Equals, so a null Model never matches.
        /// </summary>
        public override bool IsFor(CarType model)
        {
            return Equals(model);
        }

        public override bool Equals(object obj)
        {
            switch (obj) {
                case CarTypeViewModel ctvm:
                    // Re-dispatches with the other view model's model, which lands in the CarType
                    // case, or in the default case when that model is null.
                    return Equals(ctvm.Model);
                case CarType ct:
                    return Model != null
                        && Model.Equals(ct);
                default:
                    return base.Equals(obj);
            }
        }

        /// <summary>
        /// Hashes the model alone, matching Equals; a null Model hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return Model?.GetHashCode() ?? 0;
        }

        public static string GetText(CarType carType)
        {
            if (carType == null)
                return null;
            // A model without a key is shown by its own ToString instead of a translated name.
            if (carType.Key == null)
                return carType.ToString();
            switch (carType.Key.Value)
            {
                case CarType.DefaultKey.Minivan:
                    return App.Current.TranslateEngine.GetString(
                        "Minivan", "Car type");
                case CarType.DefaultKey.Universal:
                    return App.Current.TranslateEngine.GetString(
                        "Universal", "Car type");
                case CarType.DefaultKey.Minibus:
                    return App.Current.TranslateEngine.GetString(
                        "Minibus", "Car type");
                case CarType.DefaultKey.Pickup:
                    return App.Current.TranslateEngine.GetString(
                        "Pickup", "Car type");
                case CarType.DefaultKey.PassengerBus:
                    return App.Current.TranslateEngine.GetString(
                        "Passenger bus", "Car type");
                case CarType.DefaultKey.CargoBus:
                    return App.Current.TranslateEngine.GetString(
                        "Cargo bus", "Car type");
                case CarType.DefaultKey.Econom:
                    return App.Current.TranslateEngine.GetString(
                        "Econom", "Car type");
                case CarType.DefaultKey.Standard:
                    return App.Current.TranslateEngine.GetString(
                        "Standard", "Car type");
                case CarType.DefaultKey.Premium:
                    return App.Current.TranslateEngine.GetString(
                        "Premium", "Car type");
            }
            // Keys not listed above get no text.
            return null;
        }

        private static int GetImageResourceOrDefault(int? resource)
        {
            return resource ?? Resource.Drawable.ic_local_taxi;
        }

        private static int GetImageResourceOrDefault(CarType carType)
        {
            return GetImageResourceOrDefault(TryGetImageResource(carType));
        }

        public static int? TryGetImageResource(CarType carType)
        {
            if (carType == null)
                return default;
            // Switches on the nullable Key directly, so a null key matches no case and falls
            // through to null.
            switch (carType.Key)
            {
                case CarType.DefaultKey.Standard:
                    return Resource.Drawable.ic_cartype_standard;
                case CarType.DefaultKey.Minivan:
                    return Resource.Drawable.ic_cartype_minivan;
                case CarType.DefaultKey.Universal:
                    return Resource.Drawable.ic_cartype_universal;
                case CarType.DefaultKey.Minibus:
                // Minibus and PassengerBus share the same bus icon.
                case CarType.DefaultKey.PassengerBus:
                    return Resource.Drawable.ic_cartype_bus;
                case CarType.DefaultKey.Pickup:
                    return Resource.Drawable.ic_cartype_pickup;
                case CarType.DefaultKey.CargoBus:
                    return Resource.Drawable.ic_cartype_cargobus;
                case CarType.DefaultKey.Econom:
                    return Resource.Drawable.ic_cartype_econom;
                case CarType.DefaultKey.Premium:
                    return Resource.Drawable.ic_cartype_premium;
            }
            return default;
        }
    }
}
