/*
 * Keeps a map layer in step with the measurement shown in a 3D viewer, and can save that
 * measurement as a new feature. Callers report changes through updatedMeasurement and poll
 * checkForUpdates. Once changes have been quiet for 100 ms and no request is pending, update runs
 * on a QueuedTask. It fetches the viewer's measure state, passes its map objects to the layer, and
 * asks for a map redraw if the layer changed. The fetched state stays in measureState, so
 * doSaveMeasurement saves only what the latest update fetched, as a feature in the single selected
 * feature layer.
 */
using System;
using System.Collections.Generic;
using ArcGIS.Desktop.Mapping;
using com.nordenia.tool.message;
using renvalio.mapping3d.sdk.viewer;
using System.Threading.Tasks;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Editing;
using ArcGIS.Desktop.Framework.Threading.Tasks;





namespace plugin_3dm_arcpro3
{


	internal class UpdateMeasurement
	{

		/// <summary>
		/// Receives the measurement map objects on every update.
		/// </summary>
		private MapObjectLayer layer;
		private PluginArcGIS viewerHost;
		/// <summary>
		/// DateTime ticks of the last reported change; 0 until updatedMeasurement is first called.
		/// </summary>
		private long updateTime;
		/// <summary>
		/// Ticks at which the last update was queued; 0 means no request yet.
		/// </summary>
		private long lastRequestTime;
		/// <summary>
		/// Set before queuing and cleared when update ends on either path, so requests never
		/// overlap.
		/// </summary>
		private bool isUpdating;
		/// <summary>
		/// Last state fetched from the viewer, null until an update stores one; doSaveMeasurement
		/// reads only this.
		/// </summary>
		private MeasureState measureState;

		internal UpdateMeasurement(MapObjectLayer layer, PluginArcGIS viewerHost)
		{
			this.layer = layer;
			this.viewerHost = viewerHost;
			this.updateTime = 0;
			this.lastRequestTime = 0;
			this.isUpdating = false;
			this.measureState = null;
		}


        /// <summary>
        /// Only stamps the time; the actual refresh waits for a later checkForUpdates call.
        /// </summary>
        internal void updatedMeasurement()
        {
			this.updateTime = DateTime.Now.Ticks;
        }




		internal void checkForUpdates()
		{
			// A queued update is still running, so this poll is dropped.
			if (isUpdating) return;

			// avoid multiple updates
			if (lastRequestTime > updateTime) return;
			// The 1000L * 1000L below is 1,000,000 ticks of 100 ns, which is 100 ms. For example,
			// a change at T polled at T+50 ms returns, while a poll at T+120 ms queues an update.
			long ticks = DateTime.Now.Ticks;

			// if last request was less than 100ms ago return
			if (lastRequestTime > 0 && ticks < lastRequestTime + (1000L * 1000L)) return;

			// if last update was less than 100ms ago return
			if (updateTime > 0 && ticks < updateTime + (1000L * 1000L)) return;

			// make update request
			isUpdating = true;
			// Stamped before queuing so that lastRequestTime exceeds updateTime, which blocks
			// further requests until a newer change is reported.
			this.lastRequestTime = ticks;

			// QueuedTask runs update on ArcGIS Pro's worker thread, not the caller's thread.
			QueuedTask.Run(() => update(), TaskCreationOptions.None);
		}

		private void update()
		{
			try
			{
				Message.WriteLine("Requesting measurement");

				// Overwritten even when the viewer returns null, and doSaveMeasurement then
				// reports that there is no measurement.
				measureState = viewerHost.getViewer().getMeasureState();
				AList<MapObject> mapObjects = null;
				if (measureState != null) mapObjects = measureState.mapObjects;
				if (mapObjects != null) Message.WriteLine("Got " + mapObjects.size() + " mapobjects");

				// The layer may receive null when there is no state or no objects; its return
				// value decides whether the map is redrawn.
				bool isUpdated = this.layer.update(mapObjects);
				if (isUpdated) viewerHost.RequestMapUpdate("updated measurement");

				// Both paths clear the flag, or checkForUpdates would never queue again.
				isUpdating = false;
			}
			catch (Exception ex)
			{
				Message.WriteLine("Error while updating measurement: " + ex);
				isUpdating = false;
			}
		}


