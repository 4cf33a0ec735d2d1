/*
 * Samples a gradient's colour at a given offset by linear interpolation in scRGB between the
 * nearest stops below and above it.
 */
using System.Linq;
using System.Windows.Media;

namespace CodeTrack.Controls.FlameGraph
{
    public static class GradientStopCollectionExtensions
    {
        public static Color GetRelativeColor(this GradientStopCollection gsc, double offset)
        {
            // Starts from the lowest and highest stops; an empty collection makes First throw.
            GradientStop gs1 = gsc.Where(w => w.Offset == gsc.Min(m => m.Offset)).First();
            GradientStop gs2 = gsc.Where(w => w.Offset == gsc.Max(m => m.Offset)).First();

            // Narrows to the closest stop strictly below the offset and the closest strictly above
            // it. With stops at 0, 0.5 and 1 and an offset of 0.75, the result lies between the
            // stops at 0.5 and 1.
            foreach (GradientStop g in gsc) {
                if (g.Offset < offset && g.Offset > gs1.Offset) {
                    gs1 = g;
                }
                if (g.Offset > offset && g.Offset < gs2.Offset) {
                    gs2 = g;
                }
            }

            // Each channel is c1 + (offset − o1)·(c2 − c1)/(o2 − o1); for offset 0.75, o1 = 0.5,
            // o2 = 1, c1 = 0.2 and c2 = 1.0, that gives 0.6.
            return new Color() {
                ScA = (float)((offset - gs1.Offset) * (gs2.Color.ScA - gs1.Color.ScA) / (gs2.Offset - gs1.Offset) + gs1.Color.ScA),
                ScR = (float)((offset - gs1.Offset) * (gs2.Color.ScR - gs1.Color.ScR) / (gs2.Offset - gs1.Offset) + gs1.Color.ScR),
                ScG = (float)((offset - gs1.Offset) * (gs2.Color.ScG - gs1.Color.ScG) / (gs2.Offset - gs1.Offset) + gs1.Color.ScG),
                ScB = (float)((offset - gs1.Offset) * (gs2.Color.ScB - gs1.Color.ScB) / (gs2.Offset - gs1.Offset) + gs1.Color.ScB),
            };
        }
    }
}
