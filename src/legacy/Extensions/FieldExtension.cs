/*
 * Helpers over field definitions. One indexes fields by upper-cased code; the other fills in the
 * CLR type of query conditions from the matching field's type provider. Both FromAt overloads
 * replace a null input with an empty one, fill it in place and return the same instance.
 */
using IxvoLio.Abp.LowCode.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxvoLio.Abp.LowCode.Extensions
{
    public static class FieldExtension
    {

        public static Dictionary<string, Entities.Field> ToDictionary(this List<Field> fields, bool withExtendFields = true)
        {
            if (fields == null) { fields = new List<Entities.Field>(); }
            if (withExtendFields)
            {
                // Extend fields are appended after the given ones, so with TryAdd below a table
                // field keeps its entry when an extend field has the same code.
                fields = fields.Concat(LowCodeConsts.ExtendFields).ToList();
            }
            Dictionary<string, Entities.Field> m = new Dictionary<string, Entities.Field>();
            foreach (Entities.Field x in fields)
            {
                // Keys are upper-cased and the first field per key wins: "name" followed by "Name"
                // keeps only "name". Deleted fields are skipped entirely.
                if (!x.IsDeleted) { m.TryAdd(x.Code.ToUpper(), x); }
            }
            return m;
        }

        public static Filter FromAt(this Filter filter, List<Field> fields, ICollection<IFieldTypeProvider> providers)
        {
            if (filter == null) { filter = new Filter(); }
            if (filter.Query == null) { filter.Query = new List<QueryGroup>(); }
            Fill(filter.Query, fields, providers);
            return filter;
        }
        public static List<QueryGroup> FromAt(this List<QueryGroup> filter, List<Field> fields, ICollection<IFieldTypeProvider> providers)
        {
            if (filter == null) { filter = new List<QueryGroup>(); }
            Fill(filter, fields, providers);
            return filter;
        }

        private static void Fill(List<QueryGroup> groups, List<Field> fields, ICollection<IFieldTypeProvider> providers)
        {
            foreach (var group in groups)
            {
                foreach (var where in group.Fields)
                {
                    // Conditions that already carry a CsType are left unchanged.
                    if (where.CsType == null)
                    {
                        // FieldId takes priority over Name. The name lookup is case-sensitive,
                        // unlike the dictionary keys built above.
                        var m = where.FieldId.HasValue ? fields.FirstOrDefault(x => x.Id.Equals(where.FieldId)) : fields.FirstOrDefault(x => x.Code.Equals(where.Name));
                        if (m != null)
                        {
                            var Provider = providers.FirstOrDefault(x => x.Id == m.FieldType);
                            // When no field or no provider matches, CsType stays null.
                            if (Provider != null)
                            {
                                where.CsType = Provider.CsType;
                            }
                        }
                    }
                }
            }
        }

    }
}
