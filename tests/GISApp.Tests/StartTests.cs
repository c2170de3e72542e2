/*
 * Checks the first screen. With a new empty data folder the login page appears and the start is
 * logged; after a login, a restart on the same folder opens the flyout with the map page.
 */
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace GISApp.Tests
{
    [Collection("App")]
    public class StartTests
    {
        readonly Serverfixture server;

        public StartTests(Serverfixture server) => this.server = server;

        [Fact]
        public void OhneConfigZeigtLoginSeite()
        {
            Testgeraet.Starte();

            Assert.IsType<LoginPage>(DeviceScreen.CurrentPage);
            Assert.Equal("Zugangsdaten", DeviceScreen.CurrentPage.Title);
            Assert.Contains("Programmstart", Testgeraet.Log);
        }

        [Fact]
        public void MitConfigZeigtKarteImMenue()
        {
            Testgeraet.StarteAngemeldet(server);
            string daten = Testgeraet.Daten;

            // The restart uses the folder the login left behind, not a new one.
            Testgeraet.Starte(daten);

            Assert.IsType<FlyoutPage>(Application.Current.MainPage);
            Assert.IsType<MainPage>(DeviceScreen.CurrentPage);
            Assert.NotNull(DeviceScreen.Map);
            // The menu's outbox entry shows a count, zero with no waiting records.
            Assert.Contains("Postausgang (0)", DeviceScreen.Show());
        }
    }
}
