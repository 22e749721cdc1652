// Stand-in for the Navisworks API (a CAD host, not rebuilt): the current clash issue.
namespace Autodesk.Navisworks.Api.Interop
{
    /// <summary>
    /// A document's operation state.
    /// </summary>
    public class LcOpState
    {
        internal LcClCurrentIssue CurrentIssue { get; set; }
    }

    /// <summary>
    /// The clash issue made current in a document, one per state.
    /// </summary>
    public class LcClCurrentIssue
    {
        public static LcClCurrentIssue GetInstance(LcOpState state)
        {
            return state.CurrentIssue ?? (state.CurrentIssue = new LcClCurrentIssue());
        }

        public SavedItem Issue { get; private set; }

        public void SetCurrentIssueFromSavedItem(SavedItem item, int index, bool select)
        {
            Issue = item;
        }

        /// <summary>
        /// Gives the issue the focus of the clash window, which the host draws; nothing is drawn
        /// here.
        /// </summary>
        public void OnGotFocus()
        {
        }
    }
}
