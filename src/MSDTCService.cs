/*
 * Makes sure the distributed transaction coordinator service (MSDTC) is running, starting it when
 * needed and waiting up to two minutes for it to reach Running. Start-up errors and timeouts
 * become failures with their own localized texts. Any other exception is logged with its stack
 * trace.
 */
using System;
    using System.ServiceProcess;
    using BSFrame;

    namespace BootStrapper{
    /// <summary>
    /// Summary description for MSDTCService.
    /// </summary>
    public class MSDTCService : BSCheck {
        public MSDTCService(){
            Action = Resources.GetString("CheckMSDTCService_Action");
            HelpKeyword = "HELPID_MSDTCService.htm";}
        protected override ErrorCodes Run(){
            Result = ErrorCodes.SUCCESS;
            // Set before the check, so a success also carries the localized message; the failure
            // branches overwrite it.
            Message = Resources.GetString("CheckMSDTCService_Message");
            ToolTip = string.Empty;
            ServiceController MSDTCServiceController = new ServiceController();
            MSDTCServiceController.ServiceName = "MSDTC";
            // Reading Status throws InvalidOperationException when the service does not exist,
            // which the first catch reports as a failure to start.
            try{
                if (MSDTCServiceController.Status != ServiceControllerStatus.Running){
                    MSDTCServiceController.Start();
                    // Two minutes; WaitForStatus throws System.ServiceProcess.TimeoutException if
                    // the service is not running by then.
                    TimeSpan timeoutVal = new TimeSpan(0, 2, 0);
                    MSDTCServiceController.WaitForStatus(ServiceControllerStatus.Running, timeoutVal);}}
                catch (System.InvalidOperationException){
                    Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                    Message = ToolTip = Resources.GetString("CheckMSDTCServiceFailure_Message");
                    Log.Information = Resources.GetString("CheckMSDTCServiceFailure_Message");}
                catch (System.ServiceProcess.TimeoutException){
                    Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                    Message = ToolTip = Resources.GetString("CheckMSDTCServiceTimeout_Message");
                    Log.Information = Resources.GetString("CheckMSDTCServiceTimeout_Message");}
                catch (Exception e){
                    Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                    Message = e.Message;
                    ErrorLogItem log = new ErrorLogItem();
                    log.Title = Resources.GetString("Exception");
                    log.Message = e.Message;
                    log.Trace = e.StackTrace;
                    LogUtil.Instance.WriteMessage(log);}
            // Releases the controller after every outcome, since all exceptions are caught above.
            MSDTCServiceController.Close();
            return Result;}}}
