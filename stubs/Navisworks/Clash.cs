// Stand-in for the Navisworks API (a CAD host, not rebuilt): clash tests and their results.
using System;

namespace Autodesk.Navisworks.Api.Clash
{
    public enum ClashResultStatus
    {
        New,
        Active,
        Reviewed,
        Approved,
        Resolved
    }

    /// <summary>
    /// A clash test is a folder of saved items whose children are its results and its groups of
    /// results.
    /// </summary>
    public class ClashTest : GroupItem
    {
    }

    /// <summary>
    /// A group of a clash test's results that the user has put together; its children are the
    /// results.
    /// </summary>
    public class ClashResultGroup : GroupItem
    {
    }

    public class ClashResult : SavedItem
    {
        public Guid Guid { get; set; }
        public ClashResultStatus Status { get; set; }
        public ModelItem Item1 { get; set; }
        public ModelItem Item2 { get; set; }
    }

    public class DocumentClashTests
    {
        public SavedItemCollection Tests { get; } = new SavedItemCollection();
    }

    public class DocumentClash
    {
        public DocumentClashTests TestsData { get; } = new DocumentClashTests();
    }

    public static class DocumentExtensions
    {
        public static DocumentClash GetClash(this Document document) => document.Clash;
    }
}
