/*
 * Maps the models to tables of a SQLite database file named ralnono.db inside Manager.DataDir.
 */
using DataTypes.Models;
using Microsoft.EntityFrameworkCore;

namespace DataManager
{
    public class RalnonoContext : DbContext
    {
        public DbSet<Kunde> Kunden { get; set; }
        public DbSet<KundenServiceBuchung> ServiceBuchungen { get; set; }
        public DbSet<Kasse> Kassen { get; set; }
        public DbSet<KasseDetails> KassenDetails { get; set; }
        public DbSet<Modul> Module { get; set; }
        public DbSet<KasseModulAblauf> KasseModulAblaeufe { get; set; }
        public DbSet<KassenLizenz> KassenLizenzen { get; set; }
        public DbSet<CoronaInfo> CoronaInfos { get; set; }
        public DbSet<GS_KdKarte> Gutscheine { get; set; }
        public DbSet<FinanzamtMeldungen> FinanzamtMeldungen { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            // The path is read each time a context is configured, so DataDir has to be set first;
            // Manager opens a new context for every operation.
            options.UseSqlite("Data Source=" + Path.Combine(Manager.DataDir, "ralnono.db"));
        }
    }
}
