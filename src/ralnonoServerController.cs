/*
 * Exposes an ASP.NET Core web API in which each action logs the call through Serilog, passes its
 * arguments to a DataManager Manager, and returns that manager's result as JSON. Managers are
 * cached in a static dictionary keyed by an ID string taken from the request. A Manager is created
 * under a lock the first time its ID is used and is kept until ResetManager removes the entry.
 * Customer-scoped actions pick their manager from the KundenID, KassenID, UserID, KundenNummer or
 * RALNONOKdNr in the route. The administration, cash-register script, licence, tax office, device
 * and entrance actions, and the overloads without a customer ID, share the one manager stored
 * under the key RALNONO. The first controller instance in the process also runs the logger setup
 * and writes a startup banner.
 */
using DataManager;
using DataTypes.Models;
using Helper;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace WebAPI.Controllers
{
    /// <summary>
    /// [controller] resolves to the class name without the Controller suffix, so every route below
    /// starts with api/ralnonoServer. Because of ApiController, a route value that cannot be bound
    /// to its Guid, int, long, decimal, byte or bool parameter is answered with 400 before the
    /// action body runs.
    /// </summary>
    [Route("api/[controller]")]
    [Produces("application/json")]
    [ApiController]
    public class ralnonoServerController : ControllerBase
    {
        /// <summary>
        /// Get() returns this value and the constructor logs it. Action parameters named Version in
        /// SetClientVersion, ClearVersionDirectory, UploadFile and CreateUpdate hide this field
        /// inside those methods, so they use the request value and leave this field unchanged.
        /// </summary>
        public static string Version = "ralnonoServer Controller 1.0";
        /// <summary>
        /// ASP.NET Core builds a new controller for each request, so this static flag is what
        /// limits the logger setup to one run per process. No code shown here sets it back to
        /// false.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// The same pool is used by every request and controller instance. A plain Dictionary is
        /// not thread-safe, so every access in this class goes through managerLock. Keys use the
        /// default ordinal comparison, so IDs differing only in letter case get separate managers.
        /// </summary>
        private static Dictionary<string, Manager> managerPool = new Dictionary<string, Manager>();
        private static object managerLock = new object();

        public ralnonoServerController()
        {
            // Interlocked.Exchange stores true and returns the previous value. Only the first
            // caller ever sees false, so at most one constructor enters this block, even when two
            // requests build controllers at the same time.
            if (!Interlocked.Exchange(ref initialized, true))
            {
                // The logger setup runs before the log lines below, so the startup banner is
                // written after the setup.
                SerilogHelper.CreateLogger();
                // The leading blank lines and the dashed line mark each start in the log. Date and
                // time are formatted with the current culture's short patterns.
                Log.ForContext<ralnonoServerController>().Debug("\n" +
                    "\n" +
                    "Application start: {Date} {Time}" + "\n" +
                    "---------------------------------------", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString());
                //
                Log.ForContext<ralnonoServerController>().Debug("Logger created");
                Log.ForContext<ralnonoServerController>().Debug("Starting Controller");
                Log.ForContext<ralnonoServerController>().Debug("{Version}", Version);
                //
                Console.WriteLine("loading " + Version);
            }
        }

        // management
        private Manager GetManagerForUserID(string UserID)
        {
            // The whole check-then-create sequence holds managerLock. Without it, two first
            // requests for the same ID could both construct a Manager, and the second Add would
            // throw ArgumentException for a duplicate key. The cost is that a slow Manager
            // construction for one ID also blocks lookups for every other ID.
            lock (managerLock)
            {
                Log.ForContext<ralnonoServerController>().Debug("GetManagerForUserID {UserID}", UserID);

                Manager m = null;
                // ist angelegt? 
                if (managerPool.ContainsKey(UserID))
                {
                    // The cached Manager is reused, so whatever state it holds carries over
                    // between requests for the same ID until ResetManager drops the entry.
                    m = managerPool[UserID];
                }
                else
                {
                    Log.ForContext<ralnonoServerController>().Debug("  create new Manager");
                    try
                    {
                        // If the constructor throws, nothing has been added yet, so the next
                        // request for this ID tries again from scratch.
                        m = new Manager();
                        // The entry is added before GetVersionInformation runs. If that call
                        // throws, the manager stays cached while the exception is still rethrown
                        // to the caller.
                        managerPool.Add(UserID, m);
                        Log.ForContext<ralnonoServerController>().Debug("  manager created for {UserID}", UserID);
                        Log.ForContext<ralnonoServerController>().Debug("  {UserID} : {Ver}", UserID, m.GetVersionInformation());
                    }
                    catch (Exception x)
                    {
                        Log.ForContext<ralnonoServerController>().Error( x, "GetManagerForUserID");
                        Console.WriteLine(x.Message);
                        // Rethrowing with throw; keeps the original stack trace. The action then
                        // fails with the original exception instead of continuing with a null
                        // manager.
                        throw;
                    }
                }

                return m;
            }
        }

        private string GetClientIP()
        {
            // MapToIPv4 turns an IPv4-mapped IPv6 address back into dotted IPv4 form, so IPv4
            // clients are reported the same way whether or not the server listens on IPv6.
            return HttpContext.Connection.RemoteIpAddress.MapToIPv4().ToString();
        }


        // GET api/<controller>
        [HttpGet]
        public string Get()
        {
            Log.ForContext<ralnonoServerController>().Debug("Get (Versionnummernabfrage)");
            // Answers from the static field without creating or touching any manager.
            return Version;
        }

        // GET Alive 
        [HttpGet("Alive/{KassenID}")]
        public bool Alive(string KassenID)
        {
            Log.ForContext<ralnonoServerController>().Debug("{KassenID} Alive", KassenID);
            // The KassenID both selects the manager and is passed to it again, together with the
            // caller's address from GetClientIP.
            return GetManagerForUserID(KassenID).Alive(KassenID, GetClientIP());
        }

        [HttpGet("SetClientVersion/{KassenID}/{Version}")]
        public bool SetClientVersion(string KassenID, string Version)
        {
            Log.ForContext<ralnonoServerController>().Debug("{KassenID} SetClientVersion {Version}", KassenID, Version);
            // Version here is the route value reported by the client, not the static field.
            return GetManagerForUserID(KassenID).SetClientVersion(KassenID, Version);
        }

        // GET api/<controller>/5
        // für Kundenserver
        [HttpGet("{UserID}")]
        public string Get(string UserID)
        {
            Log.ForContext<ralnonoServerController>().Debug("Get manager (Versionnummernabfrage)");
            // In attribute routing, literal segments take precedence over parameters. So paths
            // like GetKundenListe reach their own actions, and only unmatched single segments land
            // here. A call for a new UserID creates that user's manager.
            return GetManagerForUserID(UserID).GetVersionInformation();
        }


        // GET & RESET Manager 
        [HttpGet("ResetManager/{UserID}")]
        public bool ResetManager(string UserID)
        {
            // Dictionary.Remove on a missing key just returns false, so the action answers true in
            // both cases. The next request for this ID builds a fresh Manager, while requests
            // already holding the old instance keep using it.
            lock (managerLock)
            {
                managerPool.Remove(UserID);
            }
            return true;
        }

        #region Corona
        // GET CreateCoronaInfo 
        [HttpGet("CreateCoronaInfo/{KundenID}/{TischName}/{TischID}/{Anrede}/{Vorname}/{Name}/{Strasse}/{Plz}/{Ort}/{Telefon}/{Email}/{AnzPers}/{SaveDataforAdvertisement}")]
        public bool CreateCoronaInfo(string KundenID, string TischName, Guid TischID, string Anrede, string Vorname, string Name, string Strasse, string Plz, string Ort, string Telefon, string Email, int AnzPers, bool SaveDataforAdvertisement)
        {
            // Only first name, last name and table are written to the log; the address and contact
            // fields are not.
            Log.ForContext<ralnonoServerController>().Debug("CreateCoronaInfo {Vorname} {Name} {TischName}", Vorname, Name, TischName);
            // All thirteen fields are required route segments, so the request matches only when
            // each one is present and non-empty. TischID, AnzPers and SaveDataforAdvertisement
            // must parse as Guid, int and bool.
            return GetManagerForUserID(KundenID).CreateCoronaInfo(KundenID, TischName, TischID, Anrede, Vorname, Name, Strasse, Plz, Ort, Telefon, Email, AnzPers, SaveDataforAdvertisement);
        }

        // GET GetCoronaInfoList  
        [HttpGet("GetCoronaInfoList/{KundenID}/{NurOffene}")]
        public List<CoronaInfo> GetCoronaInfoList(string KundenID, bool NurOffene)
        {
            Log.ForContext<ralnonoServerController>().Debug("GetCoronaInfoList {KundenID} - offene {NurOffene}", KundenID, NurOffene);
            // NurOffene comes from the path as the text true or false and is passed through
            // unchanged.
            return GetManagerForUserID(KundenID).GetCoronaInfoList(KundenID, NurOffene);
        }

        // GET CoronaClearOld       
        [HttpGet("CoronaClearOld/{KundenID}/{Tage}")]
        public bool CoronaClearOld(string KundenID, int Tage)
        {
            Log.ForContext<ralnonoServerController>().Debug("CoronaClearOld {KundenID} - {Tage} Tage", KundenID, Tage);
            // Tage is passed on as given; this method does no range check, so zero or negative
            // values reach the manager.
            return GetManagerForUserID(KundenID).CoronaClearOld(KundenID, Tage);
        }

        // GET SetCoronaInfoGastWeg       
        [HttpGet("SetCoronaInfoGastWeg/{CoronaID}")]
        public bool SetCoronaInfoGastWeg(Guid CoronaID)
        {
            Log.ForContext<ralnonoServerController>().Debug("SetCoronaInfoGastWeg {CoronaID}", CoronaID);
            // Without a customer ID in the path, the shared RALNONO manager handles the call. The
            // overload below is picked instead when the path has two segments after the action
            // name.
            return GetManagerForUserID("RALNONO").SetCoronaInfoGastWeg(CoronaID);
        }
        [HttpGet("SetCoronaInfoGastWeg/{KundenID}/{CoronaID}")]
        public bool SetCoronaInfoGastWeg(string KundenID, Guid CoronaID)
        {
            Log.ForContext<ralnonoServerController>().Debug("SetCoronaInfoGastWeg {CoronaID}", CoronaID);
            // Same operation, but routed to the manager of the customer named in the path.
            return GetManagerForUserID(KundenID).SetCoronaInfoGastWeg(CoronaID);
        }

        // Upload einer Datei
        // POST api/ralnonoServer/UploadFileCorona/../..
        [HttpPost("UploadFileCorona/{KundenID}/{FileName}/{PaketNr}/{MaxPaket}/{PaketLen}/{CheckByte}")]
        public byte UploadFileCorona(string KundenID, string FileName, int PaketNr, int MaxPaket, int PaketLen,  byte CheckByte, [FromBody] byte[] Content)
        {
            Log.ForContext<ralnonoServerController>().Debug("UploadFileCorona: {FileName}, Paket {PaketNr}/{MaxPaket}", FileName, PaketNr, MaxPaket);
            // Each packet is a separate POST, and the controller keeps no upload state between
            // them. Packets of one file therefore meet only in the manager chosen by KundenID, and
            // the byte returned is that manager's answer for this packet.
            return GetManagerForUserID(KundenID).UploadFileCorona(KundenID, FileName, PaketNr, MaxPaket, PaketLen, CheckByte, Content);            
        }

        // DeleteGastFiles
        // GET api/ralnonoServer/DeleteGastFiles/..
        [HttpGet("DeleteGastFiles/{KundenID}")]
        public bool DeleteGastFiles(string KundenID)
        {
            Log.ForContext<ralnonoServerController>().Debug("DeleteGastFiles {KundenID}", KundenID);
            // Routed to the customer's own manager, like the other KundenID-based Corona calls.
            return GetManagerForUserID(KundenID).DeleteGastFiles(KundenID);
        }

        // HasDatenschutz ?
        [HttpGet("HasDatenschutz/{KundenID}")]
        public bool HasDatenschutz(string KundenID)
        {
            Log.ForContext<ralnonoServerController>().Debug("HasDatenschutz {KundenID}", KundenID);
            return GetManagerForUserID(KundenID).HasDatenschutz(KundenID);
        }

        // Hat der Kunde eine Gästekarte?
        [HttpGet("HasKarte/{KundenID}")]
        public bool HasKarte(string KundenID)
        {
            Log.ForContext<ralnonoServerController>().Debug("HasKarte {KundenID}", KundenID);
            return GetManagerForUserID(KundenID).HasKarte(KundenID);
        }

        // GetTableInfo
        [HttpGet("GetTableInfo/{KundenID}/{TischName}/{TischID}")]
        public KundenDokumente GetTableInfo(string KundenID, string TischName, string TischID)
        {
            Log.ForContext<ralnonoServerController>().Debug("GetTableInfo {KundenID}", KundenID);
            // Only KundenID is passed on to the manager.
            return GetManagerForUserID(KundenID).GetTableInfo(KundenID);
        }

        // QuickSplitTable
        [HttpGet("QuickSplitTable/{CoronaID}/{TischID2}/{TischName2}")]
        public Guid  QuickSplitTable(Guid CoronaID, Guid TischID2, string TischName2)
        {
            Log.ForContext<ralnonoServerController>().Debug("QuickSplitTable CoronaID {CoronaID} auf {TischID2} = {TischName2}", CoronaID, TischID2, TischName2);
            // Overload without a customer ID, handled by the RALNONO manager. It returns the Guid
            // produced by the manager for the split.
            return GetManagerForUserID("RALNONO").QuickSplitTable(CoronaID, TischID2, TischName2);
        }
        [HttpGet("QuickSplitTable/{KundenID}/{CoronaID}/{TischID2}/{TischName2}")]
        public Guid QuickSplitTable(string KundenID, Guid CoronaID, Guid TischID2, string TischName2)
        {
            Log.ForContext<ralnonoServerController>().Debug("QuickSplitTable CoronaID {CoronaID} auf {TischID2} = {TischName2}", CoronaID, TischID2, TischName2);
            // Four segments after the action name select this overload, which uses the customer's
            // own manager.
            return GetManagerForUserID(KundenID).QuickSplitTable(CoronaID, TischID2, TischName2);
        }

        // CoronaFindDoubles
        [HttpGet("CoronaFindDoubles")]
        public List<CoronaInfo> CoronaFindDoubles()
        {
            Log.ForContext<ralnonoServerController>().Debug("CoronaFindDoubles");
            // Finding and clearing duplicates both run on the RALNONO manager, whatever customer
            // the records belong to.
            return GetManagerForUserID("RALNONO").CoronaFindDoubles();
        }

        // CoronaClearDoubles
        [HttpPost("CoronaClearDoubles")]
        public bool CoronaClearDoubles([FromBody] List<Guid> CoronaIDs)
        {
            Log.ForContext<ralnonoServerController>().Debug("CoronaClearDoubles");
            // The IDs arrive as a JSON array of Guid strings in the request body.
            return GetManagerForUserID("RALNONO").CoronaClearDoubles(CoronaIDs);
        }
        #endregion

        #region Adminseite
        // Kundenverwaltung, nur für den RALNONOServer
        // GetKundenListe                       
        [HttpGet("GetKundenListe")]
        public List<Kunde> GetKundenListe()
        {
            Log.ForContext<ralnonoServerController>().Debug("GetKundenListe");
            // Every call in this region goes to the RALNONO manager, except
            // AddUpdateServiceBuchung, which keys its manager by the customer number in the path.
            return GetManagerForUserID("RALNONO").GetKundenListe();
        }

        // GetKundeByRALNONOKdNr                       
        [HttpGet("GetKundeByRALNONOKdNr/{RALNONOKdNr}")]
        public Kunde GetKundeByRALNONOKdNr(string RALNONOKdNr)
        {
            Log.ForContext<ralnonoServerController>().Debug("{RALNONOKdNr} GetKundeByRALNONOKdNr", RALNONOKdNr);
            return GetManagerForUserID("RALNONO").GetKundeByRALNONOKdNr(RALNONOKdNr);
        }

        // AddUpdateKunde                       
        [HttpPost("AddUpdateKunde")]
        public Kunde AddUpdateKunde([FromBody] Kunde Kd)
        {
            // The log line reads Kd.KundenDaten.Name, so the posted customer must carry
            // KundenDaten for the call to reach the manager.
            Log.ForContext<ralnonoServerController>().Debug("{RALNONOKdNr} {Name} AddUpdateKunde", Kd.RALNONOKundenID, Kd.KundenDaten.Name);
            return GetManagerForUserID("RALNONO").AddUpdateKunde(Kd);
        }

        // DeleteKundeByID                       
        [HttpGet("DeleteKundeByID/{ID}")]
        public bool DeleteKundeByID(Guid ID)
        {
            Log.ForContext<ralnonoServerController>().Debug("{ID} DeleteKundeByID", ID);
            return GetManagerForUserID("RALNONO").DeleteKundeByID(ID);
        }

        // AddUpdateServiceBuchung                       
        [HttpPost("AddUpdateServiceBuchung/{RALNONOKdNr}")]
        public KundenServiceBuchung AddUpdateServiceBuchung(string RALNONOKdNr, [FromBody] KundenServiceBuchung SB)
        {
            Log.ForContext<ralnonoServerController>().Debug("{RALNONOKdNr} AddUpdateServiceBuchung", RALNONOKdNr);
            // The customer number both selects the manager and is passed to it, unlike the other
            // administration calls.
            return GetManagerForUserID(RALNONOKdNr).AddUpdateServiceBuchung(RALNONOKdNr, SB);
        }

        // Kassenverwaltung, nur für den RALNONOServer
        // GEtKassenListe                       
        [HttpGet("GetKassenListe")]
        public List<Kasse> GetKassenListe()
        {
            Log.ForContext<ralnonoServerController>().Debug("GetKassenListe");
            return GetManagerForUserID("RALNONO").GetKassenListe();
        }

        // GetKassenListeForKunde
        [HttpGet("GetKassenListeForKunde/{KundenID}")]
        public List<Kasse> GetKassenListeForKunde(Guid KundenID)
        {
            Log.ForContext<ralnonoServerController>().Debug("{KundenID} GetKassenListeForKunde", KundenID.ToString());
            // KundenID is a Guid here, only used as an argument; the manager itself is always the
            // RALNONO one.
            return GetManagerForUserID("RALNONO").GetKassenListeForKunde(KundenID);
        }

        // GetKassenDetailsListeForKunde
        [HttpGet("GetKassenDetailsListeForKunde/{KundenID}")]
        public List<KasseDetails> GetKassenDetailsListeForKunde(Guid KundenID)
        {
            Log.ForContext<ralnonoServerController>().Debug("{KundenID} GetKassenDetailsListeForKunde", KundenID.ToString());
            return GetManagerForUserID("RALNONO").GetKassenDetailsListeForKunde(KundenID);
        }

        // GetKassenDetails                       
        [HttpGet("GetKassenDetails/{RALNONOKassenID}")]
        public KasseDetails GetKassenDetails(string RALNONOKassenID)
        {
            Log.ForContext<ralnonoServerController>().Debug("{RALNONOKassenID} GetKassenDetails", RALNONOKassenID);
            return GetManagerForUserID("RALNONO").GetKassenDetails(RALNONOKassenID);
        }

        // GetKasseByRALNONOKsNr
        [HttpGet("GetKasseByRALNONOKsNr/{RALNONOKsNr}")]
        public Kasse GetKasseByRALNONOKsNr(string RALNONOKsNr)
        {
            Log.ForContext<ralnonoServerController>().Debug("{RALNONOKsNr} GetKasseByRALNONOKsNr", RALNONOKsNr);
            return GetManagerForUserID("RALNONO").GetKasseByRALNONOKsNr(RALNONOKsNr);
        }

        // AddUpdateKasse
        [HttpPost("AddUpdateKasse")]
        public Kasse AddUpdateKasse([FromBody] Kasse Ka)
        {
            // The value logged under the RALNONOKsNr placeholder is Ka.KassenID.
            Log.ForContext<ralnonoServerController>().Debug("{RALNONOKsNr} {Name} AddUpdateKasse", Ka.KassenID, Ka.Name);
            return GetManagerForUserID("RALNONO").AddUpdateKasse(Ka);
        }

        // DeleteKasseByID                       
        [HttpGet("DeleteKasseByID/{ID}")]
        public bool DeleteKasseByID(Guid ID)
        {
            Log.ForContext<ralnonoServerController>().Debug("{ID} DeleteKasseByID", ID);
            return GetManagerForUserID("RALNONO").DeleteKasseByID(ID);
        }

        // Modulverwaltung
        [HttpGet("GetModuleByID/{mID}")]
        public Modul GetModuleByID(Guid mID)
        {
            Log.ForContext<ralnonoServerController>().Debug("{MID} GetModuleByID", mID);
            return GetManagerForUserID("RALNONO").GetModuleByID(mID);
        }

        [HttpPost("AddUpdateModul")]
        public Modul AddUpdateModul([FromBody] Modul m)
        {
            Log.ForContext<ralnonoServerController>().Debug("{MID} {Name} AddUpdateModul", m.ModulID, m.Name);
            return GetManagerForUserID("RALNONO").AddUpdateModul(m);
        }
        // Kassenmodulverwaltung, nur für den RALNONOServer
        [HttpGet("GetKasseModulAblauf/{kaID}/{mID}")]
        public KasseModulAblauf GetKasseModulAblauf(Guid kaID, Guid mID)
        {
            Log.ForContext<ralnonoServerController>().Debug("KassenID: {KaID} -- ModulID: {MID} GetKasseModulAblauf", kaID, mID);
            return GetManagerForUserID("RALNONO").GetKasseModulAblauf(kaID, mID);
        }

        //GetKasseModulAblaufListForKasse
        [HttpGet("GetKasseModulAblaufListForKasse/{kaID}")]
        public List<KasseModulAblauf> GetKasseModulAblaufListForKasse(Guid kaID)
        {
            Log.ForContext<ralnonoServerController>().Debug("KassenID: {KID} GetKasseModulAblaufListForKasse", kaID);
            return GetManagerForUserID("RALNONO").GetKasseModulAblaufListForKasse(kaID);
        }

        // AddUpdateKasseModulAblauf
        [HttpPost("AddUpdateKasseModulAblauf")]
        public KasseModulAblauf AddUpdateKasseModulAblauf([FromBody] KasseModulAblauf kma)
        {
            // The expiry is logged as a short date string in the current culture.
            Log.ForContext<ralnonoServerController>().Debug("Kasse: {K} -- Modul: {M} -- Ablauf: {A} AddUpdateKasseModulAblauf", kma.KassenID.ToString(), kma.ModulID.ToString(), kma.Ablauf.ToShortDateString());
            return GetManagerForUserID("RALNONO").AddUpdateKasseModulAblauf(kma);
        }

        // Kassenzulassung deleteEntry
        [HttpGet("DeleteKasseModulAblauf/{kaID}")]
        public bool DeleteKasseModulAblauf(Guid kaID)
        {
            Log.ForContext<ralnonoServerController>().Debug("KassenID: {KaID}", kaID.ToString());
            // Only the register ID is given, so the manager decides which module-expiry entries of
            // that register are removed.
            return GetManagerForUserID("RALNONO").DeleteKasseModulAblauf(kaID);
        }

        // Kassenlizenzverwaltung, nur für den RALNONOServer
        // GetKasseLicByKdIDKaID
        [HttpGet("GetKasseLicByKdIDKaID/{KdID}/{KaID}")]
        public KassenLizenz GetKasseLicByKdIDKaID(Guid KdID, Guid KaID)
        {
            Log.ForContext<ralnonoServerController>().Debug("KundenID: {KdID} -- KassenID: {KID} GetKasseLicByKdIDKaID", KdID, KaID);
            return GetManagerForUserID("RALNONO").GetKasseLicByKdIDKaID(KdID, KaID);
        }

        // AddUpdateKassenlizenz
        [HttpPost("AddUpdateKassenlizenz")]
        public KassenLizenz AddUpdateKassenlizenz([FromBody] KassenLizenz kLic)
        {
            Log.ForContext<ralnonoServerController>().Debug("Kunde: {Kd} -- Kasse: {Ka} AddUpdateKassenlizenz", kLic.KundenID.ToString(), kLic.KassenID.ToString());
            return GetManagerForUserID("RALNONO").AddUpdateKassenlizenz(kLic);
        }
        #endregion

        #region Kassenscripte
        // Clear
        // GET api/ralnonoServer/ClearVersionDirectory/..
        [HttpGet("ClearVersionDirectory/{Version}")]
        public bool ClearVersionDirectory(string Version)
        {
            Log.ForContext<ralnonoServerController>().Debug("Clear Version {Version}", Version);
            // Version is the route value naming the version directory, not the static controller
            // version.
            return GetManagerForUserID("RALNONO").ClearVersionDirectory(Version);
        }

        // Upload einer Datei
        // POST api/ralnonoServer/UploadFile/../..
        [HttpPost("UploadFile/{Version}/{FileName}/{PaketNr}/{MaxPaket}/{PaketLen}/{CheckByte}")]
        public byte UploadFile(string Version, string FileName, int PaketNr, int MaxPaket, int PaketLen, byte CheckByte, [FromBody] byte[] Content)
        {
            Log.ForContext<ralnonoServerController>().Debug("Ver: {Version}, File: {FileName}, Paket {PaketNr}/{MaxPaket}", Version, FileName, PaketNr, MaxPaket);
            // Chunked like UploadFileCorona, but all packets go to the shared RALNONO manager.
            // Packets are matched only by the Version and FileName they carry.
            return GetManagerForUserID("RALNONO").UploadFile(Version, FileName, PaketNr, MaxPaket, PaketLen, CheckByte, Content);
        }

        // Download vorbereiten GET api/ralnonoServer/PrepareKassenFileDownload/{KassenID}/{fileName}  
        [HttpGet("PrepareKassenFileDownload/{KassenID}/{fileName}")]
        public int PrepareKassenFileDownload(string KassenID, string fileName)
        {
            Log.ForContext<ralnonoServerController>().Debug("PrepareKassenFileDownload KassenID: {KassenID} fileName: {FileName}", KassenID, fileName);
            // This call has to come before KassenFileDownloadChunk. It returns an int from the
            // manager that the chunk requests follow up on.
            return GetManagerForUserID("RALNONO").PrepareKassenFileDownload(KassenID, fileName);
        }

        [HttpGet("KassenFileDownloadChunk/{paketNr}")]
        public byte[] KassenFileDownloadChunk(int paketNr)
        {
            Log.ForContext<ralnonoServerController>().Debug("KassenFileDownloadChunk {PaketNr}", paketNr);
            // The request carries only a packet number, so which file the chunk comes from is
            // decided by state kept in the shared RALNONO manager by the last
            // PrepareKassenFileDownload.
            return GetManagerForUserID("RALNONO").KassenFileDownloadChunk(paketNr);
        }

        // GetFilesInKassenDir
        // GET api/ralnonoServer/GetFilesInKassenDir/..    
        [HttpGet("GetFilesInKassenDir/{KassenID}")]
        public List<string> GetFilesInKassenDir(string KassenID)
        {
            Log.ForContext<ralnonoServerController>().Debug("GetFilesInKassenDir {KassenID}", KassenID);
            // Returns the manager's list of file names for the given register.
            return GetManagerForUserID("RALNONO").GetFilesInKassenDir(KassenID);
        }
        // DeleteFilesInKassenDir
        //GET api/ralnonoServer/DeleteFilesInKassenDir/../..
        [HttpGet("DeleteFilesInKassenDir/{KassenID}/{fileName}")]
        public bool DeleteFilesInKassenDir(string KassenID, string fileName)
        {
            Log.ForContext<ralnonoServerController>().Debug("DeleteFilesInKassenDir {KassenID} {FileName}", KassenID, fileName);
            // Both the register ID and the file name come from single route segments, so a name
            // containing a slash must be URL-encoded.
            return GetManagerForUserID("RALNONO").DeleteFilesInKassenDir(KassenID, fileName);
        }
        #endregion

        #region License & Update

        // Create Lizenz
        [HttpGet("CreateLicense/{LicenseID}/{AblaufTicks}")]
        public bool CreateLicense(string LicenseID, long AblaufTicks)
        {
            // Ticks count 100-nanosecond steps from DateTime.MinValue, with Kind Unspecified. For
            // example, 864000000000 ticks is exactly one day after MinValue. Values outside the
            // DateTime range make the constructor throw ArgumentOutOfRangeException before
            // anything is logged.
            DateTime ablauf = new DateTime(AblaufTicks);
            Log.ForContext<ralnonoServerController>().Debug("CreateLicense {LicenseID} {Ablauf}", LicenseID, ablauf.ToShortDateString());
            return GetManagerForUserID("RALNONO").CreateLicense(LicenseID, ablauf);
        }

        // Create Update
        [HttpGet("CreateUpdate/{LicenseID}/{AblaufTicks}/{Version}")]
        public bool CreateUpdate(string LicenseID, long AblaufTicks, string Version)
        {
            // Same tick conversion as CreateLicense; the Version route value is passed through for
            // the update.
            DateTime ablauf = new DateTime(AblaufTicks);
            Log.ForContext<ralnonoServerController>().Debug("CreateUpdate {LicenseID} {Ablauf} {Version}", LicenseID, ablauf.ToShortDateString(), Version);
            return GetManagerForUserID("RALNONO").CreateUpdate(LicenseID, ablauf, Version);
        }

         #endregion

        // ################
        // GastroSecure Kundencontroller
        // Erstellen eines Tokens für einen Nutzer
        [HttpPost("ID_Login/{KundenNummer}")]
        public string ID_Login(string KundenNummer, [FromBody] string Password)
        {
            // With the JSON input formatter, a [FromBody] string must be sent as a quoted JSON
            // string literal. The customer number selects the manager that handles the login.
            Log.ForContext<ralnonoServerController>().Debug("ID_Login {User}", KundenNummer);
            return GetManagerForUserID(KundenNummer).ID_Login(KundenNummer, Password);
        }
        // Abmelden eines Tokens
        [HttpGet("ID_Logout/{Token}/{KundenNummer}")]
        public bool ID_Logout(string Token, string KundenNummer)
        {
            Log.ForContext<ralnonoServerController>().Debug("ID_Logout {KundenNummer}", KundenNummer);
            // The token and customer number are both taken from the path. Logout goes to the same
            // per-customer manager that handled the login.
            return GetManagerForUserID(KundenNummer).ID_Logout(Token, KundenNummer);
        }
        // Test ob der Token ein gültiges Token ist
        [HttpGet("ID_ValidToken/{Token}/{KundenNummer}")]
        public bool ID_ValidToken(string Token, string KundenNummer)
        {
            Log.ForContext<ralnonoServerController>().Debug("ID_ValidToken {KundenNummer}", KundenNummer);
            // Token validity is checked by the manager keyed by KundenNummer.
            return GetManagerForUserID(KundenNummer).ID_ValidToken(Token, KundenNummer);
        }
        // GastroSecure Gutscheine
        // Erstellen eines neuen Gutscheins für einen Kunden
        [HttpGet("GS_CreateNew/{Token}/{KundenNummer}/{Wert}")]
        public GS_KdKarte GS_CreateNew(string Token, string KundenNummer, decimal Wert)
        {
            Log.ForContext<ralnonoServerController>().Debug("GS_CreateNew {KundenNummer} {Wert}", KundenNummer, Wert);
            // Route values are parsed with the invariant culture, so Wert must use a dot as the
            // decimal separator; for example, 12.50 binds as 12.50m.
            return GetManagerForUserID(KundenNummer).GS_CreateNew(Token, KundenNummer, Wert);
        }
        // Holt einen Gutschein 
        [HttpGet("GS_Get/{Token}/{KundenNummer}/{GutscheinID}")]
        public GS_KdKarte GS_Get(string Token, string KundenNummer, string GutscheinID)
        {
            Log.ForContext<ralnonoServerController>().Debug("GS_Get {KundenNummer} {GutscheinID}", KundenNummer, GutscheinID);
            // GutscheinID stays a string and is passed unchanged, together with the token, to the
            // customer's manager.
            return GetManagerForUserID(KundenNummer).GS_Get(Token, KundenNummer, GutscheinID);
        }
        // Holt eine Liste der Gutscheine
        [HttpGet("GS_GetList/{Token}/{KundenNummer}")]
        public List<GS_KdKarte> GS_GetList(string Token, string KundenNummer)
        {
            Log.ForContext<ralnonoServerController>().Debug("GS_GetList {KundenNummer}", KundenNummer);
            return GetManagerForUserID(KundenNummer).GS_GetList(Token, KundenNummer);
        }
        // Aktualisiert einen Gutschein
        [HttpPost("GS_Update/{Token}/{KundenNummer}")]
        public GS_KdKarte GS_Update(string Token, string KundenNummer, [FromBody] GS_KdKarte GsKdK)
        {
            Log.ForContext<ralnonoServerController>().Debug("GS_Update {KundenNummer} {GutscheinID}", KundenNummer, GsKdK.ID);
            // The log line reads GsKdK.ID, so the request body must contain a voucher object.
            return GetManagerForUserID(KundenNummer).GS_Update(Token, KundenNummer, GsKdK);
        }
        // ################
        // Finanzamtmeldung
        [HttpPost("Finanzamtmeldung")]
        public bool Finanzamtmeldung([FromBody] FinanzamtMeldungen fam)
        {
            Log.ForContext<ralnonoServerController>().Debug("Finanzamtmeldung {Kasse}", fam.Seriennummer);
            // The log line reads fam.Seriennummer from the posted body, and the report is handed
            // to the RALNONO manager.
            return GetManagerForUserID("RALNONO").Finanzamtmeldung(fam);
        }
        [HttpGet("GetFinanzamtmeldungen")]
        public List<FinanzamtMeldungen> GetFinanzamtmeldungen()
        {
            Log.ForContext<ralnonoServerController>().Debug("GetFinanzamtmeldungen");
            // Returns the list of reports held by the RALNONO manager.
            return GetManagerForUserID("RALNONO").GetFinanzamtmeldungen();
        }

        [HttpPost("DEV_Update")]
        public bool DEV_Update([FromBody] MQTT_Objects MQTT_Object)
        {
            Log.ForContext<ralnonoServerController>().Debug("DEV_Update {DeviceName} {Status}", MQTT_Object.Device_name, MQTT_Object.Status);
            // The action returns true once the manager call completes. An exception from the
            // manager propagates instead of turning into false.
            GetManagerForUserID("RALNONO").DEV_Update(MQTT_Object.Device_name, MQTT_Object.Status);

            return true;
        }

        [HttpGet("DEV_Update/{DeviceName}/{Status}")]
        public bool DEV_Update(string DeviceName, string Status)
        {
            Log.ForContext<ralnonoServerController>().Debug("DEV_Update {DeviceName} {Status}", DeviceName, Status);
            // GET form of the same update, with device name and status taken from the path instead
            // of a JSON body.
            GetManagerForUserID("RALNONO").DEV_Update(DeviceName, Status);

            return true;
        }

        // ################
        // Entrance Triggerwert für den ausgewählten Schalter
        [HttpGet("Entrance/{ID}")]
        public bool Entrance(string ID)
        {
            Log.ForContext<ralnonoServerController>().Debug("Entrance {ID}", ID);
            // The switch ID from the path is handed to the RALNONO manager, and the bool it
            // returns is the answer.
            return GetManagerForUserID("RALNONO").Entrance(ID);
        }
    }
}