		/// <summary>
		/// Converts a text value to the type of the named field and stores it under that field's
		/// name; a null name or value, a missing field or an unsupported type leaves the dictionary
		/// unchanged.
		/// </summary>
		private static void setAttribute(TableDefinition attributeFields, Dictionary<string, object> featureAttributes, String propertyName, String propertyValue)
		{
			if (propertyName == null) return;
			if (propertyValue == null) return;

			// A negative index means the layer has no such field, so unknown names are skipped.
			int index = attributeFields.FindField(propertyName);
			if (index < 0) return;

			Field field = attributeFields.GetFields()[index];
			Message.WriteLine("Found attribute '" + field.Name + "' type " + field.FieldType + " for value '" + propertyValue + "'");

			// check for String
			object value = null;
			// Integer and SmallInteger go through double and truncate, so "3.7" becomes 3.
			if (field.FieldType == FieldType.String) value = propertyValue;
			else if (field.FieldType == FieldType.Double) value = Convert.ToDouble(propertyValue);
			else if (field.FieldType == FieldType.Single) value = Convert.ToSingle(propertyValue);
			else if (field.FieldType == FieldType.Integer) value = (int)Convert.ToDouble(propertyValue);
			else if (field.FieldType == FieldType.SmallInteger) value = (int)Convert.ToDouble(propertyValue);
			else Message.WriteLine("Attribute type not supported");

			if (value != null)
			{
				// Keyed by the field's own name, so a later call for the same field replaces an
				// earlier value.
				featureAttributes[field.Name] = value;
			}
		}





