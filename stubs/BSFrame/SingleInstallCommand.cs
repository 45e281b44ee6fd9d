// Stand-in for the host framework BSFrame: one installer step run on its own, as the host's
// install sequence runs each step.
namespace BSFrame
{
	public class SingleInstallCommand
	{
		private readonly BSInstall install;

		public SingleInstallCommand(BSInstall install)
		{
			this.install = install;
		}

		/// <summary>
		/// Installs the step when nothing before it failed; returns the step's result, else the
		/// earlier one.
		/// </summary>
		public ErrorCodes Run(ErrorCodes result)
		{
			return result == ErrorCodes.SUCCESS ? install.Install() : result;
		}
	}
}
