/*
 * A map tool that turns a left click into a viewer position. The click is projected from the map
 * into the viewer CRS. It is sent as the pick position when pickPositionMode was armed by the
 * plugin, otherwise as the new focus position.
 */
using System.Threading.Tasks;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using renvalio.mapping3d.sdk.viewer;

namespace plugin_3dm_arcpro3 {

    internal class ToolPickLocation : MapTool {
        public static string DAML_ID = "plugin_3dm_arcgispro3_ToolPickLocation";
        public static ToolPickLocation INSTANCE = null;
        internal bool pickPositionMode = false;

        public ToolPickLocation()
        {
            this.IsSketchTool = false;
            this.SketchType = SketchGeometryType.Point;
            this.SketchOutputMode = SketchOutputMode.Screen;
            // Registers itself so that activatePickTool can arm the latest instance after making
            // this tool current.
            ToolPickLocation.INSTANCE = this;
        }

        protected override void OnToolMouseDown(MapViewMouseButtonEventArgs e)
        {
            // Marking the left press as handled is what makes ArcGIS Pro call
            // HandleMouseDownAsync; other buttons are left to the map.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                e.Handled = true;
        }

        protected override Task HandleMouseDownAsync(MapViewMouseButtonEventArgs e)
        {
            return(QueuedTask.Run(() =>
            {
                if(PluginArcGIS.INSTANCE != null && PluginArcGIS.INSTANCE.isReady()) {
                    MapPoint point = MapView.Active.ClientToMap(e.ClientPoint);
                    MapPoint pointCrs = GeometryEngine.Instance.Project(point, MapObjects.VIEWER_CRS) as MapPoint;

                    Viewer3DM viewer = PluginArcGIS.INSTANCE.getViewer();
                    Coordinate coord = Coordinate.fromXY(MapObjects.VIEWER_CRS_CODE.ToString(), pointCrs.X, pointCrs.Y);

                    if(this.pickPositionMode)
                        viewer.setPickPosition(coord);
                    else
                        viewer.setFocusPosition(coord);
                }
                // Cleared after every click, ready or not, so one pick request consumes exactly
                // one click.
                this.pickPositionMode = false;
            }));
        }
    }
}
