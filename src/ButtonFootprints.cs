/*
 * Toolbar button that toggles footprint visibility on the running plugin instance and swaps its
 * own large icon to match. The two icons come from the Images folder beside the assembly and are
 * loaded on the first click. While no instance exists, a click does nothing beyond loading and
 * logging.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

using com.nordenia.tool.message;


using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Core.CIM;

namespace plugin_3dm_arcpro3
{
    internal class ButtonFootprints : Button
    {
        BitmapImage enableImage = null;
        BitmapImage disableImage = null;

        /// <summary>
        /// Starts true, so the first click that reaches the instance turns footprints off and shows
        /// the disabled icon.
        /// </summary>
        private bool visibleFootprints = true;

        protected override void OnClick()
        {
            Message.WriteLine("Pressed ButtonFootprints");
            Message.WriteLine(" > large image: " + LargeImage);

            // Load images
            if (enableImage == null)
            {
                // Both icons load together under the one null check on enableImage, so each is
                // read from disk once.
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                enableImage = new BitmapImage(new Uri(path + @"\Images\SDK-Plugin-Toolbar-1-Footprints-Enabled-32.png"));
                Message.WriteLine(" > loaded enable image: " + enableImage);
                disableImage = new BitmapImage(new Uri(path + @"\Images\SDK-Plugin-Toolbar-1-Footprints-Disabled-32.png"));
                Message.WriteLine(" > loaded disable image: " + disableImage);
            }

            if (PluginArcGIS.INSTANCE != null)
            {
                this.visibleFootprints = !visibleFootprints;
                Message.WriteLine(" > footprints visible? " + visibleFootprints);

                LargeImage = visibleFootprints ? enableImage : disableImage;

                PluginArcGIS.INSTANCE.doShowFootprints(visibleFootprints);
            }
        }
    }
}
