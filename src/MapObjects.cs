/*
 * Static helpers that turn viewer map objects into ArcGIS geometry. Coordinates are read as WGS84
 * through VIEWER_CRS and projected into the camera's or map's spatial reference. Symbol paths are
 * instead laid out in screen pixels around the object's centroid and mapped back through the view.
 * The overlay class calls GetMapObjectGeometry, GetSymbolPathGeometry and GetMapObjectCentroid,
 * while the WKT helpers take each coordinate's CRS string through getMapObjectCRS.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using com.nordenia.tool.message;

using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Framework.Threading.Tasks;

using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;

namespace plugin_3dm_arcpro3
{
    internal class MapObjects
    {
        internal static int VIEWER_CRS_CODE = 4326; // WGS84
        /// <summary>
        /// Passed as the spatial reference for every WGS84 point built here, and returned by
        /// getMapObjectCRS for the viewer code; it starts null and is used as it stands.
        /// </summary>
        internal static SpatialReference VIEWER_CRS = null; // Spatial reference 4326 (WGS1984)

        internal static int FALLBACK_CRS_CODE = 3857; // Web-Mercator
        internal static SpatialReference FALLBACK_CRS = null; // Spatial reference 3857 (Web-Mercator)

        /// <summary>
        /// A null, empty, non-numeric or "4326" code maps to VIEWER_CRS; any other numeric code
        /// builds a new spatial reference per call.
        /// </summary>
        internal static SpatialReference getMapObjectCRS(string crs)
        {
            if (crs == null) return VIEWER_CRS;
            if (crs.Length == 0) return VIEWER_CRS;

            // The exact string "4326" returns early; a padded form such as "04326" parses to 4326
            // and returns below.
            if (crs.Equals(VIEWER_CRS_CODE + "")) return VIEWER_CRS;

            // 3D map object
            int epsgCode = VIEWER_CRS_CODE;
            // TryParse leaves 0 when parsing fails, so a non-numeric code such as "pixel" is
            // set back to the viewer code.
            if (!int.TryParse(crs, out epsgCode)) epsgCode = VIEWER_CRS_CODE;
            // Any other number, such as 3857, falls through to a spatial reference built for that
            // code.
            if (epsgCode == VIEWER_CRS_CODE) return VIEWER_CRS;

            // create custom CRS for MapObject injection
            return SpatialReferenceBuilder.CreateSpatialReference(epsgCode);
        }

        internal static Geometry getPointGeometry(renvalio.mapping3d.sdk.viewer.MapObject mapObject)
        {
            if (mapObject.spatialPoint == null) return null;   
            // Each helper returns null when the object lacks that member. Otherwise it parses the
            // member's WKT with the non-trusted import flag, in the spatial reference its CRS
            // string names; for lines and areas that is the path's top-level CRS.
            return GeometryEngine.Instance.ImportFromWKT(WktImportFlags.WktImportNonTrusted, mapObject.spatialPoint.asWKT(), getMapObjectCRS(mapObject.spatialPoint.crs));
        }

        internal static Geometry getLineGeometry(renvalio.mapping3d.sdk.viewer.MapObject mapObject)
        {
            if (mapObject.spatialLine == null) return null;   
            return GeometryEngine.Instance.ImportFromWKT(WktImportFlags.WktImportNonTrusted, mapObject.spatialLine.asPolylineWKT(), getMapObjectCRS(mapObject.spatialLine.findTopLevelCRS()));
        }

        internal static Geometry getAreaGeometry(renvalio.mapping3d.sdk.viewer.MapObject mapObject)
        {
            if (mapObject.spatialArea == null) return null;        
            return GeometryEngine.Instance.ImportFromWKT(WktImportFlags.WktImportNonTrusted, mapObject.spatialArea.asPolygonWKT(), getMapObjectCRS(mapObject.spatialArea.findTopLevelCRS()));
        }


        /// <summary>
        /// Averages every point of every part: points 0,0 with z 10 in 3D, plus 2,0 and 4,6 in 2D,
        /// give x 2, y 2, z 10 and a 3D result in the path's CRS.
        /// </summary>
        public static renvalio.mapping3d.sdk.viewer.Coordinate GetPathCentroid(renvalio.mapping3d.sdk.viewer.CoordinatePath path)
        {
            //
            // Find simple centroid of points (not a weighted geometry centroid)
            // 
            double sumX = 0;
            double sumY = 0;
            double sumZ = 0;
            int n = 0, nZ = 0;
            foreach (renvalio.mapping3d.sdk.viewer.CoordinatePart part in path.parts.toArray())
            {
                foreach (renvalio.mapping3d.sdk.viewer.Coordinate point in part.points.toArray())
                {
                    sumX += point.x;
                    sumY += point.y;
                    // Z is the mean of the 3D points only, and the result is 3D when any point is.
                    if (point.is3D) { sumZ += point.z; nZ++; }
                    n++;
                }
            }

            // A path with no points has no centroid, and callers get null.
            if (n == 0) return null;
            //
            return new renvalio.mapping3d.sdk.viewer.Coordinate(path.crs, sumX / n, sumY / n, nZ > 0 ? sumZ / nZ : 0, (nZ > 0));
        }

        /// <summary>
        /// Picks the first present member in the order point, line, area; a point object returns
        /// its own coordinate instance, and an object with none returns null.
        /// </summary>
        public static renvalio.mapping3d.sdk.viewer.Coordinate GetMapObjectCentroid(renvalio.mapping3d.sdk.viewer.MapObject mapObject)
        {
            //
            // Find simple centroid of points (not a weighted geometry centroid)
            // 
            if (mapObject.spatialPoint != null) return mapObject.spatialPoint;
            if (mapObject.spatialLine != null) return GetPathCentroid(mapObject.spatialLine);
            if (mapObject.spatialArea != null) return GetPathCentroid(mapObject.spatialArea);
            return null;
        }


        public static MapPoint GetSymbolPathOrigin(renvalio.mapping3d.sdk.viewer.MapObject mapObject, MapView mapView)
        {
            renvalio.mapping3d.sdk.viewer.Coordinate centroid = GetMapObjectCentroid(mapObject);

            // Only x and y are used, read as VIEWER_CRS, and the result is projected into the
            // map's reference rather than the camera's; a null centroid would throw here, so the
            // object needs a spatial member.
            MapPoint point = MapPointBuilder.CreateMapPoint(centroid.x, centroid.y, VIEWER_CRS);
            return GeometryEngine.Instance.Project(point, mapView.Map.SpatialReference) as MapPoint;
        }

        public static Geometry GetSymbolPathGeometry(renvalio.mapping3d.sdk.viewer.MapObject mapObject, MapView mapView)
        {
            // The origin is the object's screen position in client pixels.
            Point origin = mapView.MapToClient(GetSymbolPathOrigin(mapObject, mapView));
            PolygonBuilder pb = new PolygonBuilder(mapView.Map.SpatialReference);

            for (int pi = 0; pi < mapObject.symbolPath.parts.size(); pi++)
            {
                List<Coordinate2D> coords = new List<Coordinate2D>();

                renvalio.mapping3d.sdk.viewer.CoordinatePart part = mapObject.symbolPath.parts.get(pi);
                for (int i = 0; i < part.points.size(); i++)
                {
                    renvalio.mapping3d.sdk.viewer.Coordinate c = part.points.get(i);
                    // Symbol path points are pixel offsets from that origin, mapped back to map
                    // coordinates: origin 400,300 and offset -5,5 read the map at client 395,305,
                    // so the shape keeps a fixed pixel size at the view's scale when built.
                    MapPoint gp = mapView.ClientToMap(new Point(origin.X + c.x, origin.Y + c.y));

                    coords.Add(gp.Coordinate2D);
                }

                // Each part becomes one ring of the polygon.
                pb.AddPart(coords);
            }

            return pb.ToGeometry();
        }


        public static Geometry GetMapObjectGeometry(renvalio.mapping3d.sdk.viewer.MapObject mapObject, MapView mapView)
        {
            // Checked in the order point, line, area, so an object with a point is built as a
            // point or symbol whatever else it holds.
            if (mapObject.spatialPoint != null)
            {
                //
                // Point or symbol
                //
                if (mapObject.symbolPath != null)
                {
                    //
                    // Build the shape in pixel-space coordinates
                    //
                    return GetSymbolPathGeometry(mapObject, mapView);
                }
                else if (mapObject.spatialPoint.is3D)
                {
                    // A 3D point keeps its z; both point cases are read as VIEWER_CRS and
                    // projected into the camera's spatial reference.
                    MapPoint point = MapPointBuilder.CreateMapPoint(mapObject.spatialPoint.x, mapObject.spatialPoint.y, mapObject.spatialPoint.z, VIEWER_CRS);
                    return GeometryEngine.Instance.Project(point, mapView.Camera.SpatialReference);
                }
                else
                {
                    MapPoint point = MapPointBuilder.CreateMapPoint(mapObject.spatialPoint.x, mapObject.spatialPoint.y, VIEWER_CRS);
                    return GeometryEngine.Instance.Project(point, mapView.Camera.SpatialReference);
                }
            }
            else if (mapObject.spatialLine != null)
            {
                //
                // Line
                //
                PolylineBuilder pb = new PolylineBuilder(VIEWER_CRS);
                // Lines and areas are built from raw coordinates in VIEWER_CRS, not through the
                // WKT helpers, so the path's own CRS string is not consulted.
                for (int pi = 0; pi < mapObject.spatialLine.parts.size(); pi++)
                {
                    List<Coordinate3D> coords = new List<Coordinate3D>();

                    renvalio.mapping3d.sdk.viewer.CoordinatePart part = mapObject.spatialLine.parts.get(pi);
                    for (int i = 0; i < part.points.size(); i++)
                    {
                        renvalio.mapping3d.sdk.viewer.Coordinate c = part.points.get(i);
                        // Each point is taken with its z as it stands, whatever its is3D flag.
                        coords.Add(new Coordinate3D(c.x, c.y, c.z));
                    }

                    // Each part becomes one path of the polyline.
                    pb.AddPart(coords);
                }

                Polyline pl = pb.ToGeometry();
                return GeometryEngine.Instance.Project(pl, mapView.Camera.SpatialReference);
            }
            else if (mapObject.spatialArea != null)
            {
                //
                // Polygon
                //
                PolygonBuilder pb = new PolygonBuilder(VIEWER_CRS);
                for (int pi = 0; pi < mapObject.spatialArea.parts.size(); pi++)
                {
                    List<Coordinate3D> coords = new List<Coordinate3D>();

                    renvalio.mapping3d.sdk.viewer.CoordinatePart part = mapObject.spatialArea.parts.get(pi);
                    for (int i = 0; i < part.points.size(); i++)
                    {
                        renvalio.mapping3d.sdk.viewer.Coordinate c = part.points.get(i);
                        coords.Add(new Coordinate3D(c.x, c.y, c.z));
                    }

                    // Each part becomes one ring of the polygon.
                    pb.AddPart(coords);
                }

                Polygon poly = pb.ToGeometry();
                return GeometryEngine.Instance.Project(poly, mapView.Camera.SpatialReference);
            }
            else return null;
        }
    }
}
