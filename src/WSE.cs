/*
 * Prepares one installer step from the WSE settings and decides whether it runs. The constructor
 * builds the command, the reboot flags and two presence probes, and Check reads those probes.
 */
namespace BootStrapper
{
    using BSFrame;
    using System;
    using System.Reflection;

    public class WSE : BSInstall
    {
        private bool m_bWSE2AssemFound;
        private bool m_bWSE2RegKeyFound;

        public WSE()
        {
            base.RetrieveGeneralParameters("WSE");
            base.PrepareCommandAndArgs(Arguments.Instance.GetValue("WSE", "INSTALL_CMD"), "/norestart " + Arguments.Instance.GetValue("WSE", "INSTALL_CMD_ARGS"));
            base.IfQuietModeAddBackslashQ();
            base.EnsureLogFolderExists();
            base.ForceReboot = Arguments.Instance.GetValue("WSE", "EDM_FORCE_REBOOT").ToLower() == "yes";
            base.DelayReboot = Arguments.Instance.GetValue("WSE", "EDM_DELAYREBOOT").ToLower() == "yes";
            // The /norestart prefix added above makes this test true unless the base calls changed
            // Args, so DelayReboot normally ends up set.
            if (!base.DelayReboot && (base.Args.ToLower().IndexOf("/norestart") > -1))
            {
                base.DelayReboot = true;
            }
            string str = RegistryUtil.GetValue(RegistryUtil.Root.LocalMachine, Arguments.Instance.GetValue("WSE", "REGISTRY"), Arguments.Instance.GetValue("WSE", "REGISTRYVAR")) as string;
            this.m_bWSE2RegKeyFound = str != null;
            this.m_bWSE2AssemFound = Assembly.LoadWithPartialName("Microsoft.Web.Services2") != null;
            // True only when exactly one probe found its marker. For example, if the registry
            // value is present but the assembly is missing, every "/i" in Args becomes " /fa ".
            if ((this.m_bWSE2RegKeyFound != this.m_bWSE2AssemFound) & (this.m_bWSE2RegKeyFound | this.m_bWSE2AssemFound))
            {
                base.Args = base.Args.Replace("/i", " /fa ");
            }
        }

        public override bool Check()
        {
            // Both markers skip the step; with only one of them the step runs as the repair
            // the constructor prepared, and with neither the base check decides.
            if (this.m_bWSE2RegKeyFound && this.m_bWSE2AssemFound)
            {
                return false;
            }
            return base.Check();
        }
    }
}
