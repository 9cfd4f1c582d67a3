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
    /// Toolbar button that starts the viewer host, or restarts it when one already exists.
    /// </summary>
    internal class ButtonPlugin : Button
    {
        protected override void OnClick()
        {
            //
            // Create, or restart, our plugin
            // The INSTANCE variable is used to point to the active instance so that it can also be accessed from the other buttons
            //
            if (PluginArcGIS.INSTANCE == null)
            {
                // INSTANCE is assigned on the worker thread, so other buttons see null until this
                // task has run; a second quick click queues behind it and finds the instance made.
                _ = QueuedTask.Run(() =>
                {
                    PluginArcGIS.INSTANCE ??= new PluginArcGIS();
                });
            }
            else
            {
                _ = QueuedTask.Run(() =>
                {
                    PluginArcGIS.INSTANCE.restart();
                });   
            }
        }
    }
}
