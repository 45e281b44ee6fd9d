// Stand-in for the product's install configuration reader (Connectivity.Install.Configuration,
// shipped with the product's installer): the database versions each product supports, read
// from ProductVersions.xml beside this assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Connectivity.Install.Configuration
{
	/// <summary>
	/// The supported database versions per product. The file has the form
	/// &lt;products&gt;&lt;product name=".."&gt;&lt;version&gt;major.minor.build&lt;/version&gt;...&lt;/product&gt;&lt;/products&gt;.
	/// </summary>
	public class ProductConfiguration
	{
		public const string FileName = "ProductVersions.xml";

		private readonly XmlDocument doc = new XmlDocument();

		private ProductConfiguration(string path)
		{
			doc.Load(path);
		}

		/// <summary>
		/// Reads the configuration file beside this assembly; a missing file throws.
		/// </summary>
		public static ProductConfiguration GetConfiguration()
		{
			string folder = Path.GetDirectoryName(typeof(ProductConfiguration).Assembly.Location);
			return new ProductConfiguration(Path.Combine(folder, FileName));
		}

		/// <summary>
		/// The supported database versions of the named product, in file order; none for a
		/// product the file does not name.
		/// </summary>
		public string[] GetVersions(string product)
		{
			List<string> versions = new List<string>();
			foreach (XmlElement node in doc.SelectNodes("/products/product"))
			{
				if (node.GetAttribute("name") != product)
					continue;
				foreach (XmlElement version in node.SelectNodes("version"))
					versions.Add(version.InnerText.Trim());
			}
			return versions.ToArray();
		}
	}
}
