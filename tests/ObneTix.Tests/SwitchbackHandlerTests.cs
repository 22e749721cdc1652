/*
 * Checks that a switchback link naming an element's GUID moves the active document's camera to
 * frame that element, and that the saved viewpoint titled as the document is replaced with one
 * holding the new camera.
 */
using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;
using ObneTix.Navisworks.Services;
using Xunit;

namespace ObneTix.Tests
{
    [Collection("Service")]
    public class SwitchbackHandlerTests
    {
        [Fact]
        public void ElementLinkZoomsTheViewToTheElement()
        {
            var document = TestModel.Site();
            document.SavedViewpoints.RootItem.Children.Add(new SavedViewpoint { DisplayName = document.Title });
            Application.ActiveDocument = document;

            SwitchbackHandler.HandleSwitchback($"obnetix://switchback/navisworks/2024/elementnavisguid?elementnavisguid={TestModel.WallGuid}");

            // The wall's box runs from (0,0,0) to (4,2,3): framed from above its center, as far
            // above its top as the box is across.
            var camera = JObject.Parse(document.CurrentViewpoint.GetCamera());
            // The box is √(4²+2²+3²) = √29 ≈ 5.39 across, so z is 3 + √29 ≈ 8.39, while x and y
            // are the center's 2 and 1.
            Assert.Equal(new[] { 2.0, 1.0, 3 + System.Math.Sqrt(29) }, camera["Position"].ToObject<double[]>());
            var saved = (SavedViewpoint)document.SavedViewpoints.RootItem.Children[0];
            // The same slot now holds a saved viewpoint with the zoomed camera. Its viewpoint is
            // read-only, so the item had to be replaced rather than changed.
            Assert.Equal(document.CurrentViewpoint.GetCamera(), saved.Viewpoint.GetCamera());
        }
    }
}
