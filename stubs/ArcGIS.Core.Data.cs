// Plain stand-in for ArcGIS Pro's data API, part of the host program, which can't be had here: an
// in-memory table of features with typed fields, and the selection cursor the add-in reads.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGIS.Core.Data
{
    using Geometry = ArcGIS.Core.Geometry.Geometry;

    public enum FieldType { SmallInteger, Integer, Single, Double, String, Date }

    public class Field
    {
        public Field(string name, FieldType fieldType) { Name = name; FieldType = fieldType; }

        public string Name { get; }
        public FieldType FieldType { get; }
    }

    public class TableDefinition : IDisposable
    {
        private readonly List<Field> fields;

        internal TableDefinition(IEnumerable<Field> fields) { this.fields = fields.ToList(); }

        /// <summary>The field's index, found without regard to case; -1 when there is none.</summary>
        public int FindField(string name) => fields.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        public IReadOnlyList<Field> GetFields() => fields;
        public void Dispose() { }
    }

    public class Feature : IDisposable
    {
        private readonly long objectId;
        private readonly Geometry shape;
        private readonly Dictionary<string, object> values;

        internal Feature(long objectId, Geometry shape, Dictionary<string, object> values)
        {
            this.objectId = objectId;
            this.shape = shape;
            this.values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        }

        public long GetObjectID() => objectId;
        public Geometry GetShape() => shape;
        public object this[string fieldName] => values.TryGetValue(fieldName, out object value) ? value : null;
        public void Dispose() { }
    }

    public class Table : IDisposable
    {
        private readonly TableDefinition definition;
        private readonly List<Feature> rows = new List<Feature>();

        /// <summary>
        /// ArcGIS Pro's Table has no public constructor, Rows or Add; here a table lives in memory,
        /// and each added feature gets the next object ID, 1 for the first.
        /// </summary>
        public Table(params Field[] fields) { definition = new TableDefinition(fields); }

        public TableDefinition GetDefinition() => definition;
        public void Dispose() { }

        public IReadOnlyList<Feature> Rows
        {
            get { lock (rows) return rows.ToList(); }
        }

        /// <summary>Adds a feature: its shape under "SHAPE", its attributes under their field names.</summary>
        public Feature Add(Dictionary<string, object> values)
        {
            lock (rows)
            {
                Feature feature = new Feature(rows.Count + 1, values.TryGetValue("SHAPE", out object shape) ? (Geometry)shape : null,
                    values.Where(v => v.Key != "SHAPE").ToDictionary(v => v.Key, v => v.Value));
                rows.Add(feature);
                return feature;
            }
        }
    }

    public class QueryFilter { }

    public class Selection
    {
        private readonly IEnumerable<Feature> features;

        internal Selection(IEnumerable<Feature> features) { this.features = features; }

        /// <summary>
        /// The query filter and the recycling flag are ignored, so the cursor walks every selected
        /// feature; ArcGIS Pro applies the filter.
        /// </summary>
        public RowCursor Search(QueryFilter queryFilter, bool useRecyclingCursor) => new RowCursor(features.GetEnumerator());
    }

    public class RowCursor : IDisposable
    {
        private readonly IEnumerator<Feature> features;

        internal RowCursor(IEnumerator<Feature> features) { this.features = features; }

        public bool MoveNext() => features.MoveNext();
        public Feature Current => features.Current;
        public void Dispose() => features.Dispose();
    }
}