		/// <summary>
		/// Requires a prior update to have filled measureState, and exactly one selected layer that
		/// is a feature layer. Every failed check logs a message and returns without editing.
		/// </summary>
		internal void doSaveMeasurement(MapView mapView)
		{
			Message.WriteLine("Adding the measurement to the current layer");
			if (measureState == null)
			{
				Message.WriteLine("There is no current measurement");
				return;
			}

			// debug the properties
			if (measureState.properties != null)
			{
				Message.WriteLine("The properties of the measurement are:");
				for (int i = 0; i < measureState.properties.size(); i++)
				{
					MeasureProperty property = measureState.properties.get(i);
					Message.WriteLine(" property[" + i + "]:");
					if (property.name != null) Message.WriteLine("  >name: '" + property.name + "'");
					if (property.label != null) Message.WriteLine("  >label: '" + property.label + "'");
					if (property.value != null) Message.WriteLine("  >value: '" + property.value + "'");
					if (property.unit != null) Message.WriteLine("  >unit: '" + property.unit + "'");
				}
			}

			// get current layer selection
			int count = mapView.GetSelectedLayers().Count;
			// Zero selected layers and several selected layers are both rejected.
			if (count != 1)
			{
				Message.WriteLine("There is no single selected layer to add to");
				return;
			}
			Layer currentLayer = mapView.GetSelectedLayers()[0];
			if (!(currentLayer is FeatureLayer))
			{
				Message.WriteLine("The current layer '" + currentLayer.Name + "' is not a feature layer");
				return;
			}
			FeatureLayer featureLayer = (FeatureLayer)currentLayer;
			esriGeometryType geometryType = featureLayer.ShapeType;

			Geometry geometry = null;


			// get the measurement
			if (measureState.mapObjects == null || measureState.mapObjects.size() < 1)
			{
				Message.WriteLine("The measure state does not have a mapobject");
				return;
			}
			// Only the first map object is saved, even if the state holds more.
			MapObject mapObject = measureState.mapObjects.get(0);
			// Each of the three shape checks is tested separately; any other layer shape leaves
			// geometry null.
			if (geometryType == esriGeometryType.Point)
			{
				if (mapObject.spatialPoint == null)
				{
					Message.WriteLine("Cannot add a non-point measurement to a point layer");
					return;
				}

				Message.WriteLine("Creating a point geometry");
				Message.WriteLine(" point crs: " + mapObject.spatialPoint.crs);
				Message.WriteLine(" point wkt: " + mapObject.spatialPoint.asWKT());
				Message.WriteLine(" point x: " + mapObject.spatialPoint.x);
				Message.WriteLine(" point y: " + mapObject.spatialPoint.y);
				Message.WriteLine(" point z: " + mapObject.spatialPoint.z);
				Message.WriteLine(" point 3D: " + mapObject.spatialPoint.is3D);
				geometry = MapObjects.getPointGeometry(mapObject);
			}
			if (geometryType == esriGeometryType.Polyline)
			{
				if (mapObject.spatialLine == null)
				{
					Message.WriteLine("Cannot add a non-line measurement to a line layer");
					return;
				}

				Message.WriteLine("Creating a line geometry");
				Message.WriteLine(" line crs: " + mapObject.spatialLine.crs);
				Message.WriteLine(" line wkt: " + mapObject.spatialLine.asPolylineWKT());
				geometry = MapObjects.getLineGeometry(mapObject);
			}
			if (geometryType == esriGeometryType.Polygon)
			{
				if (mapObject.spatialArea == null)
				{
					Message.WriteLine("Cannot add a non-area measurement to an area layer");
					return;
				}

				Message.WriteLine("Creating an area geometry");
				Message.WriteLine(" area crs: " + mapObject.spatialArea.crs);
				Message.WriteLine(" area wkt: " + mapObject.spatialArea.asPolygonWKT());
				geometry = MapObjects.getAreaGeometry(mapObject);
			}
			// This also catches a conversion helper that returned null.
			if (geometry == null)
			{
				Message.WriteLine("The current layer geometry is neither point, line or polygon");
				return;
			}
			Message.WriteLine("Geometry hasZ: " + geometry.HasZ);
			Message.WriteLine("Geometry dimension: " + geometry.Dimension);
			Message.WriteLine("Geometry maxZ: " + geometry.Extent.ZMax);

			// project the geometry to the current layer crs
			Message.WriteLine("Projecting the geometry to the layer CRS");
			// The geometry is reprojected so that its coordinates match the layer's spatial
			// reference.
			geometry = GeometryEngine.Instance.Project(geometry, featureLayer.GetSpatialReference());
			Message.WriteLine("Geometry2 hasZ: " + geometry.HasZ);
			Message.WriteLine("Geometry2 maxZ: " + geometry.Extent.ZMax);

			Dictionary<string, object> featureAttributes = new Dictionary<string, object>();
			// The geometry travels in the attribute dictionary under the "SHAPE" key, next to the
			// field values.
			featureAttributes["SHAPE"] = geometry;

			// apply default values from the configuration file
			using Table table = featureLayer.GetTable();
			using TableDefinition attributeFields = table.GetDefinition();
			AMap<String> configData = viewerHost.readConfigurationFile();
			// Keys are copied into an array before being read one by one.
			object[] keys = configData.listKeys().toArray();
			foreach (String key in keys)
			{
				if (key.StartsWith("default.attribute.value."))
				{
					// 24 is the length of "default.attribute.value.", so "default.attribute.value.
					// Owner " yields "Owner".
					String defaultKey = key.Substring(24).Trim();
					String defaultValue = configData.get(key);
					Message.WriteLine("Applying default attribute '" + defaultKey + "' value '" + defaultValue + "'");
					setAttribute(attributeFields, featureAttributes, defaultKey, defaultValue);
				}
			}

			// apply measurement attributes
			if (measureState.properties != null)
			{
				// Measurement properties are applied after the configuration defaults, so a
				// property naming the same field overrides its default.
				Message.WriteLine("Found " + measureState.properties.size() + " measure properties");
				for (int i = 0; i < measureState.properties.size(); i++)
				{
					MeasureProperty property = measureState.properties.get(i);
					Message.WriteLine("Applying measure property '" + property.name + "' value '" + property.value + "'");
					setAttribute(attributeFields, featureAttributes, property.name, property.value);
				}
			}
			
			// adding the geometry to the layer
			Message.WriteLine("Adding the new features to current layer '" + currentLayer.Name + "'");
			// One edit operation creates one feature; Execute reports success as a bool, which is
			// only logged.
			EditOperation newFeatureEditOp = new EditOperation();
			newFeatureEditOp.Name = "3D Mapping measurement save to feature";
			newFeatureEditOp.Create(featureLayer, featureAttributes);
			bool success = newFeatureEditOp.Execute();
			if (success) Message.WriteLine("The features were committed"); else Message.WriteLine("The features were not committed");
		}


	}
}
