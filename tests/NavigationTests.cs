using TorriVel.Imager.Core;
using Xunit;

namespace TorriVel.Imager.Tests
{
    public class NavigationTests
    {
        [Fact]
        public void BackFromDoneReturnsToPrepareAndHomeStartsAfresh()
        {
            var navigation = new WorkflowNavigation();
            // Showing the page that is already current adds no second history entry, so one Back
            // from Done lands on Prepare and the next on Questions.
            navigation.Show(WorkflowPage.Questions);
            navigation.Show(WorkflowPage.Prepare);
            navigation.Show(WorkflowPage.Prepare);
            navigation.Show(WorkflowPage.Done);
            navigation.Back();
            Assert.Equal(WorkflowPage.Prepare, navigation.Current);
            navigation.Back();
            Assert.Equal(WorkflowPage.Questions, navigation.Current);
            navigation.Show(WorkflowPage.Catalogue);
            // Showing Home clears the history. Back with nothing to go back to leaves the current
            // page as it is.
            navigation.Show(WorkflowPage.Home);
            Assert.False(navigation.CanGoBack);
            navigation.Back();
            Assert.Equal(WorkflowPage.Home, navigation.Current);
        }

        [Fact]
        public void ActiveStepFollowsThePageAndTheOperation()
        {
            var navigation = new WorkflowNavigation();
            navigation.Show(WorkflowPage.Catalogue);
            // On the Catalogue page the step stays 0 even while an inspection runs. On Prepare it
            // moves from 1 to 2 only once the second flag is set.
            Assert.Equal(0, navigation.ActiveStep(false, false, ""));
            Assert.Equal(0, navigation.ActiveStep(true, false, "inspect"));
            navigation.Show(WorkflowPage.Prepare);
            Assert.Equal(1, navigation.ActiveStep(false, false, ""));
            Assert.Equal(1, navigation.ActiveStep(true, false, "download"));
            Assert.Equal(2, navigation.ActiveStep(true, true, "writing"));
            navigation.Show(WorkflowPage.Done);
            Assert.Equal(3, navigation.ActiveStep(false, true, "verifying"));
        }

        [Fact]
        public void GuidesAndEnterpriseOfferFollowTheImageKind()
        {
            var pc = new ImageVariant { Product = "pc" };
            var device = new ImageVariant { Product = "sbc" };
            Assert.Equal(InstallationKind.Pc, InstallationGuides.Kind(pc, false));
            Assert.Equal(InstallationKind.Device, InstallationGuides.Kind(device, false));
            // When the second argument is true, the result is Other whatever the image's product.
            Assert.Equal(InstallationKind.Other, InstallationGuides.Kind(pc, true));
            // The links show on Home with no image and on Done for either kind. They are hidden
            // when the flag is set and on Prepare.
            Assert.True(EnterpriseLinks.Show(WorkflowPage.Home, null, false));
            Assert.True(EnterpriseLinks.Show(WorkflowPage.Done, pc, false));
            Assert.True(EnterpriseLinks.Show(WorkflowPage.Done, device, false));
            Assert.False(EnterpriseLinks.Show(WorkflowPage.Done, pc, true));
            Assert.False(EnterpriseLinks.Show(WorkflowPage.Prepare, pc, false));
        }
    }
}
