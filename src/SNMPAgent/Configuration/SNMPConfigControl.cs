/*
 * Loads per-brand SNMP parameter definitions from JSON files in the cfg folder beside the
 * application into the static PrinterConf dictionary, and answers lookups by laying a brand's
 * entries over the "default" set. ConfigParam describes one polled value: its OID, alternate OIDs,
 * value aliases, table columns and per-group logging thresholds. ParamSet is the deserialized root
 * of each file. ReadConfiguraion must run before any lookup: until then GetConfigParam throws and
 * GetParamList returns null. SetParams pushes new log settings into the loaded brands, rewrites
 * their files and then calls DevicesModel.UpdateDeviceGroupParams.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SNMPAgent.DeviceControl;

namespace SNMPAgent.Configuration
{
#pragma warning disable CS1591

    #region StringEnumAttribute Class (Helper Class)
    /// <summary>
    /// AllowMultiple lets a field carry several of these; Value gives the first of Values, or an
    /// empty string when none were passed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    internal class StringEnumAttribute : Attribute
    {
        private readonly string[] _values = {""};

        public StringEnumAttribute(string value)
        {
            _values = new[]{value};
        }

        public StringEnumAttribute(params string[] values)
        {
            _values = values;
        }

        public string Value
        {
            get
            {
                if (_values.Length > 0)
                    return _values[0];
                return "";
            }
        }
        public string[] Values
        {
            get { return _values; }
        }
    }
    #endregion

    /// <summary>
    /// The integer given to each unit is its length in seconds; each unit has a short and a long
    /// name.
    /// </summary>
    public class LogUnits : StringEnum
    {
        public static readonly LogUnits s = new LogUnits(1, new []{"s", "seconds"});
        public static readonly LogUnits m = new LogUnits(60, new []{"m", "minutes"});
        public static readonly LogUnits h = new LogUnits(3600, new []{"h", "hours"});
        public static readonly LogUnits d = new LogUnits(86400, new []{"d", "days"});

        /// <summary>
        /// Yields the units from the shortest to the longest.
        /// </summary>
        public static IEnumerable<LogUnits> Values
        {
            get
            {

                yield return s;
                yield return m;
                yield return h;
                yield return d;
            }
        }

        public LogUnits(int intValue, string value) : base (intValue, value)
        {
        }

        public LogUnits(int intValue, params string[] values) : base(intValue, values)
        {
        }
    }
    /// <summary>
    /// OptIn means only members marked JsonProperty are read from or written to the JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ConfigGroup
    {
        [JsonProperty("group")]
        public string Group { get; set; }

        [JsonProperty("log_period")]
        public float LogPeriod { get; set; }

        [JsonProperty("log_units")]
        public string LogUnits { get; set; }
    
        /// <summary>
        /// The warning and error thresholds each pair a comparison sign, kept as text, with a
        /// numeric limit.
        /// </summary>
        [JsonProperty("trigger_enabled")]
        public bool TriggerEnabled { get; set; }

        [JsonProperty("sign_notify_value_warning")]
        public string SignNotifyWarning { get; set; }

        [JsonProperty("notify_value_warning")]
        public float ValueNotifyWarning { get; set; }

        [JsonProperty("sign_notify_value_error")]
        public string SignNotifyError { get; set; }

        [JsonProperty("notify_value_error")]
        public float ValueNotifyError { get; set; }
    }
    /// <summary>
    /// Maps a raw integer reading to a readable description.
    /// </summary>
    public class ConfigAlias
    {
        public Int32 value { get; set; }
        public String descr { get; set; }
    }
    public class ConfigTableColumn
    {
        public string name { get; set; }

        public string oid { get; set; }

        public List<ConfigAlias> value_aliases { get; private set; } = new List<ConfigAlias>();

        public bool HasAliases => value_aliases != null && value_aliases.Count > 0;

        public bool checkColumn { get; set; }

        /// <summary>
        /// With no aliases the input comes back unchanged; otherwise the alias's integer is
        /// compared as text, so "3" matches value 3 but "03" does not, and no match gives null
        /// rather than the input.
        /// </summary>
        public string GetAliasesValue(string value)
        {
            if (!HasAliases) return value;
            return value_aliases.Where(va => va.value.ToString() == value).FirstOrDefault()?.descr;
        }
    }
    /// <summary>
    /// Computed members such as IsTable and HasAliases carry no JsonProperty, so with OptIn they
    /// are never serialized.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ConfigParam
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("oid")]
        public string OID { get; set; }

        [JsonProperty("alt_oids")]
        public List<string> OIDS { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("value_aliases")]
        public List<ConfigAlias> ValueAliases { get; private set; } = new List<ConfigAlias>();

        [JsonProperty("log_settings")]
        public List<ConfigGroup> LogSettings { get; private set; } = new List<ConfigGroup>();
        

        [JsonProperty("columns")]
        public List<ConfigTableColumn> Columns { get; private set; } = new List<ConfigTableColumn>();

        /// <summary>
        /// A parameter counts as a table as soon as it defines at least one column.
        /// </summary>
        public bool IsTable => Columns != null && Columns.Count > 0;

        [JsonProperty("statistics")]
        public bool Statistics { get; set; }

        /// <summary>
        /// Looks for an exact group name first and falls back to the "usual" entry; for example,
        /// GetGroup("office") with only "usual" defined returns "usual". It returns null when
        /// neither exists.
        /// </summary>
        public ConfigGroup GetGroup(string name)
        {
            ConfigGroup res = LogSettings.Where(st => st.Group == name).FirstOrDefault();

            if (res == null)
                res = LogSettings.Where(st => st.Group == "usual").FirstOrDefault();

            return res;
        }

        public ConfigTableColumn GetColumn(string name)
        {
            return Columns.Where(pr => pr.name == name).FirstOrDefault();
        }

        /// <summary>
        /// Returns the names of the columns flagged checkColumn, in file order.
        /// </summary>
        public List<string> GetWatchableColumns()
        {
            return Columns.Where(pr => pr.checkColumn).Select(pr => pr.name).ToList();
        }

        public bool HasAliases => ValueAliases != null && ValueAliases.Count > 0;

        public string GetAliasesValue(string value)
        {
            if (!HasAliases) return value;
            return ValueAliases.Where(va => va.value.ToString() == value).FirstOrDefault()?.descr;
        }

        /// <summary>
        /// Stores the caller's list itself, not a copy, so later changes to that list show here.
        /// </summary>
        public void SetLogSettings(List<ConfigGroup> settings)
        {
            LogSettings = settings;
        }

    }
    public class ParamSet
    {
        public List<ConfigParam> param_list { get; private set; } = new List<ConfigParam>();
    }

    public class ConfigurationException : Exception
    {
        public ConfigurationException(string message) : base(message)
        { }
    }
    public static class SNMPConfigControl
    {
        /// <summary>
        /// Keyed by file name without extension, so cfg/hp.json becomes "hp"; the "default" entry
        /// is the base set the other brands override.
        /// </summary>
        public static Dictionary<string, ParamSet> PrinterConf = new Dictionary<string, ParamSet>();

        public static void ReadConfiguraion()
        {
            var path = AppDomain.CurrentDomain.BaseDirectory + @"/cfg";

            // With no cfg folder the dictionary is left as it was.
            if (!Directory.Exists(path)) return;
            // The filter tests the full path as a substring, so any file whose path contains
            // "config.json" is skipped.
            foreach (var file in Directory.GetFiles(path, "*.json").Where((fl) => !fl.Contains("config.json")))
            {
                try
                {
                    string brand = Path.GetFileName(file);
                    ParamSet paramSet = JObject.Parse(File.ReadAllText(file,System.Text.Encoding.UTF8)).ToObject<ParamSet>();

                    // Cuts at the last dot, so "brand.v2.json" becomes "brand.v2".
                    brand = brand.Substring(0, brand.LastIndexOf("."));

                    // Add throws on an existing key, so a repeated load only reports errors for
                    // brands already present.
                    PrinterConf.Add(brand, paramSet);
                }
                catch (Exception ex)
                {
                    // A file that fails to parse or add is reported and skipped; the remaining
                    // files still load.
                    Console.WriteLine(ex.Message);
                }
            }
        }
        /// <summary>
        /// Overwrites each brand's file with its current in-memory set, skipping the "config" key.
        /// A failure on one brand is reported and the loop continues; the result is false if any
        /// write failed.
        /// </summary>
        private static bool WriteConfiguration()
        {
            bool written = true;
            var path = AppDomain.CurrentDomain.BaseDirectory + @"/cfg";

            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            foreach (var brand in PrinterConf.Keys)
            {
                try
                {
                    if (brand == "config") continue;
                    var paramSet = JObject.FromObject(PrinterConf[brand]);

                    File.WriteAllText(path + "/" + brand+".json", paramSet.ToString(), System.Text.Encoding.UTF8);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Не возможно записать файл конфигурации бренда - " + brand + ". " + e.Message);
                    written = false;
                }
            }
            return written;
        }
        /// <summary>
        /// Exact, case-sensitive name match; the first match wins, and null is returned when
        /// nothing matches.
        /// </summary>
        private static ConfigParam GetParam(List<ConfigParam> paramList, string name)
        {

            return paramList.Where(pr => pr.Name == name).FirstOrDefault();
        }
        public static ConfigParam GetConfigParam(string paramName, string brand = "default")
        {
            if (PrinterConf.Count == 0)
                throw new ConfigurationException("Configuration wasnt read or missing");
            // Throws only when the brand is unknown and no "default" exists either. An unknown
            // brand with a "default" present falls through to the default lookup.
            if (brand != "default" && !PrinterConf.ContainsKey(brand) && !PrinterConf.ContainsKey("default"))
                throw new ConfigurationException("Configuration for " + brand + " not found");

            if (PrinterConf.ContainsKey(brand))
            {
                var brandParam = GetParam(PrinterConf[brand].param_list, paramName);
                if (brandParam != null)
                    return brandParam;
            }
            if (PrinterConf.ContainsKey("default"))
            {
                return GetParam(PrinterConf["default"].param_list, paramName);
            }
            // Also reached when the name is absent from both the brand and the default set.
            return null;
        }
        public static List<ConfigParam> GetSystemParamList(string brand = "default")
        {
            var paramList = GetParamList(brand);
            if (paramList == null) return null;

            // Keeps only parameters whose names appear in ServerConfig.ConfData.SystemParams; the
            // next method keeps the rest.
            paramList = paramList.Where(pr => ServerConfig.ConfData.SystemParams.Contains(pr.Name)).ToList();
            return paramList;
        }
        public static List<ConfigParam> GetNonSystemParamList(string brand = "default")
        {
            var paramList = GetParamList(brand);
            if (paramList == null) return null;

            paramList = paramList.Where(pr => !ServerConfig.ConfData.SystemParams.Contains(pr.Name)).ToList();
            return paramList;
        }
        
        public static List<ConfigParam> GetNonSystemParamListWO(string brand = "default")
        {
            /* returt params for current brand WITHOUT default params */

            var paramList = PrinterConf[brand].param_list;
            if (paramList == null) return null;

            paramList = paramList.Where(pr => !ServerConfig.ConfData.SystemParams.Contains(pr.Name)).ToList();
            return paramList;
        }


        /// <summary>
        /// Builds a new list holding the same ConfigParam objects as "default", then swaps in brand
        /// entries whose names match case-insensitively. Example: default [Toner, Status] with
        /// brand [toner, Pages] gives [brand toner, default Status]; Pages is not added. When
        /// several brand entries match, the last one wins.
        /// </summary>
        public static List<ConfigParam> GetParamList(string brand = "default")
        {
            if (PrinterConf.Count == 0)
                return null;

            // Requires a "default" entry whenever anything is loaded.
            List<ConfigParam> paramList = new List<ConfigParam>(PrinterConf["default"].param_list);

            if (brand != "default" && PrinterConf.ContainsKey(brand))
            {
                var brParams = PrinterConf[brand].param_list;

                for (var i = 0; i < paramList.Count; i++)
                {
                    ConfigParam param = paramList[i];
                    foreach (var brandParam in brParams)
                    {
                        if (param.Name.ToLower() == brandParam.Name.ToLower())
                        {
                            paramList[i] = brandParam;
                        }
                    }
                }
            }
            return paramList;
        }
        /// <summary>
        /// For every loaded brand, including "default", each incoming parameter hands its
        /// LogSettings list to the brand's own non-system parameter of the same exact name. System
        /// parameters and names the brand lacks are left untouched.
        /// </summary>
        public static void SetParams(List<ConfigParam> paramList)
        {
            foreach (var brand in SNMPConfigControl.PrinterConf.Keys)
            {
                foreach (var param in paramList)
                {
                    // The filtered list is new, but its items are the objects stored in
                    // PrinterConf, so SetLogSettings changes the loaded configuration in place.
                    // Matching brands end up sharing one settings list.
                    var curParam = SNMPConfigControl.GetNonSystemParamListWO(brand)
                        .Where(pr => pr.Name == param.Name).FirstOrDefault();

                    if (curParam != null) curParam.SetLogSettings(param.LogSettings);
                }
            }
            // Memory is updated and devices are refreshed before the write result is checked, so a
            // failed write still leaves the new settings active while the exception is thrown.
            bool written = WriteConfiguration();
            DevicesModel.UpdateDeviceGroupParams();
            if (!written)
                throw new Exception("Не возможно записать файл конфигурации");
        }
    }
#pragma warning restore CS1591
}
