// Stand-in for the Navisworks API (a CAD host, not rebuilt): viewpoints and saved items.
using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Navisworks.Api
{
    /// <summary>
    /// Keeps its camera as JSON: a Position array of x, y and z, with any other values that a
    /// caller sets beside it.
    /// </summary>
    public class Viewpoint
    {
        private string _camera = "{\"Position\":[0.0,0.0,10.0]}";

        public string GetCamera() => _camera;

        public void SetCamera(string json)
        {
            _camera = JObject.Parse(json).ToString(Formatting.None);
        }

        public Viewpoint CreateCopy()
        {
            return new Viewpoint { _camera = _camera };
        }

        public void CopyFrom(Viewpoint other)
        {
            _camera = other._camera;
        }

        /// <summary>
        /// Puts the camera above the box's center, as far above its top as the box is across, so
        /// the whole box is in view; the camera's other values stay.
        /// </summary>
        public void ZoomBox(BoundingBox3D box)
        {
            var camera = JObject.Parse(_camera);
            var center = box.Center;
            double across = Math.Sqrt(Math.Pow(box.Max.X - box.Min.X, 2) + Math.Pow(box.Max.Y - box.Min.Y, 2) + Math.Pow(box.Max.Z - box.Min.Z, 2));
            camera["Position"] = new JArray(center.X, center.Y, box.Max.Z + across);
            _camera = camera.ToString(Formatting.None);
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
        public Viewpoint Viewpoint { get; } = new Viewpoint();
    }

    /// <summary>
    /// A document's saved items, folders and all, under one root.
    /// </summary>
    public class SavedItemTree
    {
        public GroupItem RootItem { get; } = new GroupItem();
    }
}
