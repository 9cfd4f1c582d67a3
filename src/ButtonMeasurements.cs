/*
 * Button that asks the running plugin instance to save the current 3D map measurement, running the
 * call on the ArcGIS worker thread through QueuedTask; with no instance the click is ignored.
 */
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
    internal class ButtonMeasurements : Button
    {
        protected override void OnClick()
        {
            //
            // Saves the measurement of the 3D map
            //
            if (PluginArcGIS.INSTANCE != null)
            {
                _ = QueuedTask.Run(() =>
                {
                    PluginArcGIS.INSTANCE.doSaveMeasurement();
                });
            }
        }
    }
}
