// Stand-in for MarkupSimplifier of OpenXmlPowerTools (not served here): SimplifyMarkupSettings with the options TemplatesController sets,
// and SimplifyMarkup. The program sets every option off, so the document comes out as it went in; no option is implemented.
using System;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;

namespace OpenXmlPowerTools
{
    public class SimplifyMarkupSettings
    {
        public bool AcceptRevisions;
        public bool NormalizeXml;
        public bool RemoveBookmarks;
        public bool RemoveComments;
        public bool RemoveContentControls;
        public bool RemoveEndAndFootNotes;
        public bool RemoveFieldCodes;
        public bool RemoveGoBackBookmark;
        public bool RemoveHyperlinks;
        public bool RemoveLastRenderedPageBreak;
        public bool RemoveMarkupForDocumentComparison;
        public bool RemovePermissions;
        public bool RemoveProof;
        public bool RemoveRsidInfo;
        public bool RemoveSmartTags;
        public bool RemoveSoftHyphens;
        public bool RemoveWebHidden;
        public bool ReplaceTabsWithSpaces;
    }

    public static class MarkupSimplifier
    {
        public static void SimplifyMarkup(WordprocessingDocument doc, SimplifyMarkupSettings settings)
        {
            if (typeof(SimplifyMarkupSettings).GetFields().Any(f => (bool)f.GetValue(settings)))
                throw new NotSupportedException("Эта настройка упрощения разметки не поддерживается.");
        }
    }
}
