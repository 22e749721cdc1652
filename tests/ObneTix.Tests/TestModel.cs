/*
 * Builds one document with fixed names, properties and geometry for the extractor, view-model and
 * switchback tests, from small helpers that make items, property categories and text values. Only
 * the wall has a fixed InstanceGuid; every other item gets a new one on each call, so tests can
 * find the wall by GUID but no other item.
 */
using System;
using Autodesk.Navisworks.Api;

namespace ObneTix.Tests
{
    /// <summary>
    /// Builds stand-in documents as a user's opened model: Site.nwd whose root item holds
    /// Arch.nwc and MEP.nwc.
    /// </summary>
    public static class TestModel
    {
        /// <summary>
        /// The wall's InstanceGuid and GUID property, and the GUID the switchback links name.
        /// </summary>
        public static readonly Guid WallGuid = new Guid("3f2a9c1e-0b7d-4c55-9e21-6a8d2f4b7c10");

        public static ModelItem Item(string name, params PropertyCategory[] categories)
        {
            // Each item gets a fresh GUID, and Site then overrides the wall's with WallGuid.
            var item = new ModelItem { DisplayName = name, InstanceGuid = Guid.NewGuid() };
            item.PropertyCategories.AddRange(categories);
            return item;
        }

        public static PropertyCategory Category(string name, params (string name, VariantData value)[] properties)
        {
            var category = new PropertyCategory { DisplayName = name };
            foreach (var property in properties)
            {
                category.Properties.Add(new DataProperty { DisplayName = property.name, Value = property.value });
            }
            return category;
        }

        /// <summary>
        /// A plain display-string value, the kind most properties in the model use.
        /// </summary>
        public static VariantData Text(string value) => new VariantData(VariantDataType.DisplayString, value);

        /// <summary>
        /// Arch.nwc holds the instance "Wall Group", which holds "Wall" with an Element ID, a
        /// GUID property and geometry.
        /// </summary>
        public static Document Site()
        {
            // Material is a named constant rather than text, and the Element ID value carries a
            // prefix. The extractor test expects Concrete and 4521 from them.
            var wall = Item("Wall",
                Category("Item", ("Name", Text("Basic Wall")), ("Material", new VariantData(VariantDataType.NamedConstant, new NamedConstant("Concrete"))), ("GUID", Text(WallGuid.ToString()))),
                Category("Element ID", ("Value", Text("Element: 4521"))),
                Category("Element", ("Width", new VariantData(VariantDataType.DoubleLength, 3.0))));
            wall.InstanceGuid = WallGuid;
            // A 4 × 2 × 3 box from the origin; the switchback test works out the camera position
            // from it.
            wall.Geometry = new BoundingBox3D(new Point3D(0, 0, 0), new Point3D(4, 2, 3));
            var group = Item("Wall Group", Category("Item", ("Type", Text("Instance"))));
            group.Children.Add(wall);
            var arch = Item("Arch.nwc");
            arch.Children.Add(group);
            var root = Item("Site.nwd", Category("Item", ("Type", Text("File"))));
            root.Children.Add(arch);
            root.Children.Add(Item("MEP.nwc"));

            var document = new Document { FileName = "Site.nwd", Title = "Site" };
            // The model's file name carries a folder, while the document's is the bare name.
            document.Models.Add(new Model { FileName = "/models/Site.nwd", RootItem = root });
            return document;
        }
    }
}
