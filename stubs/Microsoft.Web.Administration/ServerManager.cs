// Stand-in for IIS's configuration API Microsoft.Web.Administration (installed only with IIS on
// Windows): the sites, their bindings and state, read from an applicationHost.config file in
// IIS's own format. Only the members the plug-in and its host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Xml;

namespace Microsoft.Web.Administration
{
	public enum ObjectState
	{
		Started,
		Stopped
	}

	/// <summary>
	/// The IIS configuration of this machine: the file named by the environment variable
	/// APPHOST_CONFIG, else IIS's default applicationHost.config. The file is read when Sites
	/// is first asked for; a missing or unreadable file throws there.
	/// </summary>
	public class ServerManager : IDisposable
	{
		private SiteCollection sites;

		public SiteCollection Sites
		{
			get
			{
				if (sites == null)
					sites = Load();
				return sites;
			}
		}

		public void Dispose()
		{
			sites = null;
		}

		private static SiteCollection Load()
		{
			string path = Environment.GetEnvironmentVariable("APPHOST_CONFIG");
			if (string.IsNullOrEmpty(path))
				path = Environment.ExpandEnvironmentVariables(@"%windir%\System32\inetsrv\config\applicationHost.config");

			XmlDocument doc = new XmlDocument();
			doc.Load(path);
			SiteCollection result = new SiteCollection();
			foreach (XmlElement siteNode in doc.SelectNodes("/configuration/system.applicationHost/sites/site"))
			{
				Site site = new Site(siteNode.GetAttribute("name"),
					siteNode.GetAttribute("serverAutoStart").Equals("false", StringComparison.OrdinalIgnoreCase) ? ObjectState.Stopped : ObjectState.Started);
				foreach (XmlElement bindingNode in siteNode.SelectNodes("bindings/binding"))
					site.Bindings.Add(new Binding(bindingNode.GetAttribute("protocol"), bindingNode.GetAttribute("bindingInformation")));
				result.Add(site);
			}
			return result;
		}
	}

	public class SiteCollection : IEnumerable<Site>
	{
		private readonly List<Site> items = new List<Site>();

		/// <summary>
		/// The site of the given name (IIS compares site names without regard to case), or null.
		/// </summary>
		public Site this[string name]
		{
			get { return items.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
		}

		internal void Add(Site site)
		{
			items.Add(site);
		}

		public IEnumerator<Site> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class Site
	{
		private readonly string name;
		private readonly ObjectState state;
		private readonly BindingCollection bindings = new BindingCollection();

		internal Site(string name, ObjectState state)
		{
			this.name = name;
			this.state = state;
		}

		public string Name
		{
			get { return name; }
		}

		/// <summary>
		/// Stopped when the site's serverAutoStart is "false", else Started.
		/// </summary>
		public ObjectState State
		{
			get { return state; }
		}

		public BindingCollection Bindings
		{
			get { return bindings; }
		}
	}

	public class BindingCollection : IEnumerable<Binding>
	{
		private readonly List<Binding> items = new List<Binding>();

		internal void Add(Binding binding)
		{
			items.Add(binding);
		}

		public IEnumerator<Binding> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class Binding
	{
		private readonly string protocol;
		private readonly IPEndPoint endPoint;

		/// <summary>
		/// bindingInformation has the form "address:port:host", "*" standing for any address.
		/// Information in another form (as non-HTTP protocols use) leaves EndPoint null.
		/// </summary>
		internal Binding(string protocol, string bindingInformation)
		{
			this.protocol = protocol;
			int hostColon = bindingInformation.LastIndexOf(':');
			int portColon = hostColon > 0 ? bindingInformation.LastIndexOf(':', hostColon - 1) : -1;
			if (portColon < 0)
				return;
			string address = bindingInformation.Substring(0, portColon).Trim('[', ']');
			int port;
			IPAddress ip;
			if (!int.TryParse(bindingInformation.Substring(portColon + 1, hostColon - portColon - 1), out port) || port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort)
				return;
			if (address == "*" || address.Length == 0)
				ip = IPAddress.Any;
			else if (!IPAddress.TryParse(address, out ip))
				return;
			endPoint = new IPEndPoint(ip, port);
		}

		public string Protocol
		{
			get { return protocol; }
		}

		public IPEndPoint EndPoint
		{
			get { return endPoint; }
		}
	}
}
