using System;

namespace Daldevel.Utils.CommandLine
{
    /// <summary>
    /// A command-line option known by one or more switches, e.g. "/v" and "-verbose".
    /// </summary>
    public abstract class BaseCommandLineOption
    {
        readonly string[] switchs;
        bool caseSensitive;

        protected BaseCommandLineOption(string switchValue) : this(new string[] { switchValue })
        {
        }

        protected BaseCommandLineOption(string[] switchs)
        {
            this.switchs = switchs;
        }

        public bool CaseSensitive
        {
            get
            {
                return caseSensitive;
            }
            set
            {
                caseSensitive = value;
            }
        }

        public string[] Switchs
        {
            get
            {
                return switchs;
            }
        }

        /// <summary>
        /// True when the argument equals one of the switches, with case compared as CaseSensitive
        /// says.
        /// </summary>
        public virtual bool IsSwitch(string switchValue)
        {
            StringComparison comparison = caseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase;

            foreach (string option in switchs)
            {
                if (string.Equals(option, switchValue, comparison))
                {
                    return true;
                }
            }

            return false;
        }

        public abstract bool Process(string parameter);
    }
}
