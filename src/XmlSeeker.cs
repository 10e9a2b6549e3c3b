using System.Xml;

namespace ZenbeFen.Tracer
{
	/// <summary>
	/// Selects nodes of an xml document using its namespaces.
	/// </summary>
	internal class XmlSeeker
	{
			
		public const string URIFDT = "x-schema:FDTDataTypesSchema.xml";
		XmlDocument _XmlDoc;
		XmlNamespaceManager _NameSpaceMgr;
		public XmlSeeker(string xmlDocument)
		{
			_XmlDoc = new XmlDocument();
			// With no resolver, external DTDs and entities are not fetched while loading.
			_XmlDoc.XmlResolver = null;
			// Throws XmlException on empty or malformed text, so callers check before
			// constructing.
			_XmlDoc.LoadXml(xmlDocument);	
			_NameSpaceMgr = new XmlNamespaceManager(_XmlDoc.NameTable);
			InitializeXMLNSManager(ref _NameSpaceMgr,_XmlDoc.DocumentElement);
		}

        public XmlNode SelectSingleNode(string xmlPath)
		{
			return _XmlDoc.SelectSingleNode(xmlPath, _NameSpaceMgr);
		}

        public XmlNodeList SelectNodes(string xmlPath)
		{
			return _XmlDoc.SelectNodes(xmlPath, _NameSpaceMgr);
		}


		public XmlDocument XmlDocument
		{
			get{return _XmlDoc;}
		}

		/// <summary>
		/// Iterates through all attributes of node and detects namespace definitions.
		/// The default alias for the notmal namespace is set to DefaultAlias.
		/// </summary>
		/// <param name="nsMgr">REFERENCE namespacemanager object. will contain all detected aliases</param>
		/// <param name="node">Xml node to detect namespaces</param>
		/// <param name="DefaultAlias">set to "x" if not defined</param>
		private static bool InitializeXMLNSManager(ref XmlNamespaceManager nsMgr, XmlNode node, string DefaultAlias)
		{
			bool bFoundFdt = false;
			bool bFoundXmlns = false;
			// sets default if not defined
			if(DefaultAlias=="") DefaultAlias = "x";
			// iterate through all attributes of document element
			foreach(XmlAttribute attr in node.Attributes)
			{
				if(attr.Prefix=="xmlns")
				{
					if(attr.LocalName=="fdt") bFoundFdt = true;
					nsMgr.AddNamespace(attr.LocalName, attr.Value);
				}
					// if there is a normal namespace used, create alias
				else if(attr.LocalName=="xmlns")
				{
					bFoundXmlns = true; 
					// Queries must use this alias for elements in the default namespace.
					nsMgr.AddNamespace(DefaultAlias, attr.Value);
				}
			}
			// check if fdt prefix should be added to namespacemanager
			if(!bFoundFdt)
			{
				// Keeps fdt: queries valid when the document does not declare that prefix.
				nsMgr.AddNamespace("fdt", URIFDT);
			}
			// adds alias for empty xmlns
			if(!bFoundXmlns)
			{
                nsMgr.AddNamespace("x", string.Empty);
			}
			return true;
		}
		private static bool InitializeXMLNSManager(ref XmlNamespaceManager nsMgr, XmlNode node)
		{
			return InitializeXMLNSManager(ref nsMgr, node, "x");
		}
	}
}
