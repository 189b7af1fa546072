/*
 * Plain data holder for a map polyline: a sequence of positions, a color, and a stroke width that
 * starts at DefaultWidth (3) unless set; nothing here validates or copies the coordinates.
 */
using CalveVia.Client.Common;
using System.Collections.Generic;

namespace CalveVia.Client.ViewModels.Map
{
    public class LineViewModel
    {
        public const float DefaultWidth = 3f;

        public IEnumerable<ILocationPosition> Coordinates
        {
            get;
            set;
        }
        public Color Color
        {
            get;
            set;
        }
        public float Width
        {
            get;
            set;
        } = DefaultWidth;

        public LineViewModel()
        {
        }

        public LineViewModel(IEnumerable<ILocationPosition> coordinates) : this()
        {
            Coordinates = coordinates;
        }
    }
}
