/*
 * Keeps a list of payment method view models over a collection of Method models and lets the user
 * mark exactly one of them as favourite. The base collection builds each item through
 * CreateViewModel, and a favourite click is applied here and then reported to the owning window so
 * it can refresh its bound list.
 */
using CalveVia.Client.Models.Payment;
using System.Collections.Generic;
using System.Linq;

namespace CalveVia.Client.ViewModels.Payment
{
    public class MethodCollectionViewModel : ViewModelCollection<Method, MethodViewModel>
    {
        public MethodWindowViewModel Owner { get; private set; }
        

        public MethodCollectionViewModel(MethodWindowViewModel owner, ICollection<Method> model) : base(model)
        {
            Owner = owner;
        }
        

        public override MethodViewModel CreateViewModel(Method model, int index) => 
            new MethodViewModel(model, this,false);


        public void OnItemFavouriteClicked(MethodViewModel viewModel)
        {
            // A null item or one that is already the favourite changes nothing, and the owner is
            // not asked to refresh.
            if (viewModel is null || viewModel.IsFavourite) //Nothing to do
            {
                return;
            }


            foreach (var item in this.Where(item => item.IsFavourite))
            {
                item.IsFavourite = false;
            }
            viewModel.IsFavourite = true;

            Owner?.UpdateBindingItemCollection();
        }
    }
}
