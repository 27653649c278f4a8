using System;
using System.Windows;

namespace Ixveren.Licensing.Ui
{
    /// <summary>Loads the shared theme dictionary from this assembly's resources.</summary>
    internal static class IxverenTheme
    {
        /// <summary>
        /// A relative pack URI that names this assembly, so it resolves here even when another
        /// application hosts the window.
        /// </summary>
        private static readonly Uri Source = new Uri(
            "/" + typeof(IxverenTheme).Assembly.GetName().Name + ";component/Shared/Theme/IxverenTheme.xaml",
            UriKind.Relative);

        public static ResourceDictionary Load()
        {
            // Each call loads a new dictionary instance.
            return (ResourceDictionary)Application.LoadComponent(Source);
        }

        /// <summary>Merges the theme into the element's resources unless it is already there.</summary>
        public static void Apply(FrameworkElement element)
        {
            if (element == null) throw new ArgumentNullException("element");
            foreach (ResourceDictionary dictionary in element.Resources.MergedDictionaries)
            {
                // Any directly merged dictionary holding this key counts as the theme already
                // being there. Nested merged dictionaries are not searched.
                if (dictionary.Contains("Ixveren.Primary"))
                    return;
            }
            element.Resources.MergedDictionaries.Add(Load());
        }
    }
}
