/*
 * Succeeds if any product listed in the configured patch list is installed at or above its minimum
 * version, and fails with localized resolution text otherwise. Entries from the BOOTSTRAP
 * MAGNUM_PATCH argument are split on ';' and then on '#' into a product code and an optional
 * minimum version. MsiGetProductInfo writes each VersionString into one shared unmanaged ANSI
 * buffer, which is freed before returning.
 */
using System;
    using System.Runtime.InteropServices;

    using BSFrame;

    namespace BootStrapper{
    /// <summary>
    /// Summary description for MagnumSP2.
    /// </summary>
    public class MagnumSP2 : BSCheck {
        public MagnumSP2(){
            Action = Resources.GetString("MagnumSP2_Action");
            HelpKeyword = "HELPID_PreChecks.htm";
        }
        protected override ErrorCodes Run(){
            // Failure is the default, so only a matching product changes the result; an empty list
            // or no installed product stays a failure.
            Result = ErrorCodes.ERROR_INSTALL_FAILURE;
            string property = "VersionString";
            int valueLength = 1024;
            // The reply buffer holds 1024 ANSI characters plus a terminator and is reused across
            // all entries.
            IntPtr ptrValue = Marshal.StringToHGlobalAnsi(new string('\0', valueLength));
            IntPtr ptrValueLength = new IntPtr(valueLength);
            string strValue = string.Empty;
            int nLength = 0;
            try{
                string[] arrPatches = Arguments.Instance.GetValue("BOOTSTRAP", "MAGNUM_PATCH").Split(';');
                foreach (string strPatch in arrPatches){
                    string[] kv = strPatch.Split('#');
                    // ptrValueLength is overwritten with the returned length, so each entry is
                    // given the full buffer length again.
                    ptrValueLength = new IntPtr(valueLength);
                    // A product that is not installed returns an error code and the loop moves on
                    // to the next entry.
                    if (MsiWrapper.MsiGetProductInfo(kv[0], property, ptrValue, ref ptrValueLength) == MsiWrapper.MsiError.ERROR_SUCCESS){
                        nLength = ptrValueLength.ToInt32();
                        // Reads exactly the returned number of characters from the buffer.
                        strValue = Marshal.PtrToStringAnsi(ptrValue, nLength);
                        // With no minimum after '#', being installed is enough.
                        if (kv.Length < 2){
                            Result = ErrorCodes.SUCCESS;
                            break;}
                        int[] vValue = MsiWrapper.GetVersion(strValue);
                        int[] vExpectedValue = MsiWrapper.GetVersion(kv[1]);
                        if ((vValue[0] >= vExpectedValue[0])){
                            if (vValue[0] > vExpectedValue[0]){
                                Result = ErrorCodes.SUCCESS;
                                break;}
                            if (vValue[1] >= vExpectedValue[1]){
                                if (vValue[1] > vExpectedValue[1]){
                                    Result = ErrorCodes.SUCCESS;
                                    break;}
                                if (vValue[2] >= vExpectedValue[2]){
                                    if (vValue[2] > vExpectedValue[2]){
                                        Result = ErrorCodes.SUCCESS;
                                        break;}
                                    if (vValue[3] >= vExpectedValue[3] && vValue[3] >= vExpectedValue[3]){
                                        Result = ErrorCodes.SUCCESS;
                                        break;}}}}}}}
            catch (Exception e){
                Result = ErrorCodes.ERROR_INSTALL_FAILURE;
                Message = e.Message;
                ErrorLogItem log = new ErrorLogItem();
                log.Title = Resources.GetString("Exception");
                log.Message = e.Message;
                log.Trace = e.StackTrace;
                LogUtil.Instance.WriteMessage(log);}
            if (Result == ErrorCodes.ERROR_INSTALL_FAILURE){
                ToolTip = Resources.GetString("MagnumSP2_ToolTip");
                // Assigned rather than appended, so the log holds only the not-found and
                // resolution texts.
                Log.Information = string.Format(Resources.GetString("LOG_MagnumSP2NotFound")) + Environment.NewLine;
                Log.Information += string.Format(Resources.GetString("RESOLUTION_MagnumSP2"));
            }
            // Released after the catch so the buffer is freed on both the success and the
            // exception path.
            Marshal.FreeHGlobal(ptrValue);
            return Result;}}}
