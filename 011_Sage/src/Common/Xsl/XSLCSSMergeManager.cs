/*
 * Caches merged XSL and CSS output under a composite of the two keys. GetOutput only reads the
 * cache, while GenerateOutput always merges again and overwrites the entry.
 */
using System.Collections.Generic;

namespace Sage.Common.Xsl
{
  static public class XSLCSSMergeManager
  {
    static private Dictionary<string, string> _oMerged;

    static XSLCSSMergeManager()
    {
      XSLCSSMergeManager._oMerged = new Dictionary<string, string>();
    }

    static public string GetOutput(string xslKey, string cssKey)
    {
      string strTranslation;
      lock( _oMerged )
      {
        // A miss returns null, which tells the caller to call GenerateOutput.
        if( !_oMerged.TryGetValue(XSLCSSMergeManager.FormatKey(xslKey, cssKey), out strTranslation) )
          return null;
      }
      return strTranslation;
    }

    static public string GenerateOutput(string xslKey, string xsl, string cssKey, string css)
    {
      lock( _oMerged )
      {
        XSLCSSMerge merge;
        // The merge runs inside the lock, so concurrent generations are serialized.
        merge = new XSLCSSMerge(xsl, css);

        string strTranslation = merge.Merge();
        _oMerged[XSLCSSMergeManager.FormatKey(xslKey, cssKey)] = strTranslation;
        return strTranslation;
      }
    }

    static private string FormatKey(string xslKey, string cssKey)
    {
      // The keys "a.xsl" and "b.css" become "a.xsl#b.css".
      return xslKey + "#" + cssKey;
    }
  }
}
