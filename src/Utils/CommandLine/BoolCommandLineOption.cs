/*
 * A command-line switch with no value. Processing it only sets Found, which stays true until reset
 * through the setter.
 */
namespace Daldevel.Utils.CommandLine
{
    public class BoolCommandLineOption : BaseCommandLineOption
    {
        bool found;

        public BoolCommandLineOption(string switchValue) : base(switchValue)
        {
        }

        public BoolCommandLineOption(string[] switchs) : base(switchs)
        {
        }

        public bool Found
        {
            get
            {
                return found;
            }
            set
            {
                found = value;
            }
        }

        public override bool Process(string parameter)
        {
            // The parameter is ignored, and every call reports success.
            found = true;
            return true;
        }
    }
}
