/*
 * Map pin for an order point that adds a numeric index and font and background colors to the base
 * pin; all of these are plain settable properties with no logic.
 */
using System;
using CalveVia.Client.Common;
using CalveVia.Client.Models.Order;
using CalveVia.Client.ViewModels.Order;

namespace CalveVia.Client.ViewModels.Map.Order
{
    public class PointPinViewModel : PinViewModel
    {
        public Int32 Index
        {
            get;
            set;
        }

        public Color FontColor
        {
            get;
            set;
        }

        public Color BackgroundColor
        {
            get;
            set;
        }

        public PointPinViewModel()
        {
        }

        public PointPinViewModel(ILocationPosition location) : base(location)
        {
        }
    }
}
