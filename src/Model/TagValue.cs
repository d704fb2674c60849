/*
 * Data holder for one tag, its value and its notes, as used in Element.TagValues.
 */
namespace SyncAD.Model
{
    class TagValue
    {
        public string Tag { get; set; }
        public string Value { get; set; }
        public string Notes { get; set; }
    }
}
