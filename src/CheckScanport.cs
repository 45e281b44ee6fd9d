using System;
using System.Text;
using System.Net.Sockets;
using BSFrame;

namespace BootStrapper
{
	public class CheckScanport : BSFrame.BSCheck
	{
		/// <summary>
		/// Defaults target the local web port. Callers may change them through PortNum and IP
		/// before Run.
		/// </summary>
		private string m_ip = "127.0.0.1";
		private int m_port = 80;
		
		public CheckScanport() : base()
		{
			this.Action = BootStrapper.Resources.GetString("CheckScanport_Action");
			this.HelpKeyword = "HELPID_CheckScanport.htm";
		}
		
		public int PortNum
		{
			get
			{
				return this.m_port;
			}
			set
			{
				this.m_port = value;
			}
		}

		public string IP
		{
			get
			{
				return this.m_ip;
			}
			set
			{
				this.m_ip = value;
			}
		}
		
		/// <summary>
		/// The method to run the CheckScanport function
		/// if success, the result will return as SUCCESS
		/// if cancelled, return as CANCELLED
		/// If error , the error code will be return
		/// </summary>
		/// <returns>
		/// Result status will return the status of the check
		/// </returns> 
		protected override BSFrame.ErrorCodes Run()
		{
            this.Result = BSFrame.ErrorCodes.CANCELLED;

			BSFrame.Utility.LogMessage(BootStrapper.Resources.GetString("Information"), true);

        // will do try : connect ip: 127.0.0.1  port :80
        // if get a exception
        // check this is whether caused by port problem
        TcpClient testTCP = new TcpClient();
        try
        {
            // A successful connect means something listens on the port. It is treated as success
            // only if IIS 4 or later is detected.
            testTCP.Connect(m_ip,m_port);
            testTCP.Close();

            // isconnected
            if (IISVersion >= BSFrame.IISVer.FOUR)
            {
                this.Result = BSFrame.ErrorCodes.SUCCESS;
            }
            else
            {
                this.Result = BSFrame.ErrorCodes.CHECK_FAILED_INFORMATION_EXCLAMATION;
                this.Message = BootStrapper.Resources.GetString("CheckScanportOtherWS_Message");
                this.ToolTip = BootStrapper.Resources.GetString("CheckScanportOtherWS_ToolTip");
            }
        }
        catch(SocketException e)
        {
            // 10061 is Winsock connection refused, meaning nothing is listening. Any other socket
            // error leaves the result CANCELLED.
            if(e.ErrorCode == 10061)
            {
                this.Result = BSFrame.ErrorCodes.CHECK_FAILED_INFORMATION_EXCLAMATION;
                this.Message = BootStrapper.Resources.GetString("CheckScanport_Message");
                this.ToolTip = BootStrapper.Resources.GetString("CheckScanport_ToolTip");
            }
            BSFrame.Utility.LogMessage(e.Message);
            testTCP.Close();
        }
        catch(Exception e)
        {
            BSFrame.Utility.LogMessage(e.Message);
        }
        BSFrame.Utility.LogMessage("  ");
		
		return this.Result;
		}
		// method ends

		// Methods end
	
	}
}
