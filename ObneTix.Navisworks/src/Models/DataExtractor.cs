/*
 * Flattens the active document's model tree into string rows: ExtractParameters yields one
 * FlatParameterData per property of every item, ExtractElements one FlatElementData per item. Both
 * entry points check the thread and create a fresh crawl key that is stamped on every row of that
 * run. Each then walks every model depth-first from its root, carrying a file name and an instance
 * group name down to descendants. The file name starts as the model file's name and is replaced
 * below any item whose display name ends in .nwc; the group name is replaced below any item whose
 * Type property reads "Instance". Values become strings by data type, and a conversion failure
 * becomes "Error: ..." text instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json;
using Application = Autodesk.Navisworks.Api.Application;
using Document = Autodesk.Navisworks.Api.Document;
using ModelItem = Autodesk.Navisworks.Api.ModelItem;

namespace ObneTix.Navisworks.Models
{
    /// <summary>
    /// The DataExtractor class is responsible for extracting property data from the Navisworks document.
    /// It traverses the model items and collects their properties and values.
    /// </summary>
    public class DataExtractor
    {
        public List<FlatParameterData> ExtractParameters()
        {
            // Only the thread whose managed id is 1 may proceed; any other caller gets
            // InvalidOperationException before the document is touched.
            if (Thread.CurrentThread.ManagedThreadId != 1)
            {
                throw new InvalidOperationException("Navisworks API calls must be made on the main thread.");
            }


            var parameters = new List<FlatParameterData>();
            var doc = Application.ActiveDocument;

            // Each call makes its own key, so parameter rows and element rows from separate calls
            // carry different keys; InternalNavisGUID is the value the two lists share for an
            // item.
            string newCrawlKey = GenerateCrawlKey();

            foreach (Model model in doc.Models)
            {
                // Path.GetFileName drops the folder, e.g. a model loaded from C:\Models\Site.nwd
                // starts as "Site.nwd".
                ProcessModelItem(model.RootItem, parameters, Path.GetFileName(model.FileName), string.Empty, newCrawlKey);
            }

            return parameters;
        }

        public List<FlatElementData> ExtractElements()
        {
            if (Thread.CurrentThread.ManagedThreadId != 1)
            {
                throw new InvalidOperationException("Navisworks API calls must be made on the main thread.");
            }

            var elements = new List<FlatElementData>();
            var doc = Application.ActiveDocument;

            string newCrawlKey = GenerateCrawlKey();  // Generate a unique key for extracting elements

            foreach (Model model in doc.Models)
            {
                ProcessModelItemForElements(model.RootItem, elements, Path.GetFileName(model.FileName), string.Empty, newCrawlKey);
            }

            return elements;
        }

        /// <summary>
        /// Emits one row per property in every category of the item, in enumeration order; an item
        /// with no properties adds no rows.
        /// </summary>
        private void ExtractParameters(ModelItem item, List<FlatParameterData> parameters, string fileName, string instanceInsertGroupName, string crawlKey)
        {
            string instanceGuid = item.InstanceGuid.ToString();

            foreach (PropertyCategory category in item.PropertyCategories)
            {
                foreach (DataProperty property in category.Properties)
                {
                    parameters.Add(new FlatParameterData
                    {
                        CrawlKey = crawlKey,
                        FileName = fileName,
                        InternalNavisGUID = instanceGuid,
                        PropertyTab = category.DisplayName,
                        Property = property.DisplayName,
                        Value = GetPropertyValue(property),
                        DataType = property.Value.DataType.ToString()
                    });
                }
            }
        }

        /// <summary>
        /// Each named field is found by scanning all categories for the first property with that
        /// exact display name, giving an empty string when absent, so every field here costs a full
        /// pass over the item's properties.
        /// </summary>
        private void ExtractElement(ModelItem item, List<FlatElementData> elements, string fileName, string instanceInsertGroupName, string crawlKey)
        {
            elements.Add(new FlatElementData
            {
                CrawlKey = crawlKey,
                FileName = fileName,
                InstanceInsertGroupName = instanceInsertGroupName,
                ParentObjectIdentifier = "", // Placeholder if parent ID isn't directly available
                Name = GetPropertyValue(item, "Name"),
                Type = GetPropertyValue(item, "Type"),
                Icon = GetPropertyValue(item, "Icon"),
                Hidden = GetPropertyValue(item, "Hidden"),
                Required = GetPropertyValue(item, "Required"),
                SourceFileName = GetPropertyValue(item, "Source File Name"),
                Material = GetPropertyValue(item, "Material"),
                FileNameValue = GetPropertyValue(item, "File Name"),
                Unit = GetPropertyValue(item, "Unit"),
                InternalNavisGUID = item.InstanceGuid.ToString(),
                AuthoringToolElementGUID = "",
                AnchoringToolElementID = GetElementID(item)
            });
        }

        /// <summary>
        /// Pre-order walk: an item's row is added before its children's rows, and overrides made at
        /// an item reach only its descendants, never its siblings.
        /// </summary>
        private void ProcessModelItemForElements(ModelItem item, List<FlatElementData> elements, string topLevelFileName, string instanceInsertGroupName, string crawlKey)
        {
            if (item == null) return;

            string currentFileName = topLevelFileName;
            string currentInstanceInsertGroupName = instanceInsertGroupName;

            // Case-insensitive, e.g. an item named "Structure.NWC" becomes the file name for
            // itself and everything below it until a deeper .nwc item replaces it.
            if (item.DisplayName.EndsWith(".nwc", StringComparison.OrdinalIgnoreCase))
            {
                currentFileName = item.DisplayName;
            }

            // Exact comparison with the converted Type value; an item without a Type property
            // yields an empty string and keeps the inherited group name.
            if (GetPropertyValue(item, "Type") == "Instance")
            {
                currentInstanceInsertGroupName = item.DisplayName;
            }

            ExtractElement(item, elements, currentFileName, currentInstanceInsertGroupName, crawlKey);

            foreach (ModelItem child in item.Children)
            {
                ProcessModelItemForElements(child, elements, currentFileName, currentInstanceInsertGroupName, crawlKey);
            }
        }

        /// <summary>
        /// Reads the "Value" property of the "Element ID" category and keeps the trimmed text after
        /// the last colon, e.g. "Id: 12345" gives "12345"; text without a colon is returned whole,
        /// trimmed. Returns an empty string when either name is missing.
        /// </summary>
        private string GetElementID(ModelItem item)
        {
            foreach (PropertyCategory category in item.PropertyCategories)
            {
                if (category.DisplayName == "Element ID")
                {
                    foreach (DataProperty property in category.Properties)
                    {
                        if (property.DisplayName == "Value")
                        {
                            return property.Value.ToDisplayString().Split(':').Last().Trim();
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// A new GUID string per call, so no two crawls share a key.
        /// </summary>
        private string GenerateCrawlKey()
        {
            return Guid.NewGuid().ToString();  // Generate a unique key for each crawl
        }

        /// <summary>
        /// Same walk and inheritance rules as ProcessModelItemForElements, but each visited item
        /// contributes property rows instead of one element row.
        /// </summary>
        private void ProcessModelItem(ModelItem item, List<FlatParameterData> parameters, string topLevelFileName, string instanceInsertGroupName, string crawlKey)
        {
            if (item == null) return;

            string currentFileName = topLevelFileName;
            string currentInstanceInsertGroupName = instanceInsertGroupName;

            if (item.DisplayName.EndsWith(".nwc", StringComparison.OrdinalIgnoreCase))
            {
                currentFileName = item.DisplayName;
            }

            if (GetPropertyValue(item, "Type") == "Instance")
            {
                currentInstanceInsertGroupName = item.DisplayName;
            }

            ExtractParameters(item, parameters, currentFileName, currentInstanceInsertGroupName, crawlKey);

            foreach (ModelItem child in item.Children)
            {
                ProcessModelItem(child, parameters, currentFileName, currentInstanceInsertGroupName, crawlKey);
            }
        }

        /// <summary>
        /// Categories and their properties are searched in enumeration order, and the first exact,
        /// case-sensitive display-name match wins, even when a later category holds a property of
        /// the same name.
        /// </summary>
        private string GetPropertyValue(ModelItem item, string propertyName)
        {
            foreach (PropertyCategory category in item.PropertyCategories)
            {
                foreach (DataProperty property in category.Properties)
                {
                    if (property.DisplayName == propertyName)
                    {
                        return GetPropertyValue(property);
                    }
                }
            }
            // An empty result means no such property, as opposed to "None", which means the
            // property exists with no value.
            return string.Empty;
        }

        /// <summary>
        /// Numbers, dates and measures are formatted with their default ToString, so the text
        /// follows the current culture, e.g. a double 1.5 may read "1,5" on some systems.
        /// </summary>
        private string GetPropertyValue(DataProperty property)
        {
            try
            {
                switch (property.Value.DataType)
                {
                    case VariantDataType.None:
                        return "None";
                    case VariantDataType.Double:
                        return property.Value.ToDouble().ToString();
                    case VariantDataType.Int32:
                        return property.Value.ToInt32().ToString();
                    case VariantDataType.Boolean:
                        return property.Value.ToBoolean().ToString();
                    case VariantDataType.DisplayString:
                        return property.Value.ToDisplayString();
                    case VariantDataType.DateTime:
                        return property.Value.ToDateTime().ToString();
                    case VariantDataType.DoubleLength:
                        return property.Value.ToDoubleLength().ToString();
                    case VariantDataType.DoubleAngle:
                        return property.Value.ToDoubleAngle().ToString();
                    case VariantDataType.NamedConstant:
                        return property.Value.ToNamedConstant().DisplayName;
                    case VariantDataType.IdentifierString:
                        return property.Value.ToIdentifierString();
                    case VariantDataType.DoubleArea:
                        return property.Value.ToDoubleArea().ToString();
                    case VariantDataType.DoubleVolume:
                        return property.Value.ToDoubleVolume().ToString();
                    case VariantDataType.Point3D:
                        // Points become parenthesised, comma-separated coordinates, e.g. "(1, 2.5,
                        // 0)".
                        var point3D = property.Value.ToPoint3D();
                        return $"({point3D.X}, {point3D.Y}, {point3D.Z})";
                    case VariantDataType.Point2D:
                        var point2D = property.Value.ToPoint2D();
                        return $"({point2D.X}, {point2D.Y})";
                    default:
                        return property.Value.ToString();
                }
            }
            catch (Exception ex)
            {
                // Any conversion exception is turned into text so one bad value does not stop the
                // walk; the row keeps the message in Value.
                return $"Error: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Represents flattened parameter data extracted from the Navisworks document.
    /// </summary>
    [Serializable]
    public class FlatParameterData
    {
        public string CrawlKey { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Filled from item.InstanceGuid, the same source as FlatElementData.InternalNavisGUID, so
        /// rows for one item can be matched across both lists.
        /// </summary>
        public string InternalNavisGUID { get; set; }
        public string PropertyTab { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// The VariantDataType name, e.g. "DisplayString", independent of how Value was formatted.
        /// </summary>
        public string DataType { get; set; }
    }

    /// <summary>
    /// Represents flattened element data extracted from the Navisworks document.
    /// </summary>
    [Serializable]
    public class FlatElementData
    {
        public string CrawlKey { get; set; }
        /// <summary>
        /// The inherited model or .nwc file name, unlike FileNameValue, which holds the item's own
        /// "File Name" property.
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Display name of the nearest ancestor-or-self whose Type is "Instance"; empty when there
        /// is none.
        /// </summary>
        public string InstanceInsertGroupName { get; set; }
        public string ParentObjectIdentifier { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Icon { get; set; }
        public string Hidden { get; set; }
        public string Required { get; set; }
        public string SourceFileName { get; set; }
        public string Material { get; set; }
        public string FileNameValue { get; set; }
        public string Unit { get; set; }
        public string InternalNavisGUID { get; set; }
        public string AuthoringToolElementGUID { get; set; }
        public string AnchoringToolElementID { get; set; }
    }
}
