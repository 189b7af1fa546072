/*
 * Drives a dialog that lists the configured contacts. The dialog view model wraps each contact
 * from the app configuration in a ContactViewModel. Selecting an item dials its trimmed phone
 * number, emits the contact as the dialog result and closes the dialog. Each ContactViewModel
 * derives its display text from the model, and its equality compares the underlying contacts so
 * items can be matched against Contact values.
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
using Contact = CalveVia.Client.Models.Contact;

namespace CalveVia.Client.ViewModels
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ContactDialogViewModel : BaseDialogForResultViewModel<Contact>
    {
        /// <summary>
        /// Stays null, not an empty collection, when the configuration has no contacts.
        /// </summary>
        private readonly ReadOnlyObservableCollection<ContactViewModel> _itemCollection;

        public ReadOnlyObservableCollection<ContactViewModel> ItemCollection => _itemCollection;

        public ContactViewModel SelectedItem
        {
            // Always reads null; the setter acts on each assignment instead of storing it.
            get => null;
            set
            {
                // The number is trimmed, so a whitespace-only number skips the call, but the
                // result is still sent below.
                var phoneNumber = value?.Model?.PhoneNumber?.Trim();
                if (!string.IsNullOrEmpty(phoneNumber))
                {
                    App.Current.CallPhone(phoneNumber);
                }

                // The result is sent and the dialog is closed even when nothing was dialled; for
                // example, a null value emits (true, null).
                _result.OnNext((true, value?.Model));
                SendClose();
            }
        }

        public ContactDialogViewModel()
        {
            ToolbarLogoResource = Resource.Drawable.ic_contact_phone;
            ToolbarTitle = App.Current.TranslateEngine.GetString("Call a taxi service");

            var contactList = App.Current?.Configuration?.ContactList;
            // A missing or empty contact list leaves the collection null.
            _itemCollection = (contactList == null) || !contactList.Any()
                ? null
                : new ReadOnlyObservableCollection<ContactViewModel>(
                    new ObservableCollection<ContactViewModel>(contactList.Select(item => new ContactViewModel(item)))
                );
        }
    }
    
    public class ContactViewModel : ViewModelCollectionItem<Contact>
    {
        private readonly ObservableAsPropertyHelper<string> _primaryText;

        public string PrimaryText => _primaryText.Value;

        private readonly ObservableAsPropertyHelper<string> _secondaryText;

        public string SecondaryText => _secondaryText.Value;

        private readonly ObservableAsPropertyHelper<bool> _isSecondaryTextVisible;

        public bool IsSecondaryTextVisible => _isSecondaryTextVisible.Value;

        public ContactViewModel(Contact model)
            : base(model)
        {
            // Both text properties are fed from the same Model stream.
            var model_ObservableChanged = this.WhenAnyValue(x => x.Model);

            // For example, Name "Office" with PhoneNumber "123" gives primary "Office" and
            // secondary "123". An empty name gives primary "123" and secondary null, which makes
            // IsSecondaryTextVisible false.
            model_ObservableChanged
                .Select(x => string.IsNullOrEmpty(x.Name) ? x.PhoneNumber : x.Name)
                .ToProperty(this, x => x.PrimaryText, out _primaryText);

            model_ObservableChanged
                .Select(x => string.IsNullOrEmpty(x.Name) ? null : x.PhoneNumber)
                .ToProperty(this, x => x.SecondaryText, out _secondaryText);

            this.WhenAnyValue(x => x.SecondaryText)
                .Select(x => !string.IsNullOrEmpty(x))
                .ToProperty(this, x => x.IsSecondaryTextVisible, out _isSecondaryTextVisible);
        }

        /// <summary>
        /// Delegates to the Equals override, which handles a Contact argument.
        /// </summary>
        public override bool IsFor(Contact model)
        {
            return Equals(model);
        }

        /// <summary>
        /// Another ContactViewModel is compared by its Model through the Contact branch. A Contact
        /// matches only when this item has a model that equals it. Anything else falls back to the
        /// base comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            var viewModel = obj as ContactViewModel;

            return (viewModel != null)
                ? Equals(viewModel.Model)
                : (obj is Contact)
                    ? ((Model != null) && Model.Equals((Contact)obj))
                    : base.Equals(obj);
        }

        /// <summary>
        /// The hash comes from the model so that it agrees with Equals; a null model hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return Model?.GetHashCode() ?? 0;
        }
    }
}
