/*
 * Backs the language picker dialog. It lists App.Current.AvailableLanguages wrapped in
 * LanguageViewModel items and starts with the current language preselected. Assigning SelectedItem
 * emits that item's code as the dialog result and closes the dialog. Language codes are normalized
 * to trimmed lower case, or null when blank, at construction and on every Model assignment.
 * Equality and item matching use the same normalization. Display text is the culture's native name
 * in title case.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Support.V7.Widget;
using CalveVia.Client.ViewModels;
using CalveVia.Client.Views;
using Newtonsoft.Json;
using ReactiveUI;
using ua.com.calvevia.online;

namespace CalveVia.Client.ViewModels
{
    public class LanguageDialogViewModel : BaseDialogForResultViewModel<string>
    {
        /// <summary>
        /// Built in the field initializer, so the list already exists when the constructor searches
        /// it for the current language.
        /// </summary>
        private readonly ReadOnlyObservableCollection<LanguageViewModel> _itemCollection = new ReadOnlyObservableCollection<LanguageViewModel>(new ObservableCollection<LanguageViewModel>(App.Current.AvailableLanguages.Select(item => new LanguageViewModel(item))));

        public ReadOnlyObservableCollection<LanguageViewModel> ItemCollection => _itemCollection;

        private LanguageViewModel _selectedItem;

        /// <summary>
        /// The setter never writes _selectedItem, so the getter keeps reporting the initial
        /// selection. DrawerViewModel reads that value before showing the dialog.
        /// </summary>
        public LanguageViewModel SelectedItem
        {
            get => _selectedItem;
            set
            {
                _result.OnNext((true, value?.Model));
                SendClose();
            }
        }

        public LanguageDialogViewModel()
        {
            ToolbarLogoResource = Resource.Drawable.ic_language;
            ToolbarTitle = App.Current.TranslateEngine.GetString("Language", "Settings");
            ToolbarSubtitle = App.Current.TranslateEngine.GetString("Select application language", "Settings.Language");

            var selectedItem = App.Current.CurrentLanguageCode;
            // Matching goes through LanguageViewModel.Equals(string), which normalizes, so a
            // current code "EN" finds the item "en". A blank current code leaves nothing selected.
            _selectedItem = string.IsNullOrEmpty(selectedItem)
                ? null
                : _itemCollection.FirstOrDefault(item => item.Equals(selectedItem));
        }
    }

    public class LanguageViewModel : ViewModelCollectionItem<string>
    {
        private readonly ObservableAsPropertyHelper<string> _text;

        /// <summary>
        /// Every assignment is normalized, so Model never holds mixed case or surrounding spaces.
        /// </summary>
        public override string Model { get { return base.Model; } set { base.Model = processModel(value); } }

        public string Text => _text.Value;

        /// <summary>
        /// For example, " Uk-UA " becomes "uk-ua", and "   " becomes null.
        /// </summary>
        private static string processModel(string model)
        {
            model = model?.Trim();

            return string.IsNullOrWhiteSpace(model)
                ? null
                : model.ToLowerInvariant();
        }

        public LanguageViewModel(string model)
            : base(processModel(model))
        {
            this
                .WhenAnyValue(x => x.Model)
                .Select(x => getText(x))
                .ToProperty(this, x => x.Text, out _text);
        }

        private static string getText(string model)
        {
            // The culture is looked up by the normalized code. For example, "de" has the native
            // name "Deutsch", which title casing leaves unchanged.
            var cultureInfo = System.Globalization.CultureInfo.GetCultureInfo(model);
            return (cultureInfo != null)
                ? cultureInfo.TextInfo.ToTitleCase(cultureInfo.NativeName)
                : model;
        }

        public override bool IsFor(string model)
        {
            return Equals(model);
        }

        /// <summary>
        /// Another LanguageViewModel is compared through its Model string. A string is normalized
        /// first, then compared with this Model. Anything else falls back to the base comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            var viewModel = obj as LanguageViewModel;
            if (viewModel != null)
            {
                return Equals(viewModel.Model);
            }

            var model = obj as string;
            if (model != null)
            {
                model = processModel(model);

                // A blank string matches an item whose Model is null or blank; otherwise the
                // normalized strings must be equal.
                return string.IsNullOrWhiteSpace(model)
                    ? string.IsNullOrWhiteSpace(Model)
                    : model.Equals(Model);
            }

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Hashes the normalized model so the hash agrees with Equals; a null model hashes to
            // 0.
            return Model?.GetHashCode() ?? 0;
        }
    }
}
