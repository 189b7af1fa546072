/*
 * View models for the points of an order as shown in lists. PointViewModel wraps one Point and
 * derives a letter label and two texts from its model and position. PointViewModelViaCity is an
 * extra row with no point. PointViewModelCollection mirrors the order's PointList and adds or
 * removes the via-city row as the order's IsViaCity changes. It renumbers items after model
 * inserts and removals, and maps view-side positions back to model positions by skipping the
 * via-city row.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using CalveVia.Client.Models.Order;
using ReactiveUI;

namespace CalveVia.Client.ViewModels.Order
{
    public class PointViewModel : ViewModelCollectionItem<Point>
    {
        private int _index;
        public int Index
        {
            get => _index;
            set => this.RaiseAndSetIfChanged(ref _index, value);
        }

        public PointViewModelTypeEnum Type { get; }

        /// <summary>
        /// Index 0 gives "A" and index 2 gives "C"; negative indices clamp to "A".
        /// </summary>
        public string IndexText => ((char)('A' + Math.Max(0, Index))).ToString();

        /// <summary>
        /// Without a valid model, index 0 prompts for the start and any other index for a
        /// destination, both translated under the "Order point" context.
        /// </summary>
        public virtual string PrimaryText => Model != null && Model.IsValid
            ? Model.GetPrimaryText()
            : App.Current.TranslateEngine.GetString(Index == 0 ? "Where from?" : "Where to?", "Order point");

        public virtual string SecondaryText => Model != null && Model.IsValid ? Model.GetSecondaryText() : null;

        public PointViewModel(Point model, PointViewModelTypeEnum type, int index) : base(model)
        {
            Type = type;
            _index = index;
            // Changes to Model or Index re-raise the three computed properties so bound views
            // refresh.
            this.WhenAnyValue(x => x.Model, x => x.Index).Subscribe(x =>
            {
                this.RaisePropertyChanged(nameof(IndexText));
                this.RaisePropertyChanged(nameof(PrimaryText));
                this.RaisePropertyChanged(nameof(SecondaryText));
            });
        }
    }

    public class PointViewModelViaCity : PointViewModel
    {
        public PointViewModelViaCity(PointViewModelTypeEnum type, int index) : base(null, type, index)
        {
        }

        public override string PrimaryText => App.Current.TranslateEngine.GetString("Via city", "Order parameter");

        public override string SecondaryText => null;
    }

    public class PointViewModelCollection : ViewModelCollection<Point, PointViewModel>
    {
        private readonly PointViewModelTypeEnum _type;

        public PointViewModelCollection(Models.Order.Order order, PointViewModelTypeEnum type)
        {
            _type = type;
            Initialize(order.PointList);
            order.WhenAnyValue(x => x.IsViaCity).Subscribe(isViaCity =>
            {
                var viaCity = this.OfType<PointViewModelViaCity>().FirstOrDefault();
                _IgnoreChanges = true;
                // Adds the row only when it is missing and removes it only when present, so a
                // repeated IsViaCity value changes nothing. The new row goes at the end with index
                // Count.
                if (isViaCity && viaCity == null)
                    Add(new PointViewModelViaCity(_type, Count));
                else if (!isViaCity && viaCity != null)
                    Remove(viaCity);
                _IgnoreChanges = false;
            });
        }

        public override PointViewModel CreateViewModel(Point model, int index) => new PointViewModel(model, _type, index);

        protected override void onModelCollectionChangedInsert(Point o, int i, bool b)
        {
            base.onModelCollectionChangedInsert(o, i, b);
            // Every item, the via-city row included, is renumbered after an insert, so each Index
            // and letter matches its list position.
            for (var index = 0; index < Count; index++)
                this[index].Index = index;
        }

        // the via-city item has no point: the order's points are the other items, in their order
        protected override void onViewModelCollectionChangedInsert(PointViewModel o, int i, bool b)
        {
            if (!(o is PointViewModelViaCity))
                base.onViewModelCollectionChangedInsert(o, this.Take(i).Count(x => !(x is PointViewModelViaCity)), b);
        }

        protected override void onViewModelCollectionChangedRemoveAt(PointViewModel o, int i)
        {
            if (!(o is PointViewModelViaCity))
                base.onViewModelCollectionChangedRemoveAt(o, this.Take(i).Count(x => !(x is PointViewModelViaCity)));
        }

        protected override void onModelCollectionChangedRemoveAt(Point o, int i)
        {
            base.onModelCollectionChangedRemoveAt(o, i);
            // Renumbers all items after a model removal so the letters close the gap.
            for (var index = 0; index < Count; index++)
                this[index].Index = index;
        }
    }

    public class ParameterViewModelCollection : ViewModelCollection<Parameter, ParameterViewModel>
    {
        public ParameterViewModelCollection(ObservableCollection<Parameter> model) : base(model)
        {
        }

        /// <summary>
        /// The index is not used; parameters get plain wrappers.
        /// </summary>
        public override ParameterViewModel CreateViewModel(Parameter model, int index) => new ParameterViewModel(model);
    }
}
