// Stand-in for the Navisworks API (a CAD host, not rebuilt): the document, its models and
// their item trees, with only the members that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop;
using Autodesk.Navisworks.Api.Plugins;

namespace Autodesk.Navisworks.Api
{
    /// <summary>
    /// The host's state. ActiveDocument and MainDocument stand in for the model that the user
    /// opened, so the host program and the tests set them.
    /// </summary>
    public static class Application
    {
        public static Document ActiveDocument { get; set; }
        public static Document MainDocument { get; set; }
        public static PluginRecords Plugins { get; } = new PluginRecords();
    }

    /// <summary>
    /// The plug-ins that the host has loaded, found by id; the host's own clash window is one.
    /// </summary>
    public class PluginRecords
    {
        private readonly Dictionary<string, PluginRecord> _records = new Dictionary<string, PluginRecord>
        {
            { "Autodesk.Navisworks.Clash.ClashDetective", new PluginRecord(new DockPanePlugin()) }
        };

        public PluginRecord FindPlugin(string id)
        {
            _records.TryGetValue(id, out PluginRecord record);
            return record;
        }
    }

    public class Document
    {
        public Document()
        {
            ActiveView = new View(this);
            SavedViewpoints = new SavedItemTree(this);
            State = new LcOpState();
        }

        public string FileName { get; set; }
        public string Title { get; set; }
        public ModelCollection Models { get; } = new ModelCollection();
        public Viewpoint CurrentViewpoint { get; } = new Viewpoint();
        public SavedItemTree SavedViewpoints { get; }
        public View ActiveView { get; }
        public LcOpState State { get; }
        internal DocumentClash Clash { get; } = new DocumentClash();

        /// <summary>
        /// Reloads files changed on disk; the stand-in's models live in memory only.
        /// </summary>
        public void UpdateFiles()
        {
        }
    }

    public class View
    {
        public View(Document document)
        {
            Document = document;
        }

        public Document Document { get; }

        /// <summary>
        /// There is no renderer: the image is a blank bitmap of the asked size.
        /// </summary>
        public Bitmap GenerateImage(int width, int height, bool withOverlay)
        {
            return new Bitmap(width, height);
        }
    }

    public class Model
    {
        public string FileName { get; set; }
        public ModelItem RootItem { get; set; }
    }

    public class ModelCollection : Collection<Model>
    {
        public IEnumerable<ModelItem> RootItems => this.Select(model => model.RootItem);
    }

    public class ModelItem
    {
        public string DisplayName { get; set; }
        public Guid InstanceGuid { get; set; }
        /// <summary>
        /// The item's own geometry, or null when it has none.
        /// </summary>
        public BoundingBox3D Geometry { get; set; }
        public List<PropertyCategory> PropertyCategories { get; } = new List<PropertyCategory>();
        public List<ModelItem> Children { get; } = new List<ModelItem>();

        public IEnumerable<ModelItem> DescendantsAndSelf =>
            new[] { this }.Concat(Children.SelectMany(child => child.DescendantsAndSelf));

        /// <summary>
        /// The box around the geometry of the item and all items below it; null when none has any.
        /// </summary>
        public BoundingBox3D BoundingBox()
        {
            return DescendantsAndSelf.Select(item => item.Geometry).Where(box => box != null)
                .Aggregate((BoundingBox3D)null, (all, box) => all == null ? box : all.Extend(box));
        }
    }

    public class PropertyCategory
    {
        public string DisplayName { get; set; }
        public List<DataProperty> Properties { get; } = new List<DataProperty>();
    }

    public class DataProperty
    {
        public string DisplayName { get; set; }
        public VariantData Value { get; set; }
    }

    public class Point2D
    {
        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public class Point3D
    {
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class BoundingBox3D
    {
        public BoundingBox3D(Point3D min, Point3D max)
        {
            Min = min;
            Max = max;
        }

        public Point3D Min { get; }
        public Point3D Max { get; }
        public Point3D Center => new Point3D((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

        public BoundingBox3D Extend(BoundingBox3D other)
        {
            return new BoundingBox3D(
                new Point3D(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z)),
                new Point3D(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z)));
        }

        public override string ToString() => $"{Min} - {Max}";
    }
}
