/*
 * Starts Excel through its COM ProgID, reads its Version property and maps it to an Office release
 * name, quitting Excel in a finally block. Any exception, including one caused by Excel not being
 * registered, and any version missing from the table give null.
 */
using System;

namespace Daldevel.Utils
{
	public static class OfficeUtils
	{
		public static string OfficeVersion
		{
			get
			{
				try
				{
					Type excelType = Type.GetTypeFromProgID("Excel.Application");
					object excelInstance = Activator.CreateInstance(excelType);

					try
					{
						string excelversion = excelType.InvokeMember("Version",
						  System.Reflection.BindingFlags.GetProperty, null,
						  excelInstance, null) as string;

						switch (excelversion)
						{
							case "7.0":
								return "Office 95";
							case "8.0":
								return "Office 97";
							case "9.0":
								return "Office 2000";
							case "10.0":
								return "Office XP";
							case "11.0":
								return "Office 2003";
							case "12.0":
								return "Office 2007";
						}
					}
					finally
					{
						excelType.InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, excelInstance, null);
					}
				}
				catch (Exception)
				{
				}

				return null;
			}
		}
	}
}
