// Stand-in for the Navisworks API (a CAD host, not rebuilt): finding items by their properties.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public class SearchCondition
    {
        private readonly string _categoryDisplayName;
        private readonly string _propertyDisplayName;
        private readonly VariantData _value;

        private SearchCondition(string categoryDisplayName, string propertyDisplayName, VariantData value)
        {
            _categoryDisplayName = categoryDisplayName;
            _propertyDisplayName = propertyDisplayName;
            _value = value;
        }

        /// <summary>
        /// Matches an item that has a property of that display name in a category of that display
        /// name, whatever its value.
        /// </summary>
        public static SearchCondition HasPropertyByDisplayName(string categoryDisplayName, string propertyDisplayName)
        {
            return new SearchCondition(categoryDisplayName, propertyDisplayName, null);
        }

        /// <summary>
        /// The same property, whose value must also equal the given one, type and all.
        /// </summary>
        public SearchCondition EqualValue(VariantData value)
        {
            return new SearchCondition(_categoryDisplayName, _propertyDisplayName, value);
        }

        internal bool Matches(ModelItem item) => item.PropertyCategories
            .Where(category => category.DisplayName == _categoryDisplayName)
            .SelectMany(category => category.Properties)
            .Any(property => property.DisplayName == _propertyDisplayName && (_value == null || _value.IsEqualTo(property.Value)));
    }

    /// <summary>
    /// The items that a search looks in; empty until something selects them.
    /// </summary>
    public class Selection
    {
        private bool _all;

        /// <summary>
        /// Selects every model of the document that the search runs on.
        /// </summary>
        public void SelectAll()
        {
            _all = true;
        }

        internal IEnumerable<ModelItem> Items(Document document) => _all ? document.Models.RootItems : Enumerable.Empty<ModelItem>();
    }

    public class Search
    {
        public Selection Selection { get; } = new Selection();
        public List<SearchCondition> SearchConditions { get; } = new List<SearchCondition>();

        /// <summary>
        /// Searches the selected items and every item below them; an item must meet all the
        /// conditions, and the items below a match are not looked at. There is no progress to
        /// report here.
        /// </summary>
        public List<ModelItem> FindAll(Document document, bool reportProgress)
        {
            return Selection.Items(document).SelectMany(Find).ToList();
        }

        private IEnumerable<ModelItem> Find(ModelItem item)
        {
            return SearchConditions.All(condition => condition.Matches(item)) ? new[] { item } : item.Children.SelectMany(Find);
        }
    }
}
