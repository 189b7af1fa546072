/*
 * Base map pin holding a position and a text label; the constructor that takes a location only
 * assigns Location.
 */
using System;
using CalveVia.Client.Common;

namespace CalveVia.Client.ViewModels.Map
{
    public class PinViewModel
    {
        public ILocationPosition Location
        {
            get;
            set;
        }

        public String Label
        {
            get;
            set;
        }

        public PinViewModel()
        {
        }

        public PinViewModel(ILocationPosition location) : this()
        {
            Location = location;
        }
    }
}
