/*
 * Runs the real host on a free Kestrel port against a temporary data folder and drives the
 * controller over HTTP. One Server fixture, and with it one database, is shared by all tests of
 * the class, so each test uses its own customer and Kasse numbers and filters shared lists.
 * Helpers post or get JSON and turn a 204 answer into the default value, which is how null results
 * arrive.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DataManager;
using DataTypes.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using WebAPI.Controllers;
using Xunit;

namespace ralnonoServer.Tests
{
    // der echte Server über Kestrel, ein DataDir für den ganzen Lauf
    public class Server : WebApplicationFactory<Program>
    {
        /// <summary>
        /// A fresh temp folder per fixture, handed to the host as DataDir.
        /// </summary>
        public string DataDir = Directory.CreateTempSubdirectory("ralnono").FullName;
        public HttpClient Client;

        public Server()
        {
            // Port 0 lets the operating system choose a free port.
            UseKestrel(0);
            StartServer();
            Client = CreateClient();
            // The base ends in a slash, so relative URLs such as "Alive/KS3" resolve under
            // api/ralnonoServer/.
            Client.BaseAddress = new Uri(Client.BaseAddress, "api/ralnonoServer/");
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Program reads this as configuration DataDir and copies it to Manager.DataDir.
            builder.UseSetting("DataDir", DataDir);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // DisposeAsync ruft Dispose ein zweites Mal
            if (Directory.Exists(DataDir))
            {
                Directory.Delete(DataDir, true);
            }
        }
    }

    public class ServerTests : IClassFixture<Server>
    {
        private readonly Server server;

        public ServerTests(Server server)
        {
            this.server = server;
        }

        private async Task<T> Get<T>(string url) => await Read<T>(await server.Client.GetAsync(url));
        private async Task<T> Post<T>(string url, object body) => await Read<T>(await server.Client.PostAsJsonAsync(url, body));

        private static async Task<T> Read<T>(HttpResponseMessage r)
        {
            // Any error status fails the test here.
            r.EnsureSuccessStatusCode();
            // ASP.NET Core answers a null action result with 204 and no body, which becomes
            // default here, e.g. null for a missing Kunde.
            return r.StatusCode == HttpStatusCode.NoContent ? default : await r.Content.ReadFromJsonAsync<T>();
        }

        private Task<Kunde> NewKunde(string nr) => Post<Kunde>("AddUpdateKunde", new Kunde { RALNONOKundenID = nr, KundenDaten = new KundenDaten { Name = "Wirt" }, Passwort = "pw" });
        private Task<Kasse> NewKasse(string nr, Guid kundenID) => Post<Kasse>("AddUpdateKasse", new Kasse { KassenID = nr, Name = "Theke", KundenID = kundenID });
        /// <summary>
        /// The password travels as a JSON string body, the customer number in the path.
        /// </summary>
        private Task<string> LoginAs(string nr, string passwort) => Post<string>($"ID_Login/{nr}", passwort);
        private Task<List<CoronaInfo>> CoronaList(string kd, bool nurOffene) => Get<List<CoronaInfo>>($"GetCoronaInfoList/{kd}/{nurOffene}");
        /// <summary>
        /// Path segments follow the CreateCoronaInfo parameters in order, ending with AnzPers 2 and
        /// no advertisement consent.
        /// </summary>
        private Task<bool> NewGast(string kd, Guid tisch, string vorname) => Get<bool>($"CreateCoronaInfo/{kd}/T1/{tisch}/Herr/{vorname}/Muster/Weg 1/12345/Ort/0123/a@b.de/2/false");

        private Task<byte> Upload(string url, int nr, byte[] data, int len = -1, int check = -1)
        {
            // Computes the XOR check as the server does, e.g. {1, 2} gives 3; len or check below 0
            // means the real value is sent, otherwise the given one forces a rejection. The fixed
            // 2 fills the MaxPaket segment.
            byte xor = data.Aggregate((byte)0, (a, b) => (byte)(a ^ b));
            return Post<byte>($"{url}/{nr}/2/{(len < 0 ? data.Length : len)}/{(check < 0 ? xor : check)}", data);
        }

        [Fact]
        public async Task Version()
        {
            // The empty path returns the controller's version, RALNONO the Manager's.
            Assert.Equal(ralnonoServerController.Version, await Get<string>(""));
            Assert.Equal(Manager.Version, await Get<string>("RALNONO"));
        }

        [Fact]
        public async Task ResetManagerDropsLoginsButKeepsData()
        {
            await NewKunde("K2");
            string token = await LoginAs("K2", "pw");
            // Tokens live in Manager memory while customers are in the database, so after the
            // reset the login is gone but the Kunde is still found.
            Assert.True(await Get<bool>("ResetManager/K2"));
            Assert.False(await Get<bool>($"ID_ValidToken/{token}/K2"));
            Assert.NotNull(await Get<Kunde>("GetKundeByRALNONOKdNr/K2"));
        }

        [Fact]
        public async Task Heartbeat()
        {
            // Without a matching Kasse, Alive writes nothing and there are no details.
            Assert.False(await Get<bool>("Alive/KS3"));
            Assert.Null(await Get<KasseDetails>("GetKassenDetails/KS3"));
            Kunde kd = await NewKunde("K3");
            await NewKasse("KS3", kd.ID);
            Assert.True(await Get<bool>("Alive/KS3"));
            Assert.True(await Get<bool>("SetClientVersion/KS3/2.1"));
            KasseDetails details = await Get<KasseDetails>("GetKassenDetails/KS3");
            // The IP comes from the loopback connection of the test client.
            Assert.Equal("127.0.0.1", details.IP);
            Assert.Equal("2.1", details.ClientVersion);
            Assert.Single(await Get<List<KasseDetails>>($"GetKassenDetailsListeForKunde/{kd.ID}"));
        }

        [Fact]
        public async Task Kunden()
        {
            Kunde kd = await NewKunde("K4");
            Assert.NotEqual(Guid.Empty, kd.ID);
            kd.KundenDaten.Name = "Neu";
            // Posting an object with a known ID updates in place and keeps the ID.
            Assert.Equal(kd.ID, (await Post<Kunde>("AddUpdateKunde", kd)).ID);
            Assert.Equal("Neu", (await Get<Kunde>("GetKundeByRALNONOKdNr/K4")).KundenDaten.Name);
            Assert.Contains(await Get<List<Kunde>>("GetKundenListe"), k => k.ID == kd.ID);
            Assert.True(await Get<bool>($"DeleteKundeByID/{kd.ID}"));
            // The row is gone, so the delete count is 0 and the result false.
            Assert.False(await Get<bool>($"DeleteKundeByID/{kd.ID}"));
        }

        [Fact]
        public async Task ServiceBuchung()
        {
            var sb = new KundenServiceBuchung { Datum = DateTime.Today, Text = "Wartung" };
            // Unknown customer number: 204, read as null.
            Assert.Null(await Post<KundenServiceBuchung>("AddUpdateServiceBuchung/K5", sb));
            Kunde kd = await NewKunde("K5");
            sb = await Post<KundenServiceBuchung>("AddUpdateServiceBuchung/K5", sb);
            Assert.Equal(kd.ID, sb.KundenID);
            sb.Text = "Update";
            // This post carries the ID from the first, so it updates, and Single below confirms no
            // second booking.
            await Post<KundenServiceBuchung>("AddUpdateServiceBuchung/K5", sb);
            Assert.Equal("Update", Assert.Single((await Get<Kunde>("GetKundeByRALNONOKdNr/K5")).ServiceBuchungen).Text);
        }

        [Fact]
        public async Task Kassen()
        {
            Kunde kd = await NewKunde("K6");
            Kasse ka = await NewKasse("KS6", kd.ID);
            Assert.Contains(await Get<List<Kasse>>("GetKassenListe"), k => k.ID == ka.ID);
            Assert.Single(await Get<List<Kasse>>($"GetKassenListeForKunde/{kd.ID}"));
            Assert.Equal(ka.ID, (await Get<Kasse>("GetKasseByRALNONOKsNr/KS6")).ID);
            Assert.True(await Get<bool>($"DeleteKasseByID/{ka.ID}"));
            Assert.False(await Get<bool>($"DeleteKasseByID/{ka.ID}"));
        }

        [Fact]
        public async Task Module()
        {
            Modul m = await Post<Modul>("AddUpdateModul", new Modul { Name = "Lager" });
            m.Name = "Küche";
            await Post<Modul>("AddUpdateModul", m);
            // AddUpdate returned the generated ModulID, so the rename hit the same row.
            Assert.Equal("Küche", (await Get<Modul>($"GetModuleByID/{m.ModulID}")).Name);
        }

        [Fact]
        public async Task KasseModulAblauf()
        {
            Guid ka = Guid.NewGuid(), m = Guid.NewGuid();
            await Post<KasseModulAblauf>("AddUpdateKasseModulAblauf", new KasseModulAblauf { KassenID = ka, ModulID = m, Ablauf = DateTime.Today });
            await Post<KasseModulAblauf>("AddUpdateKasseModulAblauf", new KasseModulAblauf { KassenID = ka, ModulID = m, Ablauf = DateTime.Today.AddDays(9) });
            await Post<KasseModulAblauf>("AddUpdateKasseModulAblauf", new KasseModulAblauf { KassenID = ka, ModulID = Guid.NewGuid(), Ablauf = DateTime.Today });
            // The same pair twice updates Ablauf, and a different module adds a row, giving 2 rows
            // for the Kasse.
            Assert.Equal(DateTime.Today.AddDays(9), (await Get<KasseModulAblauf>($"GetKasseModulAblauf/{ka}/{m}")).Ablauf);
            Assert.Equal(2, (await Get<List<KasseModulAblauf>>($"GetKasseModulAblaufListForKasse/{ka}")).Count);
            Assert.True(await Get<bool>($"DeleteKasseModulAblauf/{ka}"));
            // All rows of the Kasse went in one delete, so the repeat finds none.
            Assert.False(await Get<bool>($"DeleteKasseModulAblauf/{ka}"));
        }

        [Fact]
        public async Task Kassenlizenz()
        {
            var lic = new KassenLizenz { KundenID = Guid.NewGuid(), KassenID = Guid.NewGuid(), Ablauf = DateTime.Today };
            await Post<KassenLizenz>("AddUpdateKassenlizenz", lic);
            lic.Ablauf = DateTime.Today.AddYears(1);
            await Post<KassenLizenz>("AddUpdateKassenlizenz", lic);
            // Same composite key twice, so the later Ablauf wins.
            Assert.Equal(lic.Ablauf, (await Get<KassenLizenz>($"GetKasseLicByKdIDKaID/{lic.KundenID}/{lic.KassenID}")).Ablauf);
        }

        [Fact]
        public async Task CoronaGaeste()
        {
            Assert.True(await NewGast("G10", Guid.NewGuid(), "Anna"));
            await NewGast("G10", Guid.NewGuid(), "Berta");
            List<CoronaInfo> liste = await CoronaList("G10", false);
            Assert.Equal(new[] { "Anna", "Berta" }, liste.Select(c => c.Vorname));
            // The first guest leaves; only Berta remains open.
            Assert.True(await Get<bool>($"SetCoronaInfoGastWeg/G10/{liste[0].ID}"));
            Assert.False(await Get<bool>($"SetCoronaInfoGastWeg/{Guid.NewGuid()}"));
            Assert.Equal("Berta", Assert.Single(await CoronaList("G10", true)).Vorname);
            // The limit is one day back and both rows are newer, so they stay; with 0 days the
            // limit is now and both go.
            Assert.True(await Get<bool>("CoronaClearOld/G10/1"));
            Assert.Equal(2, (await CoronaList("G10", false)).Count);
            await Get<bool>("CoronaClearOld/G10/0");
            Assert.Empty(await CoronaList("G10", false));
        }

        [Fact]
        public async Task QuickSplitTable()
        {
            await NewGast("G11", Guid.NewGuid(), "Anna");
            Guid tisch2 = Guid.NewGuid();
            // The copy is a new row with Anna's details at table T2; the original row stays.
            Guid neu = await Get<Guid>($"QuickSplitTable/G11/{(await CoronaList("G11", false))[0].ID}/{tisch2}/T2");
            CoronaInfo kopie = (await CoronaList("G11", false)).Single(c => c.ID == neu);
            Assert.Equal(("Anna", tisch2, "T2"), (kopie.Vorname, kopie.TischID, kopie.TischName));
            // An unknown source ID gives Guid.Empty.
            Assert.Equal(Guid.Empty, await Get<Guid>($"QuickSplitTable/{Guid.NewGuid()}/{tisch2}/T2"));
        }

        [Fact]
        public async Task CoronaDoubles()
        {
            Guid tisch = Guid.NewGuid();
            await NewGast("G12", tisch, "Anna");
            await NewGast("G12", tisch, "Anna");
            await NewGast("G12", tisch, "Berta");
            List<CoronaInfo> liste = await CoronaList("G12", false);
            // FindDoubles scans all customers, so the result is narrowed to G12; of the two Annas
            // the later one, liste[1], is the double.
            CoronaInfo doppelt = Assert.Single(await Get<List<CoronaInfo>>("CoronaFindDoubles"), c => c.KundenID == "G12");
            Assert.Equal(liste[1].ID, doppelt.ID);
            Assert.True(await Post<bool>("CoronaClearDoubles", new List<Guid> { doppelt.ID }));
            // Deleting it leaves the first Anna and Berta in Kommt order.
            Assert.Equal(new[] { liste[0].ID, liste[2].ID }, (await CoronaList("G12", false)).Select(c => c.ID));
        }

        [Fact]
        public async Task KundenDokumente()
        {
            // Two bytes against length 3 give 1; check 7 against XOR 3 gives 2; neither writes a
            // file.
            Assert.Equal(1, await Upload("UploadFileCorona/G13/Datenschutz.pdf", 1, new byte[] { 1, 2 }, len: 3));
            Assert.Equal(2, await Upload("UploadFileCorona/G13/Datenschutz.pdf", 1, new byte[] { 1, 2 }, check: 7));
            Assert.False(await Get<bool>("HasDatenschutz/G13"));
            Assert.Equal(0, await Upload("UploadFileCorona/G13/Datenschutz.pdf", 1, new byte[] { 1, 2 }));
            // Packet 2 appends, so the file holds 1, 2, 3.
            Assert.Equal(0, await Upload("UploadFileCorona/G13/Datenschutz.pdf", 2, new byte[] { 3 }));
            Assert.True(await Get<bool>("HasDatenschutz/G13"));
            Assert.False(await Get<bool>("HasKarte/G13"));
            // No Karte was uploaded, so its name comes back null.
            KundenDokumente doku = await Get<KundenDokumente>($"GetTableInfo/G13/T1/{Guid.NewGuid()}");
            Assert.Equal(("Datenschutz.pdf", null), (doku.Datenschutz, doku.Karte));
            Assert.Equal(new byte[] { 1, 2, 3 }, doku.DatenschutzDatei);
            Assert.True(await Get<bool>("DeleteGastFiles/G13"));
            Assert.False(await Get<bool>("HasDatenschutz/G13"));
        }

        [Fact]
        public async Task VersionDateien()
        {
            // Reads the result straight from the fixture's data folder.
            string datei = Path.Combine(server.DataDir, "Versionen", "1.4", "app.exe");
            Assert.Equal(0, await Upload("UploadFile/1.4/app.exe", 1, new byte[] { 9, 8 }));
            Assert.Equal(new byte[] { 9, 8 }, File.ReadAllBytes(datei));
            Assert.True(await Get<bool>("ClearVersionDirectory/1.4"));
            Assert.False(File.Exists(datei));
        }

        [Fact]
        public async Task KassenDateien()
        {
            Assert.Empty(await Get<List<string>>("GetFilesInKassenDir/KS15"));
            // 70000 bytes exceed one 65536-byte packet and split into 2; (byte)i wraps every 256.
            byte[] inhalt = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
            // Places the file directly in the Kasse folder the endpoints read from.
            Directory.CreateDirectory(Path.Combine(server.DataDir, "Kassen", "KS15"));
            File.WriteAllBytes(Path.Combine(server.DataDir, "Kassen", "KS15", "daten.bin"), inhalt);
            Assert.Equal(new[] { "daten.bin" }, await Get<List<string>>("GetFilesInKassenDir/KS15"));
            Assert.Equal(-1, await Get<int>("PrepareKassenFileDownload/KS15/fehlt.bin"));
            Assert.Equal(2, await Get<int>("PrepareKassenFileDownload/KS15/daten.bin"));
            byte[] geladen = (await Get<byte[]>("KassenFileDownloadChunk/1")).Concat(await Get<byte[]>("KassenFileDownloadChunk/2")).ToArray();
            Assert.Equal(inhalt, geladen);
            // *.bin is a search pattern; the second call matches nothing and returns false.
            Assert.True(await Get<bool>("DeleteFilesInKassenDir/KS15/*.bin"));
            Assert.False(await Get<bool>("DeleteFilesInKassenDir/KS15/*.bin"));
        }

        [Fact]
        public async Task LizenzUndUpdate()
        {
            // No Kasse KS16 exists yet, so no license; the date travels as ticks.
            Assert.False(await Get<bool>($"CreateLicense/KS16/{DateTime.Today.Ticks}"));
            await NewKasse("KS16", Guid.NewGuid());
            Assert.True(await Get<bool>($"CreateLicense/KS16/{DateTime.Today.Ticks}"));
            using (JsonDocument lic = JsonDocument.Parse(File.ReadAllText(Path.Combine(server.DataDir, "Kassen", "KS16", "KS16.lic"))))
            {
                // The .lic JSON keeps Ablauf readable as the same date.
                Assert.Equal(DateTime.Today, lic.RootElement.GetProperty("Ablauf").GetDateTime());
            }
            // Version 9.9 has no folder, so no update.
            Assert.False(await Get<bool>($"CreateUpdate/KS16/{DateTime.Today.Ticks}/9.9"));
            await Upload("UploadFile/1.6/app.exe", 1, new byte[] { 1 });
            Assert.True(await Get<bool>($"CreateUpdate/KS16/{DateTime.Today.Ticks}/1.6"));
            // The Kasse folder holds the copied app.exe and the license; Order makes the
            // comparison independent of listing order.
            Assert.Equal(new[] { "app.exe", "KS16.lic" }, (await Get<List<string>>("GetFilesInKassenDir/KS16")).Order());
        }

        [Fact]
        public async Task Login()
        {
            await NewKunde("K17");
            Assert.Equal("", await LoginAs("K17", "falsch"));
            // das Passwort steht nicht in der URL
            Assert.False((await server.Client.GetAsync("ID_Login/K17/pw")).IsSuccessStatusCode);
            string token = await LoginAs("K17", "pw");
            Assert.True(await Get<bool>($"ID_ValidToken/{token}/K17"));
            Assert.True(await Get<bool>($"ID_Logout/{token}/K17"));
            Assert.False(await Get<bool>($"ID_ValidToken/{token}/K17"));
            // The token is already gone, so a second logout fails.
            Assert.False(await Get<bool>($"ID_Logout/{token}/K17"));
        }

        [Fact]
        public async Task Gutscheine()
        {
            await NewKunde("K18");
            await NewKunde("K18b");
            // An invalid token gives null through a 204.
            Assert.Null(await Get<GS_KdKarte>("GS_CreateNew/ungueltig/K18/10"));
            string token = await LoginAs("K18", "pw");
            // 10.5 is read as the decimal Wert.
            GS_KdKarte karte = await Get<GS_KdKarte>($"GS_CreateNew/{token}/K18/10.5");
            karte.Wert = 4;
            Assert.Equal(4, (await Post<GS_KdKarte>($"GS_Update/{token}/K18", karte)).Wert);
            Assert.Equal(4, (await Get<GS_KdKarte>($"GS_Get/{token}/K18/{karte.ID}")).Wert);
            Assert.Single(await Get<List<GS_KdKarte>>($"GS_GetList/{token}/K18"));
            string fremd = await LoginAs("K18b", "pw");
            // K18b's token is valid only for K18b, and the card belongs to K18, so nothing is
            // found.
            Assert.Null(await Get<GS_KdKarte>($"GS_Get/{fremd}/K18b/{karte.ID}"));
        }

        [Fact]
        public async Task Finanzamtmeldung()
        {
            // ID is left empty, so the server assigns one.
            Assert.True(await Post<bool>("Finanzamtmeldung", new FinanzamtMeldungen { Seriennummer = "SN19" }));
            Assert.Contains(await Get<List<FinanzamtMeldungen>>("GetFinanzamtmeldungen"), f => f.Seriennummer == "SN19");
        }

        [Fact]
        public async Task Geraete()
        {
            Assert.False(await Get<bool>("Entrance/Tuer20"));
            // Status ON counts as on regardless of case.
            await Get<bool>("DEV_Update/Tuer20/ON");
            Assert.True(await Get<bool>("Entrance/Tuer20"));
            // The same endpoint also takes an MQTT_Objects body; off closes the entrance.
            await Post<bool>("DEV_Update", new MQTT_Objects { Device_name = "Tuer20", Status = "off" });
            Assert.False(await Get<bool>("Entrance/Tuer20"));
        }
    }
}
