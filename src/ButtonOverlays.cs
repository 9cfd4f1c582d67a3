using com.nordenia.tool.message;

using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;

using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;

namespace plugin_3dm_arcpro3
{
    /// <summary>
    /// Toolbar button that asks the viewer host to add its overlays to the map.
    /// </summary>
    internal class ButtonOverlays : Button
    {
        protected override void OnClick()
        {
            //
            // Adds the overlays to the 3D map and adds the graphics to a 2D map
            //
            if (PluginArcGIS.INSTANCE != null)
            {
                // Runs on the ArcGIS worker thread; clicks before the host exists do nothing.
                _ = QueuedTask.Run(() =>
                {
                    //
                    // Add overlays that are within the 3D map
                    //
                    PluginArcGIS.INSTANCE.doAddOverlays();
                });
            }
        }
    }
}
