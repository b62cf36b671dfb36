/*
 * Recognises command-line arguments that begin with one of the option's switch prefixes and keeps
 * the text after the prefix as a value. IsSwitch only tests for a prefix match, while Process also
 * records the remainder, so repeated arguments build up a list that Values returns as a new array.
 * Matching follows the inherited CaseSensitive setting.
 */
using System.Collections.Generic;
using System;

namespace Daldevel.Utils.CommandLine
{
	public class ValueCommandLineOption : BaseCommandLineOption
	{
		readonly List<string> valueList = new List<string>();

		public ValueCommandLineOption(string switchValue) : base(switchValue)
		{
		}

		public ValueCommandLineOption(String[] switchs) : base(switchs)
		{
		}

		public String[] Values
		{
			get { return valueList.ToArray(); }
		}

		public override bool IsSwitch(string switchValue)
		{
			foreach (string option in Switchs)
			{
				if (CaseSensitive)
				{
					if (!switchValue.StartsWith(option))
					{
						continue;
					}

					return true;
				}
				if (switchValue.StartsWith(option, StringComparison.InvariantCultureIgnoreCase))
				{
					return true;
				}
			}

			return false;
		}

		public override bool Process(string parameter)
		{
			if (parameter == null)
			{
				return false;
			}

			string value = null;

			for (int i = 0; i < Switchs.Length; i++)
			{
				string option = Switchs[i];
				bool match;

				if (CaseSensitive)
				{
					match = parameter.StartsWith(option);
				}
				else
				{
					match = parameter.StartsWith(option, StringComparison.InvariantCultureIgnoreCase);
				}

				if (match)
				{
					// With switch "/out:" and parameter "/out:a.txt" the value is "a.txt", and a
					// bare "/out:" adds an empty string, so every prefix match returns true. The
					// first matching switch in Switchs order wins: with "/o" listed before
					// "/out:", the value would be "ut:a.txt".
					value = parameter.Substring(option.Length);

					if (value != null)
					{
						valueList.Add(value);
						break;
					}
				}
			}

			return !(value == null);
		}
	}
}
