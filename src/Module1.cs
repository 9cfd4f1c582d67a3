/*
 * Hooks the add-in into ArcGIS Pro's module lifecycle. On load it gives six toolbar controls their
 * large icons, taken from an Images folder beside the add-in assembly. On unload it closes the
 * shared plugin instance if one exists. Current finds the module the framework created by its
 * registered ID and caches it in a static field.
 */
using System;
using System.Linq;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using System.IO;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Reflection;

namespace plugin_3dm_arcpro3 {
    /// <summary>
    /// This is an add-in module for ArcGIS Pro, which initializes the toolbar images
    /// </summary>
    internal class Module1 : ArcGIS.Desktop.Framework.Contracts.Module {

        /// <summary>
        /// Cached module instance; stays null until Current is first read and the lookup succeeds.
        /// </summary>
        private static Module1 _this = null;

        /// <summary>
        /// Retrieve the singleton instance to this module here
        /// </summary>
        public static Module1 Current {
            get {
                // If the lookup yields null, nothing is cached and each later read looks the
                // module up again.
                return _this ?? (_this = (Module1)FrameworkApplication.FindModule("plugin_3dm_arcpro3_Module"));
            }
        }

        #region Overrides
        /// <summary>
        /// Called by Framework when ArcGIS Pro is closing
        /// </summary>
        /// <returns>False to prevent Pro from closing, otherwise True</returns>
        protected override bool CanUnload() {
            //return false to ~cancel~ Application close
            return true;
        }

        protected override bool Initialize() {
            // Icon paths are built from the folder of the running assembly, so the Images folder
            // must ship next to the add-in DLL.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            IPlugInWrapper? buttonPluginWrapper = FrameworkApplication.GetPlugInWrapper("plugin_3dm_arcgispro3_ButtonPlugin", true);
            // Each control gets its icon only when its wrapper is found, so a wrong or renamed ID
            // leaves that control unchanged instead of failing the load.
            if(buttonPluginWrapper!=null)buttonPluginWrapper.LargeImage = new BitmapImage(new Uri(dir+"\\Images\\SDK-Plugin-Toolbar-0-Power-On-32.png")); // Default image.
            IPlugInWrapper? buttonFootprintsWrapper = FrameworkApplication.GetPlugInWrapper("plugin_3dm_arcgispro3_ButtonFootprints", true);
            if (buttonFootprintsWrapper != null) buttonFootprintsWrapper.LargeImage = new BitmapImage(new Uri(dir + "\\Images\\SDK-Plugin-Toolbar-1-Footprints-Enabled-32.png")); // Default image.
            IPlugInWrapper? toolPickLocationWrapper = FrameworkApplication.GetPlugInWrapper("plugin_3dm_arcgispro3_ToolPickLocation", true);
            if (toolPickLocationWrapper != null) toolPickLocationWrapper.LargeImage = new BitmapImage(new Uri(dir + "\\Images\\SDK-Plugin-Toolbar-2-PickLocation-32.png")); // Default image.
            IPlugInWrapper? buttonOverlaysWrapper = FrameworkApplication.GetPlugInWrapper("plugin_3dm_arcgispro3_ButtonOverlays", true);
            if (buttonOverlaysWrapper != null) buttonOverlaysWrapper.LargeImage = new BitmapImage(new Uri(dir + "\\Images\\SDK-Plugin-Toolbar-4-Overlays-32.png")); // Default image.
            IPlugInWrapper? buttonMeasurementsWrapper = FrameworkApplication.GetPlugInWrapper("plugin_3dm_arcgispro3_ButtonMeasurements", true);
            if (buttonMeasurementsWrapper != null) buttonMeasurementsWrapper.LargeImage = new BitmapImage(new Uri(dir + "\\Images\\SDK-Plugin-Toolbar-3-SaveObjects-32.png")); // Default image.
            IPlugInWrapper? buttonHelpWrapper = FrameworkApplication.GetPlugInWrapper("plugin_3dm_arcgispro3_ButtonHelp", true);
            if(buttonHelpWrapper!=null) buttonHelpWrapper.LargeImage = new BitmapImage(new Uri(dir + "\\Images\\SDK-Plugin-Toolbar-5-HelpHome-32.png")); // Default image.
            // The base result decides whether the module counts as initialised.
            return base.Initialize();
        }

        protected override void Uninitialize() {
            // The null-conditional call skips closing when no plugin instance was ever created.
            PluginArcGIS.INSTANCE?.Close();
        }
        #endregion Overrides
    }
}
