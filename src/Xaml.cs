using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace Janitor
{
    /// <summary>
    /// The windows are loose XAML embedded in the exe (Janitor.X.xaml); the controllers wire them
    /// up by name.
    /// </summary>
    public static class Xaml
    {
        public static Window LoadWindow(string resource, Window owner = null)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                var w = (Window)XamlReader.Load(s);
                if (owner != null) w.Owner = owner;
                // Every window gets the app icon and follows the dark title bar.
                ThemeManager.Register(w);
                return w;
            }
        }
    }
}
