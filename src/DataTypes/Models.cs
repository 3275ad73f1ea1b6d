/*
 * Defines the entities stored through RalnonoContext and two shapes not registered there,
 * KundenDokumente for returned files and MQTT_Objects for device status posts. Keys follow EF
 * conventions on properties named ID, with attributes for the string key of KasseDetails and the
 * composite keys of module expiry and license rows. Customers and Kassen are linked by the Guid
 * KundenID, while Kasse details join by the string KassenID.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace DataTypes.Models
{
    public class Kunde
    {
        public Guid ID { get; set; }
        public string RALNONOKundenID { get; set; }
        public KundenDaten KundenDaten { get; set; }
        public string Passwort { get; set; }
        /// <summary>
        /// Links bookings through KundenServiceBuchung.KundenID, which Manager fills from the
        /// customer's Guid ID.
        /// </summary>
        [ForeignKey(nameof(KundenServiceBuchung.KundenID))]
        public List<KundenServiceBuchung> ServiceBuchungen { get; set; }
    }

    /// <summary>
    /// Owned: stored in the customer's own table and loaded with it.
    /// </summary>
    [Owned]
    public class KundenDaten
    {
        public string Name { get; set; }
    }

    public class KundenServiceBuchung
    {
        public Guid ID { get; set; }
        public Guid KundenID { get; set; }
        public DateTime Datum { get; set; }
        public string Text { get; set; }
    }

    public class Kasse
    {
        public Guid ID { get; set; }
        public string KassenID { get; set; }
        public string Name { get; set; }
        public Guid KundenID { get; set; }
    }

    public class KasseDetails
    {
        /// <summary>
        /// Keyed by the Kasse's string KassenID, not its Guid ID, so one details row exists per
        /// KassenID.
        /// </summary>
        [Key]
        public string KassenID { get; set; }
        public DateTime LetzterKontakt { get; set; }
        public string IP { get; set; }
        public string ClientVersion { get; set; }
    }

    public class Modul
    {
        public Guid ModulID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One expiry per Kasse and module pair; Find takes KassenID, then ModulID.
    /// </summary>
    [PrimaryKey(nameof(KassenID), nameof(ModulID))]
    public class KasseModulAblauf
    {
        public Guid KassenID { get; set; }
        public Guid ModulID { get; set; }
        public DateTime Ablauf { get; set; }
    }

    [PrimaryKey(nameof(KundenID), nameof(KassenID))]
    public class KassenLizenz
    {
        public Guid KundenID { get; set; }
        public Guid KassenID { get; set; }
        public DateTime Ablauf { get; set; }
    }

    public class CoronaInfo
    {
        public Guid ID { get; set; }
        public string KundenID { get; set; }
        public string TischName { get; set; }
        public Guid TischID { get; set; }
        public string Anrede { get; set; }
        public string Vorname { get; set; }
        public string Name { get; set; }
        public string Strasse { get; set; }
        public string Plz { get; set; }
        public string Ort { get; set; }
        public string Telefon { get; set; }
        public string Email { get; set; }
        public int AnzPers { get; set; }
        public bool SaveDataforAdvertisement { get; set; }
        public DateTime Kommt { get; set; }
        /// <summary>
        /// Null while the guest is still there; SetCoronaInfoGastWeg fills it.
        /// </summary>
        public DateTime? Geht { get; set; }
    }

    public class KundenDokumente
    {
        public string Datenschutz { get; set; }
        public string Karte { get; set; }
        public byte[] DatenschutzDatei { get; set; }
        public byte[] KarteDatei { get; set; }
    }

    public class GS_KdKarte
    {
        /// <summary>
        /// Set to a Guid string by GS_CreateNew.
        /// </summary>
        public string ID { get; set; }
        public string KundenNummer { get; set; }
        public decimal Wert { get; set; }
    }

    public class FinanzamtMeldungen
    {
        public Guid ID { get; set; }
        public string Seriennummer { get; set; }
    }

    public class MQTT_Objects
    {
        public string Device_name { get; set; }
        public string Status { get; set; }
    }
}
