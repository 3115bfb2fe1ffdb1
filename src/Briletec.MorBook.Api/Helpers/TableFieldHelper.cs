/*
 * Fits the field values of a table row into their fields' character lengths, spilling any overflow
 * into extra rows. SplitIntoRows keeps the head of each long value in the original row. It then
 * repeatedly uses SubstringFieldValueByLength to cut heads and tails for the following rows,
 * appending them to the same list under one shared row Guid.
 */
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Domain.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Briletec.MorBook.Api.Helpers
{
    public static class TableFieldHelper
    {
        /// <summary>
        /// With fromStart, a non-signature value is cut to its first Length characters; otherwise
        /// only the part after them is kept, or an empty string if the value fits. Example: with
        /// Length 5, "abcdefgh" gives "abcde" or "fgh". Signature fields keep their values.
        /// </summary>
        public static void SubstringFieldValueByLength(this List<FieldValue> fieldValues,  bool fromStart = false, bool clearNotStringFieldValue = true)
        {
            fieldValues.ForEach(t =>
            {
                if (t.Field.Length > 0 && t.Value != null)
                {
                    if (!WordHelper.IsFieldNameSignature(t.Field.Name))
                    {
                        if (t.Value.Length > t.Field.Length)
                        {
                            t.Value = fromStart ? t.Value.Substring(0, t.Field.Length) : t.Value.Substring(t.Field.Length);
                        }
                        else
                        {
                            t.Value = fromStart ? t.Value : "";
                        }
                    }
                }
                else
                {
                    if (t.Field.Type == PropertyType.String)
                    {
                        t.Value = "";
                    }
                    else if (clearNotStringFieldValue)
                    {
                        t.Value = null;
                    }
                }
            });
        }

        public static void SplitIntoRows(this List<FieldValue> tableFields, int rowIndex)
        {
            Guid uniqRowGuid = Guid.NewGuid();
            tableFields.ForEach(t => t.UniqRowId = uniqRowGuid);
            // Nothing is split when every string field is null, fits, or is a signature; the row
            // still gets the shared Guid.
            if (tableFields.Where(t => t.Field.Type == PropertyType.String).All(t => t.Value == null || t.Value.Length <= t.Field.Length || WordHelper.IsFieldNameSignature(t.Field.Name))) return;
            var nextRowFields = tableFields
                .Select(t => new FieldValue()
                {
                    Row = rowIndex,
                    Value = WordHelper.IsFieldNameSignature(t.Field.Name) ? "" : t.Value,
                    DigitalSignature = WordHelper.IsFieldNameSignature(t.Field.Name) ? "" : t.DigitalSignature,
                    FieldId = t.FieldId,
                    Field = t.Field
                }).ToList();

            // The first row keeps the heads, and passing false keeps its non-string values.
            tableFields.SubstringFieldValueByLength(true, false);

            while (true)
            {
                rowIndex++;
                nextRowFields.SubstringFieldValueByLength(false);
                nextRowFields.ForEach(t => t.Row = rowIndex);
                nextRowFields.ForEach(t => t.UniqRowId = uniqRowGuid);
                // The snapshot still holds the full remainder before it is cut to a head, so it
                // seeds the next pass; it carries no digital signature. Example: Length 5 and
                // "abcdefghijkl" at row 0 give "abcde", then row 1 "fghij", then row 2 "kl", where
                // the loop stops.
                var newRowFields = nextRowFields
                    .Select(t => new FieldValue()
                    {
                        Row = rowIndex,
                        Value = t.Value,
                        FieldId = t.FieldId,
                        Field = t.Field
                    }).ToList();

                nextRowFields.SubstringFieldValueByLength(true);
                tableFields.AddRange(nextRowFields);

                if (newRowFields.Where(t => t.Field.Type == PropertyType.String && !WordHelper.IsFieldNameSignature(t.Field.Name)).All(t => t.Value.Length <= t.Field.Length))
                {
                    return;
                }
                else
                {
                    nextRowFields = newRowFields;
                }
            }
        }
    }
}
