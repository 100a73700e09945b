/*
 * Holds one single-valued parameter of a device: each Update reads it through the supplied
 * function, saves it as the device's current value, optionally adds a statistics row, and checks
 * its thresholds.
 */
using SNMPAgent.Configuration;
using SNMPAgent.DeviceControl;
using SNMPAgent.Utils;

namespace SNMPAgent.SNMP
{
    public class ScalarParam : IParam<SNMPValue>
    {
        private readonly SNMPDevice device;
        private readonly ConfigParam configParam;
        private readonly IParam<SNMPValue>.ValueFunction valueFunction;

        public SNMPValue Value { get; private set; }

        public ScalarParam(SNMPDevice device, ConfigParam configParam, IParam<SNMPValue>.ValueFunction valueFunction)
        {
            this.device = device;
            this.configParam = configParam;
            this.valueFunction = valueFunction;
        }

        /// <summary>
        /// A device that does not answer keeps its last value.
        /// </summary>
        public void Update()
        {
            SNMPValue value = valueFunction(configParam);
            if (value == null)
                return;
            // Set only after a successful read, so Value stays the last good answer.
            Value = value;

            using (DeviceEntityModel db = new DeviceEntityModel())
            {
                device.SaveValue(db, configParam.Name, value);
                // With statistics on, every successful read adds a time-stamped history row.
                if (configParam.Statistics)
                    db.DeviceStatisticsValues.Add(new DeviceStatisticsValue
                    {
                        Serial = device.Serial, PropName = configParam.Name, OID = value.OID,
                        Value = value.Value, RawValue = value.RawValue, Created = DBBase.Now()
                    });
                db.SaveChanges();
            }
            // Thresholds are checked on the raw value, not the aliased one, with no row
            // description.
            device.RunTriggers(configParam, "", value.RawValue, null);
        }
    }
}
