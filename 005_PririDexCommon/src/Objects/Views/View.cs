/*
 * A stored view record: id, name, owner, created and modified times, optional lock, highlight and
 * public flags, and the query design and data as raw bytes.
 */
using System;

namespace PririDex.Common.Objects.Views
{
    public class View {
        public int Id { get; set; }
        public string ViewName { get; set; }
        public string Owner { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? Modified { get; set; }
        public bool? Locked { get; set; }
        public bool? Highlight { get; set; }
        public bool? IsPublic { get; set; }
        public Byte[] QueryDesign { get; set; }
        public Byte[] QueryData { get; set; }
    }
}
