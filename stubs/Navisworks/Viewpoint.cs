// Stand-in for the Navisworks API (a CAD host, not rebuilt): viewpoints and saved items.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Navisworks.Api
{
    /// <summary>
    /// Keeps its camera as JSON: a Position array of x, y and z, with any other values that a
    /// caller sets beside it. The viewpoint of a saved viewpoint is read-only: it refuses any change.
    /// </summary>
    public class Viewpoint
    {
        private string _camera = "{\"Position\":[0.0,0.0,10.0]}";

        public bool IsReadOnly { get; private set; }

        public string GetCamera() => _camera;

        public void SetCamera(string json)
        {
            ThrowIfReadOnly();
            _camera = JObject.Parse(json).ToString(Formatting.None);
        }

        public Viewpoint CreateCopy()
        {
            return new Viewpoint { _camera = _camera };
        }

        public void CopyFrom(Viewpoint other)
        {
            ThrowIfReadOnly();
            _camera = other._camera;
        }

        /// <summary>
        /// Puts the camera above the box's center, as far above its top as the box is across, so
        /// the whole box is in view; the camera's other values stay.
        /// </summary>
        public void ZoomBox(BoundingBox3D box)
        {
            ThrowIfReadOnly();
            var camera = JObject.Parse(_camera);
            var center = box.Center;
            double across = Math.Sqrt(Math.Pow(box.Max.X - box.Min.X, 2) + Math.Pow(box.Max.Y - box.Min.Y, 2) + Math.Pow(box.Max.Z - box.Min.Z, 2));
            camera["Position"] = new JArray(center.X, center.Y, box.Max.Z + across);
            _camera = camera.ToString(Formatting.None);
        }

        internal Viewpoint ReadOnlyCopy() => new Viewpoint { _camera = _camera, IsReadOnly = true };

        private void ThrowIfReadOnly()
        {
            if (IsReadOnly)
            {
                throw new InvalidOperationException("Object is Read-Only");
            }
        }
    }

    public class SavedItem
    {
        public string DisplayName { get; set; }
    }

    public class SavedItemCollection : Collection<SavedItem>
    {
    }

    public class GroupItem : SavedItem
    {
        public SavedItemCollection Children { get; } = new SavedItemCollection();
    }

    public class SavedViewpoint : SavedItem
    {
        public SavedViewpoint()
            : this(new Viewpoint())
        {
        }

        internal SavedViewpoint(Viewpoint viewpoint)
        {
            Viewpoint = viewpoint.ReadOnlyCopy();
        }

        public Viewpoint Viewpoint { get; }
    }

    /// <summary>
    /// A document's saved viewpoints, folders and all, under one root.
    /// </summary>
    public class SavedItemTree
    {
        private readonly Document _document;

        public SavedItemTree(Document document)
        {
            _document = document;
        }

        public GroupItem RootItem { get; } = new GroupItem();

        /// <summary>
        /// Puts a copy of the saved viewpoint in its place, with the document's current viewpoint.
        /// </summary>
        public void ReplaceFromCurrentView(SavedViewpoint savedViewpoint)
        {
            var folder = Folders(RootItem).FirstOrDefault(group => group.Children.Contains(savedViewpoint))
                ?? throw new ArgumentException("Argument 'savedViewpoint' is not contained by SavedViewpoints");
            folder.Children[folder.Children.IndexOf(savedViewpoint)] = new SavedViewpoint(_document.CurrentViewpoint) { DisplayName = savedViewpoint.DisplayName };
        }

        private static IEnumerable<GroupItem> Folders(GroupItem folder) => new[] { folder }.Concat(folder.Children.OfType<GroupItem>().SelectMany(Folders));
    }
}
