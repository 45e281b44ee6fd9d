/*
 * Gathers hardware details through WMI and appends them to the check's log as tab-separated lines.
 * PrintHarwareInfo walks four WMI classes in turn: processors, physical memory modules, disk
 * drives and logical disks. For each instance it writes a numbered header from a resource format
 * string, followed by only those properties that are not null. Run wraps the whole walk, so any
 * failure becomes a BSCHECK_SYSTEM_INFO result instead of an exception.
 */
using System;
using BSFrame;
using System.Management;

namespace BootStrapper
{
	public class SystemInfo : BSCheck
	{
		public SystemInfo()
		{
			Action = Resources.GetString("CheckSystemInfo_Action");
			HelpKeyword = "HELPID_CheckGatherLogFiles.htm";
		}

		/// <summary>
		/// Output is appended to Log.Information as it goes, so if a query fails midway the lines
		/// already written stay in the log. Each ManagementObject is disposed after its properties
		/// are read.
		/// </summary>
		public void PrintHarwareInfo()
		{
			int count = 0;

			// One block is written per Win32_Processor instance returned, so several instances
			// give several numbered blocks.
			ManagementClass processorClass = new ManagementClass("Win32_Processor");
			string format = Resources.GetString("ProcessorInfo");
			foreach (ManagementObject processor in processorClass.GetInstances())
			{
				// The index is incremented before formatting, so numbering starts at 1; e.g. the
				// second processor is formatted with 2.
				Log.Information += String.Format(format, ++count) + Environment.NewLine;
				if (processor["Name"] != null)
				{
					Log.Information += String.Format("\tName:\t\t{0}", 
						processor["Name"].ToString()) + Environment.NewLine;
				}
				if (processor["Caption"] != null)
				{
					Log.Information += String.Format("\tCaption:\t\t{0}", 
						processor["Caption"].ToString()) + Environment.NewLine;
				}
				if (processor["Architecture"] != null)
				{
					// Architecture is parsed from its string form. Codes 0, 1, 2, 3, 6 and 9 get
					// names, and any other code prints Unknown. A non-numeric value would throw
					// FormatException out to Run.
					switch (int.Parse(processor["Architecture"].ToString()))
					{
						case 0:
							Log.Information += "\tArchitecture:\t\tx86" + Environment.NewLine;
							break;
						case 1:
							Log.Information += "\tArchitecture:\t\tMIPS" + Environment.NewLine;
							break;
						case 2:
							Log.Information += "\tArchitecture:\t\tAlpha" + Environment.NewLine;
							break;
						case 3:
							Log.Information += "\tArchitecture:\t\tPowerPC" + Environment.NewLine;
							break;
						case 6:
							Log.Information += "\tArchitecture:\t\tIA64" + Environment.NewLine;
							break;
						case 9:
							Log.Information += "\tArchitecture:\t\tx64" + Environment.NewLine;
							break;
						default:
							Log.Information += "\tArchitecture:\t\tUnknown" + Environment.NewLine;
							break;
					}
				}
				if (processor["CurrentClockSpeed"] != null)
				{
					// Clock values are printed as WMI returns them, with a MHz label added.
					Log.Information += String.Format("\tClock Speed:\t\t{0}MHz", 
						processor["CurrentClockSpeed"].ToString()) + Environment.NewLine;
				}
				if (processor["ExtClock"] != null)
				{
					Log.Information += String.Format("\tExternal Clock:\t\t{0}MHz", 
						processor["ExtClock"].ToString()) + Environment.NewLine;
				}
				if (processor["MaxClockSpeed"] != null)
				{
					Log.Information += String.Format("\tMax Clock:\t\t{0}MHz", 
						processor["MaxClockSpeed"].ToString()) + Environment.NewLine;
				}
				if (processor["Family"] != null)
				{
					// Family codes 3 to 6 are all shown as x86, and the other listed codes get
					// names. Any unlisted code is printed as its raw number rather than Unknown.
					switch (int.Parse(processor["Family"].ToString()))
					{
						case 3:
						case 4:
						case 5:
						case 6:
							Log.Information += "\tFamily:\t\tx86" + Environment.NewLine;
							break;
						case 11:
							Log.Information += "\tFamily:\t\tPentium" + Environment.NewLine;
							break;
						case 12:
							Log.Information += "\tFamily:\t\tPentium Pro" + Environment.NewLine;
							break;
						case 13:
							Log.Information += "\tFamily:\t\tPentium II" + Environment.NewLine;
							break;
						case 14:
							Log.Information += "\tFamily:\t\tPentium MMX" + Environment.NewLine;
							break;
						case 15:
							Log.Information += "\tFamily:\t\tCeleron" + Environment.NewLine;
							break;
						case 16:
							Log.Information += "\tFamily:\t\tPentium II Xeon" + Environment.NewLine;
							break;
						case 17:
							Log.Information += "\tFamily:\t\tPentium III" + Environment.NewLine;
							break;
						case 28:
							Log.Information += "\tFamily:\t\tAMD Athlon Processor Family" + Environment.NewLine;
							break;
						case 29:
							Log.Information += "\tFamily:\t\tAMD Duron Processor" + Environment.NewLine;
							break;
						case 30:
							Log.Information += "\tFamily:\t\tAMD2900 Family" + Environment.NewLine;
							break;
						case 130:
							Log.Information += "\tFamily:\t\tItanium" + Environment.NewLine;
							break;
						case 176:
							Log.Information += "\tFamily:\t\tPentium III Xeon" + Environment.NewLine;
							break;
						case 177:
							Log.Information += "\tFamily:\t\tPentium III with Intel SpeedStep technology" + Environment.NewLine;
							break;
						case 178:
							Log.Information += "\tFamily:\t\tPentium 4" + Environment.NewLine;
							break;
						case 179:
							Log.Information += "\tFamily:\t\tIntel Xeon" + Environment.NewLine;
							break;
						case 181:
							Log.Information += "\tFamily:\t\tIntel Xeon processor MP" + Environment.NewLine;
							break;
						case 182:
							Log.Information += "\tFamily:\t\tAMD AthlonXP Family" + Environment.NewLine;
							break;
						case 183:
							Log.Information += "\tFamily:\t\tAMD AthlonMP Family" + Environment.NewLine;
							break;
						case 184:
							Log.Information += "\tFamily:\t\tIntel Itanium 2" + Environment.NewLine;
							break;
						case 185:
							Log.Information += "\tFamily:\t\tAMD Opteron Family" + Environment.NewLine;
							break;
						default:
							Log.Information += "\tFamily:\t\t" + processor["Family"].ToString() + Environment.NewLine;
							break;
					}
				}
				processor.Dispose();
			}
			

			// Reset so that each class's headers restart at 1.
			count = 0;
			ManagementClass memoryClass = new ManagementClass("Win32_PhysicalMemory");
			format = Resources.GetString("PhysicalMemoryInfo");
			foreach (ManagementObject memory in memoryClass.GetInstances())
			{
				Log.Information += String.Format(format, ++count) + Environment.NewLine;
				if (memory["Capacity"] != null)
				{
					// Capacity is printed unconverted, with a Bytes label.
					Log.Information += String.Format("\tCapacity:\t\t{0} Bytes", memory["Capacity"].ToString()) + Environment.NewLine;
				}
				memory.Dispose();
			}

			count = 0;
			ManagementClass diskClass = new ManagementClass("Win32_DiskDrive");
			format = Resources.GetString("DiskDriveInfo");
            foreach (ManagementObject disk in diskClass.GetInstances())
			{
				this.Log.Information += String.Format(format, ++count);
				if (disk["Partitions"] != null)
				{
					// Partitions and Size are printed as WMI returns them, with Size labelled in
					// bytes.
					Log.Information += String.Format("\tPartitions:\t\t{0}", disk["Partitions"].ToString()) + Environment.NewLine;
				}
				if (disk["Size"] != null)
				{
					Log.Information += String.Format("\tTotal Size:\t\t{0} Bytes", disk["Size"].ToString()) + Environment.NewLine;
				}
				disk.Dispose();
			}

			count = 0;
			// Logical disks are listed apart from physical drives, so each drive letter's file
			// system and free space appear here.
			ManagementClass logicalDiskClass = new ManagementClass("Win32_LogicalDisk");
			format = Resources.GetString("LogicalDiskInfo");
			foreach(ManagementObject logicalDisk in logicalDiskClass.GetInstances())
			{
				this.Log.Information += String.Format(format, ++count);
				if (logicalDisk["Name"] != null)
				{
					Log.Information += String.Format("\tName:\t\t{0}", logicalDisk["Name"].ToString()) + Environment.NewLine;
				}
				if (logicalDisk["FileSystem"] != null)
				{
					Log.Information += String.Format("\tFile System:\t\t{0}", logicalDisk["FileSystem"].ToString()) 
						+ Environment.NewLine;
				}
				// Only non-null values are written, so a logical disk reporting no free space
				// value gets no Free Space line.
				if (logicalDisk["FreeSpace"] != null)
				{
					Log.Information += String.Format("\tFree Space:\t\t{0} Bytes", logicalDisk["FreeSpace"].ToString()) + Environment.NewLine;
				}
				logicalDisk.Dispose();
			}

		}

        /// <summary>
        /// Starts as VALIDATION_OK. An exception from the WMI walk sets Message and
        /// BSCHECK_SYSTEM_INFO, and writes the exception title, message and stack trace to the
        /// error log.
        /// </summary>
        protected override ErrorCodes Run()
        {

            Result = ErrorCodes.VALIDATION_OK;
		
		    try
		    {
			    PrintHarwareInfo();
		    }
		    catch (Exception e)
		    {
		        this.Message = e.Message;
            	ErrorLogItem error = new ErrorLogItem();
            	error.Title = Resources.GetString("Exception");
            	error.Message = e.Message;
                error.Trace = e.StackTrace;
                LogUtil.Instance.WriteMessage(error);
		        Result = ErrorCodes.BSCHECK_SYSTEM_INFO;
		    }

            return Result;
        }
	}
}	
