/*
 * Queries WMI for processors, physical memory, disk drives and logical disks, and writes each
 * instance's available properties to the setup log. Run logs a heading, calls PrintHarwareInfo,
 * and turns any exception from the queries into a FAILED result, with the message kept on the
 * check. The four sections run in a fixed order. Each one numbers its instances from one using a
 * shared counter.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Management;
using BSFrame;

namespace BootStrapper
{
	/// <summary>
	/// Summary description for CheckSystemInfo.
	/// </summary>
	public class CheckSystemInfo : BSCheck
	{
		public CheckSystemInfo()
		{
			this.Action = Resources.GetString(@"CheckSystemInfo_Action");
			this.HelpKeyword = "HELPID_CheckGatherLogFiles.htm";

		} //End Constructor

		/// <summary>
		/// Each section builds a ManagementClass and reads a resource format string whose {0}
		/// placeholder takes the running instance number. It then logs only the properties that are
		/// non-null, so a missing value produces no line at all rather than an empty one. Any WMI
		/// or parsing exception leaves this method at once and skips the sections after it.
		/// </summary>
		public void PrintHarwareInfo()
		{
			int objCount = 0;

			ManagementClass mcProc = new ManagementClass("Win32_Processor");
			string szProcessor = Resources.GetString("ProcessorInfo");
			foreach(ManagementObject proc in mcProc.GetInstances())
			{
				// Pre-increment makes the first instance number 1, so a machine with two
				// processors logs headings formatted with 1 and 2.
				Utility.LogMessage(string.Format(szProcessor, ++objCount));

				if(proc["Name"] != null)
				{
					Utility.LogMessage(string.Format("\tName:\t\t{0}", proc["Name"].ToString()));
				}

				if(proc["Caption"] != null)
				{
					Utility.LogMessage(string.Format("\tCaption:\t\t{0}", proc["Caption"].ToString()));
				}

				if(proc["Architecture"] != null)
				{
					// The value is parsed through its string form, so a non-integer value throws
					// FormatException and ends the whole method. Any code not listed below logs
					// Unknown.
					switch((int.Parse(proc["Architecture"].ToString())))
					{
						case 0:
							Utility.LogMessage("\tArchitecture:\t\tx86");
							break;
						case 1:
							Utility.LogMessage("\tArchitecture:\t\tMIPS");
							break;
						case 2:
							Utility.LogMessage("\tArchitecture:\t\tAlpha");
							break;
						case 3:
							Utility.LogMessage("\tArchitecture:\t\tPowerPC");
							break;
						case 6:
							Utility.LogMessage("\tArchitecture:\t\tIA64");
							break;
						case 9:
							Utility.LogMessage("\tArchitecture:\t\tx64");
							break;
						default:
							Utility.LogMessage("\tArchitecture:\t\tUnknown");
							break;
					}
				}

				if(proc["CurrentClockSpeed"] != null)
				{
					Utility.LogMessage(string.Format("\tClock Speed:\t\t{0}MHz", proc["CurrentClockSpeed"].ToString()));
				}

				if(proc["ExtClock"] != null)
				{
					Utility.LogMessage(string.Format("\tExternal Clock:\t\t{0}MHz", proc["ExtClock"].ToString()));
				}

				if(proc["MaxClockSpeed"] != null)
				{
					Utility.LogMessage(string.Format("\tMax Clock:\t\t{0}MHz", proc["MaxClockSpeed"].ToString()));
				}

				if(proc["Family"] != null)
				{
					// Listed codes get a readable family name, with 3 through 6 all collapsed into
					// x86. Any other code falls to the default and logs the number itself, so 200
					// is logged as Family: 200.
					switch((int.Parse(proc["Family"].ToString())))
					{
						//http://www.dmtf.org/standards/published_documents/DSP1013_2.6.0a.html#PRN12
						//https://msdn.microsoft.com/en-us/library/aa394373(v=vs.85).aspx
						case 3:
						case 4:
						case 5:
						case 6:
							Utility.LogMessage("\tFamily:\t\tx86");
							break;
						case 11:
							Utility.LogMessage("\tFamily:\t\tPentium");
							break;
						case 12:
							Utility.LogMessage("\tFamily:\t\tPentium Pro");
							break;
						case 13:
							Utility.LogMessage("\tFamily:\t\tPentium II");
							break;
						case 14:
							Utility.LogMessage("\tFamily:\t\tPentium MMX");
							break;
						case 15:
							Utility.LogMessage("\tFamily:\t\tCeleron");
							break;
						case 16:
							Utility.LogMessage("\tFamily:\t\tPentium II Xeon");
							break;
						case 17:
							Utility.LogMessage("\tFamily:\t\tPentium III");
							break;
						case 28:
							Utility.LogMessage("\tFamily:\t\tAMD Athlon Processor Family");
							break;
						case 29:
							Utility.LogMessage("\tFamily:\t\tAMD Duron Processor");
							break;
						case 30:
							Utility.LogMessage("\tFamily:\t\tAMD2900 Family");
							break;
						case 130:
							Utility.LogMessage("\tFamily:\t\tItanium");
							break;
						case 176:
							Utility.LogMessage("\tFamily:\t\tPentium III Xeon");
							break;
						case 177:
							Utility.LogMessage("\tFamily:\t\tPentium III with Intel SpeedStep technology");
							break;
						case 178:
							Utility.LogMessage("\tFamily:\t\tPentium 4");
							break;
						case 179:
							Utility.LogMessage("\tFamily:\t\tIntel Xeon");
							break;
						case 181:
							Utility.LogMessage("\tFamily:\t\tIntel Xeon processor MP");
							break;
						case 182:
							Utility.LogMessage("\tFamily:\t\tAMD AthlonXP Family");
							break;
						case 183:
							Utility.LogMessage("\tFamily:\t\tAMD AthlonMP Family");
							break;
						case 184:
							Utility.LogMessage("\tFamily:\t\tIntel Itanium 2");
							break;
														case 185:
							Utility.LogMessage("\tFamily:\t\tAMD Opteron Family");
							break;
						default:
							Utility.LogMessage(string.Format("\tFamily:\t\t{0}", proc["Family"].ToString()));
							break;
					}
				}

				// Each WMI object is released inside the loop as soon as its lines are logged.
				proc.Dispose();
			} //foreach

			// Resetting the shared counter restarts numbering at 1 for memory modules. The same
			// reset comes before the disk drive and logical disk loops.
			objCount = 0;

			ManagementClass mcMem = new ManagementClass("Win32_PhysicalMemory");
			string szMem= Resources.GetString("PhysicalMemoryInfo");
			foreach(ManagementObject mem in mcMem.GetInstances())
			{
				Utility.LogMessage(string.Format(szMem, ++objCount));
				if(mem["Capacity"] != null)
				{
					// Capacity is logged as the raw value in bytes, with no unit conversion.
					Utility.LogMessage(string.Format("\tCapacity:\t\t{0} Bytes", mem["Capacity"].ToString()));
				}

				mem.Dispose();
			} //foreach

			objCount = 0;

			ManagementClass mcDisk = new ManagementClass("Win32_DiskDrive");
			string szDisk= Resources.GetString("DiskDriveInfo");
			foreach(ManagementObject disk in mcDisk.GetInstances())
			{
				Utility.LogMessage(string.Format(szDisk, ++objCount));

				if(disk["Partitions"] != null)
				{
					Utility.LogMessage(string.Format("\tPartitions:\t\t{0}", disk["Partitions"].ToString()));
				}

				if(disk["Size"] != null)
				{
					// Disk size, like capacity above and free space below, is logged unconverted
					// in bytes.
					Utility.LogMessage(string.Format("\tTotal Size:\t\t{0} Bytes", disk["Size"].ToString()));
				}

				disk.Dispose();
			} //foreach

			objCount = 0;

			ManagementClass mcDiskFS = new ManagementClass("Win32_LogicalDisk");
			string szDiskFS= Resources.GetString("LogicalDiskInfo");
			foreach(ManagementObject diskFS in mcDiskFS.GetInstances())
			{
				Utility.LogMessage(string.Format(szDiskFS, ++objCount));

				if(diskFS["Name"] != null)
				{
					Utility.LogMessage(string.Format("\tName:\t\t{0}", diskFS["Name"].ToString()));
				}

				if(diskFS["FileSystem"] != null)
				{
					Utility.LogMessage(string.Format("\tFile System:\t\t{0}", diskFS["FileSystem"].ToString()));
				}

				if(diskFS["FreeSpace"] != null)
				{
					Utility.LogMessage(string.Format("\tFree Space:\t\t{0} Bytes", diskFS["FreeSpace"].ToString()));
				}

				diskFS.Dispose();
			} //foreach
		}


		protected override ErrorCodes Run()
		{
			// Result starts at NONE so that a run without exceptions reports success; only the
			// catch below changes it.
			this.Result = ErrorCodes.NONE;

			Utility.LogMessage(Resources.GetString("Information"), true);

			try
			{
				this.PrintHarwareInfo();
			}
			catch(Exception e)
			{
				// The message is stored on the check and logged with the stack trace. Hardware
				// lines written before the failure stay in the log.
				this.Message = e.Message;
				Utility.LogMessage(e.Message);
				Utility.LogMessage(e.StackTrace);

				// Set the Failed Result
				this.Result = ErrorCodes.FAILED;
			}

			// A spacer line separates this check's output from what follows, on both success and
			// failure.
			Utility.LogMessage("  ");

			return this.Result;
		}

	} //End Class CheckSystemInfo
} //End Namespace BootStrapper
