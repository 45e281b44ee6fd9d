/*
 * Passes when at least one installed product from a configured patch list meets its minimum
 * version, and fails with localized resolution text otherwise. The BOOTSTRAP patch list is split
 * on ';' into entries of the form product code#minimum version. Each product's VersionString is
 * read through MsiGetProductInfo into one unmanaged ANSI buffer, which is freed at the end. The
 * first installed product that has no minimum, or meets its minimum, ends the loop with success.
 */
using System;
    using System.Runtime.InteropServices;
    using BSFrame;

    namespace BootStrapper{
    /// <summary>
    /// Summary description for Inventor10SP2.
    /// </summary>
    public class Inventor10SP2 : BSCheck {
        public Inventor10SP2(){
            Action = Resources.GetString("INVENTOR10SP2_Action");
            HelpKeyword = "HELPID_PreChecks.htm";}
        protected override ErrorCodes Run(){
            // Starts as failure, so an empty list, no installed product, or versions below every
            // minimum all end in failure.
            Result = ErrorCodes.ERROR_INSTALL_FAILURE;
            string property = "VersionString";
            System.Text.StringBuilder value = new System.Text.StringBuilder(0, 1024);
            int valueLength = 1024;
            // Allocates unmanaged ANSI memory for 1024 zero characters plus a terminator, reused
            // for every product as the reply buffer.
            IntPtr ptrValue = Marshal.StringToHGlobalAnsi(new string('\0', valueLength));
            IntPtr ptrValueLength = new IntPtr(valueLength);
            string strValue = string.Empty;
            int nLength = 0;
            try{
                string[] arrPatches = Arguments.Instance.GetValue("BOOTSTRAP", "INVENTOR_PATCH").Split(';');
                foreach (string strPatch in arrPatches){
                    string[] kv = strPatch.Split('#');
                    // On return, ptrValueLength holds the version string length, which the next
                    // line reads, so each product is given the full buffer length again.
                    ptrValueLength = new IntPtr(valueLength);
                    // Products that are not installed, or whose info cannot be read, return an
                    // error code and are skipped.
                    if (MsiWrapper.MsiGetProductInfo(kv[0], property, ptrValue, ref ptrValueLength) == MsiWrapper.MsiError.ERROR_SUCCESS){
                        nLength = ptrValueLength.ToInt32();
                        strValue = Marshal.PtrToStringAnsi(ptrValue, nLength);
                        // An entry without '#' only requires the product to be installed, whatever
                        // its version.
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
            // Log.Information is assigned here rather than appended to.
            if (Result == ErrorCodes.ERROR_INSTALL_FAILURE){
                ToolTip = Resources.GetString("Inventor10SP2_ToolTip");
                Log.Information = string.Format(Resources.GetString("LOG_Inventor10SP2NotFound")) + Environment.NewLine;
                Log.Information += string.Format(Resources.GetString("RESOLUTION_Inventor10SP2"));}
            // Freed after the catch, so the buffer is released whether or not the loop threw.
            Marshal.FreeHGlobal(ptrValue);
            return Result;}}}
