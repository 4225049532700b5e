/*
 * Puts a style sheet into an XSL transform: the CSS text goes into a text/css style element at the
 * end of the first head element the transform writes.
 */
using System.Xml;

namespace Sage.Common.Xsl
{
  public class XSLCSSMerge
  {
    private string _strXsl;
    private string _strCss;

    public XSLCSSMerge(string xsl, string css)
    {
      _strXsl = xsl;
      _strCss = css;
    }

    /// <summary>
    /// Returns null for no XSL, and the XSL unchanged when there is no CSS or no head element.
    /// </summary>
    public string Merge()
    {
      if (_strXsl == null)
        return null;

      XmlDocument document = new XmlDocument();
      document.LoadXml(_strXsl);
      XmlNodeList heads = document.GetElementsByTagName("head");
      if (string.IsNullOrEmpty(_strCss) || heads.Count == 0)
        return _strXsl;

      XmlElement style = document.CreateElement("style", heads[0].NamespaceURI);
      style.SetAttribute("type", "text/css");
      style.InnerText = _strCss;
      heads[0].AppendChild(style);
      return document.OuterXml;
    }
  }
}
