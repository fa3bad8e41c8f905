using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Dali.DcaApp.Localization
{
	#region Class XmlLangDictionary
	/// <summary>
	/// The UI texts of the current UI culture, read from "Dali.DcaApp.&lt;culture&gt;.xml" beside the assembly
	/// (&lt;Language&gt;&lt;Text Key="KEY"&gt;text&lt;/Text&gt;...&lt;/Language&gt;).
	/// </summary>
	public static class XmlLangDictionary
	{
		#region Attributes
		private static readonly ConcurrentDictionary<string, Dictionary<string, string>> mCultures =
			new ConcurrentDictionary<string, Dictionary<string, string>>();
		#endregion Attributes

		#region Public methods
		/// <summary>
		/// The text for the key in the current UI culture's language file, else the default.
		/// </summary>
		public static string Get(string theKey, string theDefault)
		{
			string culture = CultureInfo.CurrentUICulture.Name;
			Dictionary<string, string> texts;
			if (!mCultures.TryGetValue(culture, out texts))
			{
				texts = Load(culture);
				if (texts != null)
				{
					texts = mCultures.GetOrAdd(culture, texts);
				}
			}

			string text;
			return texts != null && theKey != null && texts.TryGetValue(theKey, out text) ? text : theDefault;
		}
		#endregion Public methods

		#region Private methods
		/// <summary>
		/// The texts of the culture's file; null when there is no file (not cached, so a file added later is found).
		/// </summary>
		private static Dictionary<string, string> Load(string theCulture)
		{
			string folder = Path.GetDirectoryName(typeof(XmlLangDictionary).Assembly.Location);
			string path = Path.Combine(folder ?? string.Empty, "Dali.DcaApp." + theCulture + ".xml");
			if (theCulture.Length == 0 || !File.Exists(path))
			{
				return null;
			}

			var texts = new Dictionary<string, string>();
			try
			{
				var document = new XmlDocument();
				document.Load(path);
				foreach (XmlNode node in document.DocumentElement.SelectNodes("Text[@Key]"))
				{
					texts[((XmlElement) node).GetAttribute("Key")] = node.InnerText;
				}
			}
			catch (Exception)
			{
				// An unreadable file gives the defaults.
			}

			return texts;
		}
		#endregion Private methods
	}
	#endregion Class XmlLangDictionary
}
