using System.Drawing;

namespace ObdeDor.Properties
{
    /// <summary>
    /// The images of the tray menu items, embedded from Images/.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap RedLight
        {
            get { return Load("RedLight.png"); }
        }

        internal static Bitmap GreenLight
        {
            get { return Load("GreenLight.png"); }
        }

        private static Bitmap Load(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(name))
            {
                return new Bitmap(Image.FromStream(stream));
            }
        }
    }
}
