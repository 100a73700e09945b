/*
 * Gives Entity Framework Core access to a SQLite device database with four tables: device
 * settings, current device values, value statistics and part replacements. The connection string
 * is rebuilt from server configuration each time a context is configured, so each new context
 * reads the current settings. Current values are keyed by a composite key declared in
 * OnModelCreating. Statistics and replacements use integer keys. Replacement also controls its own
 * JSON shape for client responses.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SNMPAgent.DeviceControl
{
    /// <summary>
    /// Entity модель базы данных устройств.<br></br>
    /// <b>Device.DeviceValue</b> - значения доступные с устройства
    /// </summary>
    class DeviceEntityModel : DbContext
    {
        /// <summary>
        /// Данные устройств
        /// </summary>
        public DbSet<Device> Devices { get; set; }
        public DbSet<DeviceValue> DeviceValues { get; set; }
        public DbSet<DeviceStatisticsValue> DeviceStatisticsValues { get; set; }
        public DbSet<Replacement> Replacements { get; set; }
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // One current-value row exists per serial, property name and OID triple, so a property
            // read from two OIDs of the same device is stored as two separate rows.
            modelBuilder.Entity<DeviceValue>().HasKey(pv => new
            {
                pv.Serial,
                pv.PropName,
                pv.OID
            });
        }
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The server directory and DBLocation are joined with no separator added, so together
            // they must form the full path of the database file.
            optionsBuilder.UseSqlite("Data Source=" + ServerConfig.GetServerDir() + ServerConfig.ConfData.DBLocation + "; ");
        }

    }
    /// <summary>
    /// Настройки устройства
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Serial identifies a device. The other tables store it as a plain string column, and the
        /// model declares no foreign key or navigation between them.
        /// </summary>
        [Key]
        public string Serial { get; set; }
        public string Manufacturer { get; set; }
        [Column("manufacturer_full")]
        public string ManufacturerFull { get; set; }
        public string Model { get; set; }
        public string Group { get; set; }
        [Column("ip")]
        public string IP { get; set; }
        public string Location { get; set; }
        public string Created { get; set; }
        public int Approved { get; set; }
        [Column("protocol_version")]
        public int ProtocolVersion { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Properties without a Column attribute map to columns named exactly like the property, for
    /// example Serial, OID and Value.
    /// </summary>
    [Table("values")]
    public class DeviceValue
    {
        public string Serial { get; set; }
        [Column("prop_name")]
        public string PropName { get; set; }
        public string OID { get; set; }
        public string Value { get; set; }
        [Column("raw_value")]
        public string RawValue { get; set; }
        public string Changed { get; set; }
    }
    [Table("value_statistics")]
    public class DeviceStatisticsValue
    {
        /// <summary>
        /// By EF Core convention, an int key is generated by the database on insert, so new rows
        /// are added with Id left at zero.
        /// </summary>
        [Key]
        public int Id { get; set; }
        public string Serial { get; set; }
        [Column("prop_name")]
        public string PropName { get; set; }
        public string Description { get; set; }
        public int Index { get; set; }
        public string OID { get; set; }
        public string Value { get; set; }
        [Column("raw_value")]
        public string RawValue { get; set; }
        public string Created { get; set; }
    }

    /// <summary>
    /// With opt-in serialization, only the three JsonProperty members reach JSON. Id and Serial are
    /// left out, so a serialized replacement looks like {"name":…,"date":…,"slot":…}.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Table("replacements")]
    public class Replacement
    {
        [Key]
        public int Id { get; set; }
        public string Serial { get; set; }
        [JsonProperty("name")]
        [AppServerBase.Utils.Column("name")]
        public string Name { get; set; }
        [JsonProperty("date")]
        [AppServerBase.Utils.Column("date")]
        public DateTime Date { get; set; }
        [JsonProperty("slot")]
        [AppServerBase.Utils.Column("slot")]
        public int Slot { get; set; }
    }
}
