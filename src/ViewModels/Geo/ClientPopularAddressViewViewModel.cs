/*
 * Drives a popular-places panel for a screen that returns a TResult. startPopularAddressSearch
 * shows the panel with a progress bar and asks the app configuration for popular places. When the
 * reply arrives, it fills PopularAddressItemCollection with PointViewModel wrappers on the UI
 * thread and sets the layout, progress and list flags to match the outcome. Each flag raises a
 * change notification so a bound view can follow every step.
 */
using System;
using DynamicData;
using CalveVia.Client.ViewModels.Order;
using CalveVia.Client.Views;
using Newtonsoft.Json;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;

namespace CalveVia.Client.ViewModels.Geo
{
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class ClientPopularAddressViewViewModel<TResult> : BaseViewForResultViewModel<TResult>
    {
        private Boolean _isPopularAddressLayoutVisible;

        public Boolean IsPopularAddressLayoutVisible
        {
            get => _isPopularAddressLayoutVisible;
            set => this.RaiseAndSetIfChanged(ref _isPopularAddressLayoutVisible, value);
        }

        private Boolean _isPopularAddressProgressBarVisible;

        public Boolean IsPopularAddressProgressBarVisible
        {
            get => _isPopularAddressProgressBarVisible;
            set => this.RaiseAndSetIfChanged(ref _isPopularAddressProgressBarVisible, value);
        }

        private Boolean _isPopularAddressListVisible;

        public Boolean IsPopularAddressListVisible
        {
            get => _isPopularAddressListVisible;
            set => this.RaiseAndSetIfChanged(ref _isPopularAddressListVisible, value);
        }

        private Boolean _isPopularAddressNeigbourViewVisible;

        public Boolean IsPopularAddressNeigbourViewVisible
        {
            get => _isPopularAddressNeigbourViewVisible;
            set => this.RaiseAndSetIfChanged(ref _isPopularAddressNeigbourViewVisible, value);
        }
        /// <summary>
        /// The base getter always returns null and the setter discards the value, so selection has
        /// an effect only where a derived class overrides it.
        /// </summary>
        public virtual PointViewModel PopularAddressSelectedItem
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        /// <summary>
        /// This single readonly instance lives as long as the object: each search clears and
        /// refills it rather than replacing it, so existing bindings keep working.
        /// </summary>
        private readonly ObservableCollection<PointViewModel> _popularAddressItemCollection = new ObservableCollection<PointViewModel>();
        public ObservableCollection<PointViewModel> PopularAddressItemCollection => _popularAddressItemCollection;

        protected void startPopularAddressSearch()
        {
            IsPopularAddressProgressBarVisible = true;
            IsPopularAddressListVisible = false;
            IsPopularAddressLayoutVisible = true;
            var popularPlacesTask = App.Current.Configuration.Client_GetPopularPlaces(null);
            // A null task means no request was started, so the spinner and panel are hidden at
            // once and no continuation runs; the list was already hidden above.
            if (popularPlacesTask == null)
                IsPopularAddressProgressBarVisible = IsPopularAddressLayoutVisible = false;
            popularPlacesTask?.ContinueWith(t =>
            {
                // The continuation may run off the UI thread, so every flag and collection update
                // is posted back to it.
                Views.Utilities.RunOnUiThread(() =>
                {
                    IsPopularAddressProgressBarVisible = false;
                    var places = t.Result;
                    // A null result or a null list hides the whole panel but leaves items from an
                    // earlier search in the collection, only hidden.
                    if (places?.PlaceList == null)
                    {
                        IsPopularAddressLayoutVisible = false;
                    }
                    else
                    {
                        _popularAddressItemCollection.Clear();
                        // An empty list hides both the list and the panel; three places, for
                        // example, show the panel with three items.
                        IsPopularAddressListVisible = places.PlaceList.Any();
                        IsPopularAddressLayoutVisible = IsPopularAddressListVisible;
                        if (IsPopularAddressListVisible)
                        {
                            var items = places.PlaceList.Select(item => new PointViewModel(item, PointViewModelTypeEnum.PopularPlaces, -1));
                            _popularAddressItemCollection.AddRange(items);
                        }
                    }
                });
            });
        }
    }
}
