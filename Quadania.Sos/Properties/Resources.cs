using System.Drawing;

namespace Quadania.Sos.Properties
{
    /// <summary>
    /// Images of the forms. The logo is a blank placeholder of the logo box's size.
    /// </summary>
    internal class Resources
    {
        internal static Bitmap powered_by_quadaNia
        {
            get { return new Bitmap(153, 47); }
        }
    }
}
