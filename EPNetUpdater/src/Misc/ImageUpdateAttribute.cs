/*
 * Attribute holding one boolean, set by the constructor and exposed as Key for
 * ICustomAttribute<bool>.
 */
using ValteTra.Core;

namespace EPNetUpdater.Misc
{
    public class ImageUpdateAttribute : System.Attribute,ICustomAttribute<bool>
    {
        public ImageUpdateAttribute(bool enable)
        {
            Key = enable;
        }

        public bool Key
        {
            get; set;
        }
    }
}
