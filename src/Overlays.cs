/*
 * Turns the features selected in the active ArcGIS Pro map into graphic objects and sends them to
 * a 3D viewer as one overlay group named "overlays". doAddOverlays walks each selected feature
 * layer and hands every feature to createMapObjects. createMapObjects makes sure the shape has a
 * usable coordinate system, then builds a point, per-vertex point, line or area object according
 * to its geometry type. segmentListToPart flattens each line or polygon part into a vertex list.
 * The objects keep only an id built from layer name and object ID, with no live link back to the
 * features.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;
using com.nordenia.tool.message;
using renvalio.mapping3d.sdk.viewer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace plugin_3dm_arcpro3
{
    class Overlays {

        /// <summary>
        /// Opaque blue for points and outlines; FILL_COLOR is the same blue at alpha 128 for
        /// polygon interiors.
        /// </summary>
        private static Color COLOR = Color.fromRGBA(0,0,255,255);
        private static Color FILL_COLOR = Color.fromRGBA(0, 0, 255, 128);

        private static double LINE_WIDTH = 1.0;

        /**
	     * Create a 3DM coordinate part from a shape
	     */
        private static CoordinatePart? segmentListToPart(string crs, ReadOnlySegmentCollection? path, bool hasZ) {
            CoordinatePart part = new CoordinatePart();
            part.crs = crs;
            // Adjacent segments share endpoints, so the start point is taken only from the first
            // segment and every segment adds its end; segments A-B, B-C, C-D give the four points
            // A, B, C, D.
            for(int i=0; i<path.Count; i++) {
                Segment segment = path[i];
                MapPoint startPoint = segment.StartPoint;
                Coordinate start = hasZ ? Coordinate.fromXYZ(crs, startPoint.X, startPoint.Y, startPoint.Z) : Coordinate.fromXY(crs, startPoint.X, startPoint.Y);
                MapPoint endPoint = segment.EndPoint;
                Coordinate end = hasZ ? Coordinate.fromXYZ(crs, endPoint.X, endPoint.Y, endPoint.Z) : Coordinate.fromXY(crs, endPoint.X, endPoint.Y);
                if (i == 0) {
                    part.points.add(start);
                }
                part.points.add(end);
            }
            return part;
        }

        /**
	     * Add map objects for a single feature
	     */
        private static void createMapObjects(MapView mapView, FeatureLayer featureLayer, Feature feature, string layerName, AList<MapObject> mapObjects) {
            Geometry? shape = feature.GetShape();
            if(shape==null) {
                Message.WriteLine("  > feature has no geometry");
                return;
            }
            // Convert to map crs
            if (shape.SpatialReference.Wkid <= 0){
                // A shape whose WKID is zero or negative is projected to the map camera's spatial
                // reference, then to the fallback CRS if still unresolved; a shape that fails both
                // is logged and skipped.
                shape = GeometryEngine.Instance.Project(shape, mapView.Camera.SpatialReference);
                Message.WriteLine("  > converted to map crs "+shape.SpatialReference.Wkid);
            }
            // Convert to fallback crs
            if (shape.SpatialReference.Wkid <= 0){
                shape = GeometryEngine.Instance.Project(shape, MapObjects.FALLBACK_CRS);
                Message.WriteLine("  > converted to fallback crs "+ shape.SpatialReference.Wkid);
            }
            // Addd overlay
            if(shape.SpatialReference.Wkid <= 0) {
                Message.WriteLine("  > feature has no spatial reference: "+shape);
                return;
            }
            // The viewer receives the CRS as the WKID in decimal text, so a WKID of 3857 becomes
            // "3857".
            string crs = shape.SpatialReference.Wkid+"";
            // Feature 17 of layer "Roads" gets the id "Roads#17"; multipoint members append their
            // index, giving "Roads#17#0", "Roads#17#1" and so on.
            string objectId = featureLayer.Name+"#"+feature.GetObjectID();
            // A geometry matching none of these types is only logged and adds nothing to the list.
            if(shape is MapPoint) {
                MapPoint point = (MapPoint)shape;
                Message.WriteLine("  > added selected point (CRS "+ crs + "), "+objectId);
                MapObject mapObject = new MapObject();
                if(shape.HasZ)mapObject.spatialPoint = Coordinate.fromXYZ(crs, point.X, point.Y, point.Z); else mapObject.spatialPoint = Coordinate.fromXY(crs, point.X, point.Y);
                mapObject.color = COLOR;
                mapObject.objectId = objectId;
                mapObjects.add(mapObject);
            } else if(shape is Multipoint) {
                Multipoint points = (Multipoint)shape;
                Message.WriteLine("  > added selected multipoint (CRS " + crs + "), "+objectId);
                for(int i=0; i<points.PointCount; i++) {
                    MapPoint point = points.Points[i];
                    MapObject mapObject = new MapObject();
                    if (shape.HasZ) mapObject.spatialPoint = Coordinate.fromXYZ(crs, point.X, point.Y, point.Z); else mapObject.spatialPoint = Coordinate.fromXY(crs, point.X, point.Y);
                    mapObject.color = COLOR;
                    mapObject.objectId = objectId + "#" + i;
                    mapObjects.add(mapObject);
                }
            } else if(shape is Polyline) {
                Polyline polyline = (Polyline)shape;
                Message.WriteLine("  > added selected polyline (CRS " + crs + "), "+ objectId);
                CoordinatePath coordinatePath = new CoordinatePath();
                coordinatePath.crs = crs;
                // Each part becomes one part of a single path, so a multipart line stays one map
                // object.
                foreach (ReadOnlySegmentCollection path in polyline.Parts) {
                    CoordinatePart? part = segmentListToPart(crs, path, shape.HasZ);
                    if (part != null) coordinatePath.parts.add(part);
                }
                MapObject mapObject = new MapObject();
                mapObject.spatialLine = coordinatePath;
                mapObject.color = COLOR;
                mapObject.lineWidth = LINE_WIDTH;
                mapObject.objectId = objectId;
                mapObjects.add(mapObject);
            } else if(shape is Polygon) {
                Polygon polygon = (Polygon)shape;
                Message.WriteLine("  > added selected polygon (CRS " + crs + "), "+ objectId);
                CoordinatePath coordinatePath = new CoordinatePath();
                coordinatePath.crs = crs;
                foreach (ReadOnlySegmentCollection path in polygon.Parts) {
                    CoordinatePart? part = segmentListToPart(crs, path, shape.HasZ);
                    if (part != null) coordinatePath.parts.add(part);
                }
                MapObject mapObject = new MapObject();
                // Polygon rings go into spatialArea, and unlike lines the object also gets the
                // semi-transparent fill.
                mapObject.spatialArea = coordinatePath;
                mapObject.color = COLOR;
                mapObject.fillColor = FILL_COLOR;
                mapObject.lineWidth = LINE_WIDTH;
                mapObject.objectId = objectId;
                mapObjects.add(mapObject);
            } else {
                Message.WriteLine("  > feature not added as overlay, the geometry class is: "+shape.GetType().Name);
            }
        }

        /**
	     * Create overlays that are simple 3D map graphic objects created from the selected shape in the Pro GIS viewer. No connection back to the originating
	     * features in the GIS.
	     */
        internal static void doAddOverlays(MapView mapView, Viewer3DM viewer) {
            try {
                Message.WriteLine("Adding the selected features as overlays");
                AList<MapObject> mapObjects = new AList<MapObject>(MapObject.TYPE);
                // Only feature layers in the selection are used, so selected rows of standalone
                // tables are ignored.
                Dictionary<MapMember, List<long>> selection = mapView.Map.GetSelection().ToDictionary();
                foreach(MapMember mapMember in selection.Keys) {
                    if (mapMember is FeatureLayer) {
                        FeatureLayer featureLayer = (FeatureLayer)mapMember;
                        using RowCursor rowCursor = featureLayer.GetSelection().Search(null, true);
                        while (rowCursor.MoveNext()) {
                            using Feature feature = (Feature)rowCursor.Current;
                            Message.WriteLine(" > adding selected feature " + feature.GetObjectID() + " of '" + featureLayer.Name + "'");
                            createMapObjects(mapView, featureLayer, feature, featureLayer.Name, mapObjects);
                        }
                    }
                }
                Message.WriteLine("Created " + mapObjects.size() + " map objects");
                // An empty result clears the existing "overlays" group, so a run with no usable
                // selection removes earlier overlays.
                if (mapObjects.size() > 0) viewer.addOverlayObjects(mapObjects, "overlays"); else viewer.clearOverlayObjects("overlays");
                // The map selection is cleared only after the hand-off; if anything above throws,
                // the error is logged and the selection stays.
                mapView.Map.ClearSelection();
            }catch(Exception e) {
                Message.WriteLine("Error while adding overlays: "+e);
            }
        }
    }
}
