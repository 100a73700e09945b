namespace SNMPAgent.Configuration
{
    /// <summary>
    /// A fixed set of instances, each an integer with the strings that name it.
    /// </summary>
    public abstract class StringEnum
    {
        public int IntValue { get; }
        public string[] StringValues { get; }

        protected StringEnum(int intValue, params string[] values)
        {
            IntValue = intValue;
            StringValues = values;
        }
    }
}
