// Stand-in for MarkupSimplifier of OpenXmlPowerTools (not served here): SimplifyMarkupSettings with the options TemplatesController sets,
// and SimplifyMarkup, which removes the elements of the simple removal options; with every option off the document is left as it is.
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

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
            if (settings.AcceptRevisions || settings.NormalizeXml || settings.RemoveContentControls || settings.RemoveEndAndFootNotes ||
                settings.RemoveFieldCodes || settings.RemoveHyperlinks || settings.RemoveMarkupForDocumentComparison ||
                settings.RemoveRsidInfo || settings.RemoveSmartTags || settings.ReplaceTabsWithSpaces)
            {
                throw new NotSupportedException("Эта настройка упрощения разметки не поддерживается.");
            }

            var body = doc.MainDocumentPart.Document.Body;
            var remove = new List<OpenXmlElement>();
            if (settings.RemoveBookmarks)
            {
                remove.AddRange(body.Descendants<BookmarkStart>());
                remove.AddRange(body.Descendants<BookmarkEnd>());
            }
            else if (settings.RemoveGoBackBookmark)
            {
                var goBack = body.Descendants<BookmarkStart>().Where(b => b.Name == "_GoBack").ToList();
                remove.AddRange(goBack);
                remove.AddRange(body.Descendants<BookmarkEnd>().Where(e => goBack.Any(b => b.Id?.Value == e.Id?.Value)));
            }

            if (settings.RemoveComments)
            {
                remove.AddRange(body.Descendants<CommentRangeStart>());
                remove.AddRange(body.Descendants<CommentRangeEnd>());
                remove.AddRange(body.Descendants<CommentReference>());
            }

            if (settings.RemoveLastRenderedPageBreak) remove.AddRange(body.Descendants<LastRenderedPageBreak>());
            if (settings.RemovePermissions)
            {
                remove.AddRange(body.Descendants<PermStart>());
                remove.AddRange(body.Descendants<PermEnd>());
            }

            if (settings.RemoveProof) remove.AddRange(body.Descendants<ProofError>());
            if (settings.RemoveSoftHyphens) remove.AddRange(body.Descendants<SoftHyphen>());
            if (settings.RemoveWebHidden) remove.AddRange(body.Descendants<WebHidden>());

            if (remove.Count == 0)
            {
                return;
            }

            remove.ForEach(e => e.Remove());
            doc.MainDocumentPart.Document.Save();
        }
    }
}
