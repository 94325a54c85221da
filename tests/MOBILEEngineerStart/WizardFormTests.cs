/*
 * Checks that a wizard's Next button moves to the following tab only when ValidatePage accepts the
 * current page, using a two-page subclass whose validity the test sets directly.
 */
using MOBILEEngineer;
using RalveLin;
using Xunit;

namespace Tests.LicenceStarter
{
    [Collection("Forms")]
    public class WizardFormTests
    {
        private class TwoPageWizard : WizardForm
        {
            public bool Valid;

            public TwoPageWizard()
                : base(new HASPHelper())
            {
                _oMainTabControl.TabPages.Add("first");
                _oMainTabControl.TabPages.Add("second");
            }

            public int Page => _oMainTabControl.SelectedIndex;

            /// <summary>
            /// PerformClick raises Click only when the button can be selected, which is why the
            /// test shows the form before clicking.
            /// </summary>
            public void Next() => _oNextBtn.PerformClick();

            protected override bool ValidatePage(int piPageNumber) => Valid;
        }

        [Fact]
        public void NextMovesOnlyWhenTheCurrentPageValidates()
        {
            using (var wizard = new TwoPageWizard())
            {
                wizard.Show();

                wizard.Next();
                Assert.Equal(0, wizard.Page);

                wizard.Valid = true;
                wizard.Next();
                Assert.Equal(1, wizard.Page);
            }
        }
    }
}
