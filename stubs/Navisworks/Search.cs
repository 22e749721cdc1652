// Stand-in for the Navisworks API (a CAD host, not rebuilt): finding items by their properties.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public class SearchCondition
    {
        private readonly Func<ModelItem, bool> _matches;

        private SearchCondition(Func<ModelItem, bool> matches)
        {
            _matches = matches;
        }

        /// <summary>
        /// Matches an item that has, in any category, a property of that display name whose
        /// value reads as the given text.
        /// </summary>
        public static SearchCondition HasPropertyByDisplayName(string displayName, string value)
        {
            return new SearchCondition(item => item.PropertyCategories
                .SelectMany(category => category.Properties)
                .Any(property => property.DisplayName == displayName && property.Value?.ToString() == value));
        }

        internal bool Matches(ModelItem item) => _matches(item);
    }

    public class Search
    {
        public List<SearchCondition> SearchConditions { get; } = new List<SearchCondition>();

        /// <summary>
        /// Searches the root items of every model of the document and, when searchBelow is
        /// true, every item under them; an item must meet all the conditions.
        /// </summary>
        public List<ModelItem> FindAll(Document document, bool searchBelow)
        {
            var scope = searchBelow
                ? document.Models.RootItems.SelectMany(root => root.DescendantsAndSelf)
                : document.Models.RootItems;
            return scope.Where(item => SearchConditions.All(condition => condition.Matches(item))).ToList();
        }
    }
}
