using SNMPAgent.Configuration;

namespace SNMPAgent.SNMP
{
    /// <summary>
    /// A polled parameter of a device; Update reads it through its value function.
    /// </summary>
    public interface IParam<T>
    {
        delegate T ValueFunction(ConfigParam configParam);

        T Value { get; }

        void Update();
    }
}
