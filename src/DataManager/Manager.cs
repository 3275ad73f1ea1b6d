/*
 * Keeps the server's data in a SQLite database through short-lived RalnonoContext instances and in
 * folders under DataDir, while login tokens, device states and one prepared download stay in
 * memory on the instance. Database work goes through three helpers: AddUpdate inserts or
 * overwrites by key, Add inserts, and Query runs a lambda against a fresh context that is disposed
 * right after. Files arrive as XOR-checked packets that start or extend a file, and downloads are
 * read whole into a buffer and handed out in 64 KiB slices. DataDir must be set before the
 * constructor runs, because the constructor creates that folder and the database schema.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using DataTypes.Models;
using Microsoft.EntityFrameworkCore;

namespace DataManager
{
    public class Manager
    {
        public static string Version = "ralnonoServer Manager 1.0";
        /// <summary>
        /// Root for the database file and the Kunden, Kassen and Versionen folders; read by the
        /// constructor and by RalnonoContext, so it has to be assigned before either is created.
        /// </summary>
        public static string DataDir;
        /// <summary>
        /// Download slice size: 64 * 1024 = 65536 bytes.
        /// </summary>
        private const int PaketGroesse = 64 * 1024;

        // nur im Speicher dieses Managers
        private ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Last status per device name, written by DEV_Update and read by Entrance.
        /// </summary>
        private ConcurrentDictionary<string, string> devices = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Whole file loaded by PrepareKassenFileDownload; there is one slot per Manager, so each
        /// prepare replaces the previous buffer and chunk requests slice the most recent one.
        /// </summary>
        private byte[] downloadDatei;

        public Manager()
        {
            // CreateDirectory does nothing if the folder already exists; EnsureCreated builds the
            // schema only when the database is absent and leaves an existing database as it is.
            Directory.CreateDirectory(DataDir);
            using (var db = new RalnonoContext())
            {
                db.Database.EnsureCreated();
            }
        }

        public string GetVersionInformation()
        {
            return Version;
        }

        /// <summary>
        /// Each helper maps an ID to a folder under DataDir, e.g. KassenDir("KS15") gives
        /// DataDir/Kassen/KS15; the ID is combined as given.
        /// </summary>
        private static string KundenDir(string KundenID) => Path.Combine(DataDir, "Kunden", KundenID);
        private static string KassenDir(string KassenID) => Path.Combine(DataDir, "Kassen", KassenID);
        private static string VersionsDir(string Version) => Path.Combine(DataDir, "Versionen", Version);

        // Einfügen, wenn der Schlüssel unbekannt ist, sonst aktualisieren
        private static T AddUpdate<T>(T item, params object[] key) where T : class
        {
            using (var db = new RalnonoContext())
            {
                // Find returns null for an unknown key, including Guid.Empty on a new object, so
                // the item is added and EF generates its Guid key; e.g. a new Kunde with ID
                // Guid.Empty comes back with a fresh ID.
                if (db.Find<T>(key) == null)
                {
                    db.Add(item);
                }
                else
                {
                    // Find left the stored row tracked under the same key, and Update on the
                    // caller's separate instance would clash with it without this clear. Update
                    // then marks every property as modified, so the stored row takes all of item's
                    // values.
                    db.ChangeTracker.Clear();
                    db.Update(item);
                }
                db.SaveChanges();
                // The item goes back to the caller with any generated key filled in.
                return item;
            }
        }

        private static T Add<T>(T item) where T : class
        {
            using (var db = new RalnonoContext())
            {
                db.Add(item);
                db.SaveChanges();
                return item;
            }
        }

        /// <summary>
        /// The lambda must finish its work, e.g. ToList or Find, inside the call; the context is
        /// disposed when it returns, so returned entities are detached and later edits to them are
        /// not saved.
        /// </summary>
        private static TResult Query<TResult>(Func<RalnonoContext, TResult> query)
        {
            using (var db = new RalnonoContext())
            {
                return query(db);
            }
        }

        #region Kassen
        private bool SetKassenDetails(string KassenID, Action<KasseDetails> set)
        {
            using (var db = new RalnonoContext())
            {
                // Writes only for a KassenID that exists in Kassen; otherwise returns false
                // without changes.
                if (!db.Kassen.Any(k => k.KassenID == KassenID))
                {
                    return false;
                }
                // The details row is created on first use; set then changes the tracked entity and
                // SaveChanges stores it as an insert or an update.
                KasseDetails kd = db.KassenDetails.Find(KassenID) ?? db.KassenDetails.Add(new KasseDetails { KassenID = KassenID }).Entity;
                set(kd);
                db.SaveChanges();
                return true;
            }
        }

        public bool Alive(string KassenID, string IP)
        {
            // Time is local server time; IP is stored as the caller passed it.
            return SetKassenDetails(KassenID, kd => { kd.LetzterKontakt = DateTime.Now; kd.IP = IP; });
        }

        public bool SetClientVersion(string KassenID, string Version)
        {
            return SetKassenDetails(KassenID, kd => kd.ClientVersion = Version);
        }

        public KasseDetails GetKassenDetails(string KassenID)
        {
            return Query(db => db.KassenDetails.Find(KassenID));
        }

        public List<KasseDetails> GetKassenDetailsListeForKunde(Guid KundenID)
        {
            // Inner join on the string KassenID: Kassen of this customer that never reported
            // through Alive or SetClientVersion have no details row and are left out.
            return Query(db => (from k in db.Kassen
                                where k.KundenID == KundenID
                                join d in db.KassenDetails on k.KassenID equals d.KassenID
                                select d).ToList());
        }

        public List<Kasse> GetKassenListe()
        {
            return Query(db => db.Kassen.ToList());
        }

        public List<Kasse> GetKassenListeForKunde(Guid KundenID)
        {
            return Query(db => db.Kassen.Where(k => k.KundenID == KundenID).ToList());
        }

        public Kasse GetKasseByRALNONOKsNr(string RALNONOKsNr)
        {
            // Looks up by the string KassenID, not the Guid ID; null when none matches.
            return Query(db => db.Kassen.FirstOrDefault(k => k.KassenID == RALNONOKsNr));
        }

        public Kasse AddUpdateKasse(Kasse Ka)
        {
            // Keyed by the Guid ID only: a known ID overwrites that row, and any other ID inserts
            // a new one.
            return AddUpdate(Ka, Ka.ID);
        }

        public bool DeleteKasseByID(Guid ID)
        {
            // ExecuteDelete runs straight in the database and returns the row count, so deleting
            // one ID twice gives true, then false.
            return Query(db => db.Kassen.Where(k => k.ID == ID).ExecuteDelete() > 0);
        }
        #endregion

        #region Kunden
        public List<Kunde> GetKundenListe()
        {
            // ServiceBuchungen is not included here, so that list is not loaded on the returned
            // customers; GetKundeByRALNONOKdNr loads it.
            return Query(db => db.Kunden.ToList());
        }

        public Kunde GetKundeByRALNONOKdNr(string RALNONOKdNr)
        {
            // Include loads the bookings with the customer; the owned KundenDaten comes along
            // without an Include.
            return Query(db => db.Kunden.Include(k => k.ServiceBuchungen).FirstOrDefault(k => k.RALNONOKundenID == RALNONOKdNr));
        }

        public Kunde AddUpdateKunde(Kunde Kd)
        {
            return AddUpdate(Kd, Kd.ID);
        }

        public bool DeleteKundeByID(Guid ID)
        {
            return Query(db => db.Kunden.Where(k => k.ID == ID).ExecuteDelete() > 0);
        }

        public KundenServiceBuchung AddUpdateServiceBuchung(string RALNONOKdNr, KundenServiceBuchung SB)
        {
            // The booking is tied to the customer's Guid ID found by customer number, overwriting
            // any KundenID the caller sent; an unknown number gives null and nothing is saved.
            Kunde kd = Query(db => db.Kunden.FirstOrDefault(k => k.RALNONOKundenID == RALNONOKdNr));
            if (kd == null)
            {
                return null;
            }
            SB.KundenID = kd.ID;
            return AddUpdate(SB, SB.ID);
        }
        #endregion

        #region Module und Lizenzen
        public Modul GetModuleByID(Guid mID)
        {
            return Query(db => db.Module.Find(mID));
        }

        public Modul AddUpdateModul(Modul m)
        {
            return AddUpdate(m, m.ModulID);
        }

        public KasseModulAblauf GetKasseModulAblauf(Guid kaID, Guid mID)
        {
            // Find takes the composite key in the declared order, KassenID then ModulID.
            return Query(db => db.KasseModulAblaeufe.Find(kaID, mID));
        }

        public List<KasseModulAblauf> GetKasseModulAblaufListForKasse(Guid kaID)
        {
            return Query(db => db.KasseModulAblaeufe.Where(k => k.KassenID == kaID).ToList());
        }

        public KasseModulAblauf AddUpdateKasseModulAblauf(KasseModulAblauf kma)
        {
            // One row per KassenID and ModulID pair: posting the same pair again replaces its
            // Ablauf.
            return AddUpdate(kma, kma.KassenID, kma.ModulID);
        }

        public bool DeleteKasseModulAblauf(Guid kaID)
        {
            // Deletes every module row of that Kasse at once; true if at least one was there.
            return Query(db => db.KasseModulAblaeufe.Where(k => k.KassenID == kaID).ExecuteDelete() > 0);
        }

        public KassenLizenz GetKasseLicByKdIDKaID(Guid KdID, Guid KaID)
        {
            // Key order is KundenID then KassenID, as declared on KassenLizenz.
            return Query(db => db.KassenLizenzen.Find(KdID, KaID));
        }

        public KassenLizenz AddUpdateKassenlizenz(KassenLizenz kLic)
        {
            return AddUpdate(kLic, kLic.KundenID, kLic.KassenID);
        }
        #endregion

        #region Corona
        public bool CreateCoronaInfo(string KundenID, string TischName, Guid TischID, string Anrede, string Vorname, string Name, string Strasse, string Plz, string Ort, string Telefon, string Email, int AnzPers, bool SaveDataforAdvertisement)
        {
            // Kommt is stamped now and Geht stays null, so the guest counts as open; failures
            // surface as exceptions from SaveChanges, otherwise the result is true.
            Add(new CoronaInfo
            {
                ID = Guid.NewGuid(), KundenID = KundenID, TischName = TischName, TischID = TischID, Anrede = Anrede, Vorname = Vorname, Name = Name,
                Strasse = Strasse, Plz = Plz, Ort = Ort, Telefon = Telefon, Email = Email, AnzPers = AnzPers, SaveDataforAdvertisement = SaveDataforAdvertisement, Kommt = DateTime.Now
            });
            return true;
        }

        public List<CoronaInfo> GetCoronaInfoList(string KundenID, bool NurOffene)
        {
            // With NurOffene false the Geht test is skipped and every row of the customer is
            // returned; with true only guests without Geht; both oldest first.
            return Query(db => db.CoronaInfos.Where(c => c.KundenID == KundenID && (!NurOffene || c.Geht == null)).OrderBy(c => c.Kommt).ToList());
        }

        public bool CoronaClearOld(string KundenID, int Tage)
        {
            // Rows with Kommt before now minus Tage days are removed; e.g. Tage 1 keeps everything
            // from the last 24 hours, while Tage 0 removes every row stamped before this moment.
            DateTime grenze = DateTime.Now.AddDays(-Tage);
            Query(db => db.CoronaInfos.Where(c => c.KundenID == KundenID && c.Kommt < grenze).ExecuteDelete());
            return true;
        }

        public bool SetCoronaInfoGastWeg(Guid CoronaID)
        {
            // Sets Geht to now in the database without loading the row; a second call overwrites
            // the earlier time, and an unknown ID gives false.
            return Query(db => db.CoronaInfos.Where(c => c.ID == CoronaID).ExecuteUpdate(s => s.SetProperty(c => c.Geht, DateTime.Now)) > 0);
        }

        public Guid QuickSplitTable(Guid CoronaID, Guid TischID2, string TischName2)
        {
            // The found entity is detached once Query returns, so changing it leaves the stored
            // row alone; with a new ID, table and Kommt and Geht cleared, Add inserts it as a
            // second visit with the same guest details. An unknown ID gives Guid.Empty.
            CoronaInfo ci = Query(db => db.CoronaInfos.Find(CoronaID));
            if (ci == null)
            {
                return Guid.Empty;
            }
            ci.ID = Guid.NewGuid();
            ci.TischID = TischID2;
            ci.TischName = TischName2;
            ci.Kommt = DateTime.Now;
            ci.Geht = null;
            return Add(ci).ID;
        }

        // Doppelte: gleicher Kunde, Tisch, Vor- und Nachname am selben Tag, ohne den frühesten
        public List<CoronaInfo> CoronaFindDoubles()
        {
            // AsEnumerable pulls every CoronaInfo of all customers into memory; grouping there
            // keeps the Kommt order inside each group, so Skip(1) drops the earliest. E.g. Anna at
            // 10:00 and 10:05 at one table on one day returns only the 10:05 row; names compare
            // case-sensitively and a visit after midnight falls on a new day.
            return Query(db => db.CoronaInfos.AsEnumerable().OrderBy(c => c.Kommt)
                .GroupBy(c => (c.KundenID, c.TischID, c.Vorname, c.Name, c.Kommt.Date))
                .SelectMany(g => g.Skip(1)).ToList());
        }

        public bool CoronaClearDoubles(List<Guid> CoronaIDs)
        {
            // IDs not present are ignored and an empty list deletes nothing; the result is true
            // either way.
            Query(db => db.CoronaInfos.Where(c => CoronaIDs.Contains(c.ID)).ExecuteDelete());
            return true;
        }
        #endregion

        #region Dateien
        // Paket 1 beginnt die Datei neu, weitere werden angehängt; 1 = falsche Länge, 2 = falsches Prüfbyte
        private static byte Upload(string dir, string FileName, int PaketNr, int PaketLen, byte CheckByte, byte[] Content)
        {
            // Both checks run before the folder or file is touched, so a rejected packet changes
            // nothing on disk.
            if (Content.Length != PaketLen)
            {
                return 1;
            }
            // XOR over all bytes, e.g. {1, 2} gives 3; an empty packet gives 0.
            byte check = 0;
            foreach (byte b in Content)
            {
                check ^= b;
            }
            if (check != CheckByte)
            {
                return 2;
            }
            Directory.CreateDirectory(dir);
            // Only 1 versus any other number matters here; later numbers are not checked against
            // each other, so the bytes land in the order the calls arrive.
            using (var fs = new FileStream(Path.Combine(dir, FileName), PaketNr == 1 ? FileMode.Create : FileMode.Append))
            {
                fs.Write(Content);
            }
            return 0;
        }

        private static bool ClearDirectory(string dir)
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            // Afterwards dir exists and is empty; deletion errors propagate as exceptions rather
            // than a false result.
            Directory.CreateDirectory(dir);
            return true;
        }

        private static string GastDatei(string KundenID, string Name)
        {
            string dir = KundenDir(KundenID);
            // Matches by name prefix, e.g. "Datenschutz" finds Datenschutz.pdf; returns the full
            // path of the first file listed, or null when the folder or a match is missing.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, Name + "*").FirstOrDefault() : null;
        }

        public byte UploadFileCorona(string KundenID, string FileName, int PaketNr, int MaxPaket, int PaketLen, byte CheckByte, byte[] Content)
        {
            // Stored in the customer's folder, where HasDatenschutz, HasKarte and GetTableInfo
            // look for it by prefix.
            return Upload(KundenDir(KundenID), FileName, PaketNr, PaketLen, CheckByte, Content);
        }

        public bool DeleteGastFiles(string KundenID)
        {
            // Removes all of the customer's uploaded files and leaves the folder empty.
            return ClearDirectory(KundenDir(KundenID));
        }

        public bool HasDatenschutz(string KundenID)
        {
            return GastDatei(KundenID, "Datenschutz") != null;
        }

        public bool HasKarte(string KundenID)
        {
            return GastDatei(KundenID, "Karte") != null;
        }

        public KundenDokumente GetTableInfo(string KundenID)
        {
            string ds = GastDatei(KundenID, "Datenschutz");
            string karte = GastDatei(KundenID, "Karte");
            // A missing file gives null for its name, since Path.GetFileName passes null through,
            // and null for its content.
            return new KundenDokumente
            {
                Datenschutz = Path.GetFileName(ds),
                DatenschutzDatei = ds == null ? null : File.ReadAllBytes(ds),
                Karte = Path.GetFileName(karte),
                KarteDatei = karte == null ? null : File.ReadAllBytes(karte)
            };
        }

        public bool ClearVersionDirectory(string Version)
        {
            // Empties the version folder so the next UploadFile packets start from nothing.
            return ClearDirectory(VersionsDir(Version));
        }

        public byte UploadFile(string Version, string FileName, int PaketNr, int MaxPaket, int PaketLen, byte CheckByte, byte[] Content)
        {
            return Upload(VersionsDir(Version), FileName, PaketNr, PaketLen, CheckByte, Content);
        }

        public List<string> GetFilesInKassenDir(string KassenID)
        {
            string dir = KassenDir(KassenID);
            // Returns bare file names; a Kasse without a folder gets an empty list.
            return Directory.Exists(dir) ? Directory.GetFiles(dir).Select(Path.GetFileName).ToList() : new List<string>();
        }

        // gibt die Anzahl der Pakete zurück, -1 wenn die Datei fehlt
        public int PrepareKassenFileDownload(string KassenID, string fileName)
        {
            string datei = Path.Combine(KassenDir(KassenID), fileName);
            if (!File.Exists(datei))
            {
                return -1;
            }
            downloadDatei = File.ReadAllBytes(datei);
            // Rounds up: 70000 bytes give (70000 + 65535) / 65536 = 2 packets, an empty file gives
            // 0.
            return (downloadDatei.Length + PaketGroesse - 1) / PaketGroesse;
        }

        // Pakete ab 1
        public byte[] KassenFileDownloadChunk(int paketNr)
        {
            // Packet n starts at (n - 1) * 65536 and the last one is shorter, e.g. packet 2 of
            // 70000 bytes holds 4464; numbers past the end yield an empty array. Needs a prior
            // PrepareKassenFileDownload, as the buffer is null before it.
            return downloadDatei.Skip((paketNr - 1) * PaketGroesse).Take(PaketGroesse).ToArray();
        }

        public bool DeleteFilesInKassenDir(string KassenID, string fileName)
        {
            string dir = KassenDir(KassenID);
            // fileName is a search pattern, so "*.bin" removes every .bin file; the result tells
            // whether anything matched.
            string[] dateien = Directory.Exists(dir) ? Directory.GetFiles(dir, fileName) : new string[0];
            foreach (string datei in dateien)
            {
                File.Delete(datei);
            }
            return dateien.Length > 0;
        }
        #endregion

        #region License & Update
        public bool CreateLicense(string LicenseID, DateTime Ablauf)
        {
            // Writes only for a KassenID known in Kassen.
            if (GetKasseByRALNONOKsNr(LicenseID) == null)
            {
                return false;
            }
            Directory.CreateDirectory(KassenDir(LicenseID));
            // The .lic file holds JSON with the properties LicenseID and Ablauf and replaces any
            // earlier one.
            File.WriteAllText(Path.Combine(KassenDir(LicenseID), LicenseID + ".lic"), JsonSerializer.Serialize(new { LicenseID, Ablauf }));
            return true;
        }

        public bool CreateUpdate(string LicenseID, DateTime Ablauf, string Version)
        {
            // The version check comes first, so a missing version writes no license; otherwise the
            // license is written before the copy.
            if (!Directory.Exists(VersionsDir(Version)) || !CreateLicense(LicenseID, Ablauf))
            {
                return false;
            }
            foreach (string datei in Directory.GetFiles(VersionsDir(Version)))
            {
                // Copies the top-level files of the version folder into the Kasse folder,
                // replacing same-named files; subfolders are not copied.
                File.Copy(datei, Path.Combine(KassenDir(LicenseID), Path.GetFileName(datei)), true);
            }
            return true;
        }
        #endregion

        #region Login und Gutscheine
        public string ID_Login(string KundenNummer, string Password)
        {
            // Customer number and password must both match one Kunde; on failure an empty string
            // comes back instead of a token.
            if (!Query(db => db.Kunden.Any(k => k.RALNONOKundenID == KundenNummer && k.Passwort == Password)))
            {
                return "";
            }
            string token = Guid.NewGuid().ToString();
            // Every login adds a new token, so one customer can hold several at once.
            tokens[token] = KundenNummer;
            return token;
        }

        public bool ID_ValidToken(string Token, string KundenNummer)
        {
            // Valid only when the token exists and belongs to exactly this customer number.
            return tokens.TryGetValue(Token, out string nr) && nr == KundenNummer;
        }

        public bool ID_Logout(string Token, string KundenNummer)
        {
            // Removes only if the token maps to this customer number; otherwise, or on a second
            // logout, returns false.
            return tokens.TryRemove(new KeyValuePair<string, string>(Token, KundenNummer));
        }

        public GS_KdKarte GS_CreateNew(string Token, string KundenNummer, decimal Wert)
        {
            // A new card gets a Guid string as ID and is bound to the logged-in customer; an
            // invalid token gives null.
            return ID_ValidToken(Token, KundenNummer) ? Add(new GS_KdKarte { ID = Guid.NewGuid().ToString(), KundenNummer = KundenNummer, Wert = Wert }) : null;
        }

        public GS_KdKarte GS_Get(string Token, string KundenNummer, string GutscheinID)
        {
            // Matches on the card ID and the customer number, so a valid token of another customer
            // cannot reach this card.
            return ID_ValidToken(Token, KundenNummer) ? Query(db => db.Gutscheine.FirstOrDefault(g => g.ID == GutscheinID && g.KundenNummer == KundenNummer)) : null;
        }

        public List<GS_KdKarte> GS_GetList(string Token, string KundenNummer)
        {
            return ID_ValidToken(Token, KundenNummer) ? Query(db => db.Gutscheine.Where(g => g.KundenNummer == KundenNummer).ToList()) : null;
        }

        public GS_KdKarte GS_Update(string Token, string KundenNummer, GS_KdKarte GsKdK)
        {
            // Fetching through GS_Get applies the same token and ownership check; only Wert is
            // taken from the input, while ID and KundenNummer stay as stored.
            GS_KdKarte karte = GS_Get(Token, KundenNummer, GsKdK.ID);
            if (karte == null)
            {
                return null;
            }
            karte.Wert = GsKdK.Wert;
            return AddUpdate(karte, karte.ID);
        }
        #endregion

        public bool Finanzamtmeldung(FinanzamtMeldungen fam)
        {
            // A new report with Guid.Empty gets its ID on insert, while a known ID is overwritten;
            // the result is true unless an exception is thrown.
            AddUpdate(fam, fam.ID);
            return true;
        }

        public List<FinanzamtMeldungen> GetFinanzamtmeldungen()
        {
            return Query(db => db.FinanzamtMeldungen.ToList());
        }

        public void DEV_Update(string DeviceName, string Status)
        {
            // Keeps only the latest status per name.
            devices[DeviceName] = Status;
        }

        public bool Entrance(string ID)
        {
            // True only for a known device whose last status is "on" in any letter case, e.g.
            // "ON".
            return devices.TryGetValue(ID, out string status) && string.Equals(status, "on", StringComparison.OrdinalIgnoreCase);
        }
    }
}
