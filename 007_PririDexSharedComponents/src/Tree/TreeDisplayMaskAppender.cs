namespace PririDex.SharedComponents.Tree
{
    /// <summary>
    /// Appends one new field at the end of a per-class tree display mask ("Asnr. (User revised)" ->
    /// "Asnr. (User revised) Cost").
    /// </summary>
    public static class TreeDisplayMaskAppender
    {
        /// <summary>
        /// Added as its own literal entry between the existing mask and the new field.
        /// </summary>
        public const string Separator = " ";

        /// <summary>
        /// Returns null when a field with the same name is already in the mask. The name match is
        /// case-sensitive and ignores the class. Otherwise returns a new list and leaves current
        /// unchanged.
        /// </summary>
        public static List<Common.DisplaySettings.ViewDialogTreeMaskEntry> Append(
            IReadOnlyList<Common.DisplaySettings.ViewDialogTreeMaskEntry> current,
            int classId, string classKey, string fieldName)
        {
            // one field once — adding a value the mask already shows would paint the same text twice
            if (current.Any(entry => entry.Kind == Common.DisplaySettings.ViewDialogTreeMaskEntryKind.Field
                && string.Equals(entry.Field?.FieldName, fieldName, StringComparison.Ordinal)))
                return null;

            Common.DisplaySettings.ViewDialogTreeMaskEntry field = new()
            {
                RowId = Guid.NewGuid().ToString("N"),
                Kind = Common.DisplaySettings.ViewDialogTreeMaskEntryKind.Field,
                Field = new Common.DisplaySettings.ViewDialogTreeFieldIdentity
                {
                    ClassId = classId,
                    ClassKey = classKey,
                    FieldName = fieldName
                }
            };

            // an empty mask gets the field directly — a leading separator would paint a stray space
            if (current.All(entry => entry.Kind == Common.DisplaySettings.ViewDialogTreeMaskEntryKind.Literal
                && string.IsNullOrEmpty(entry.Literal)))
                return [field];

            // Any other mask is kept whole, including literal-only masks with text. For example,
            // [Asnr] becomes [Asnr, " ", Cost], and each new entry gets a fresh RowId.
            return
            [
                ..current,
                new Common.DisplaySettings.ViewDialogTreeMaskEntry
                {
                    RowId = Guid.NewGuid().ToString("N"),
                    Kind = Common.DisplaySettings.ViewDialogTreeMaskEntryKind.Literal,
                    Literal = Separator
                },
                field
            ];
        }
    }
}
