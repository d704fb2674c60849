/*
 * Data holder pairing an element object ID and module name with a content string.
 */
namespace SyncAD.Model
{
    class LogPullerModel
    {
        public int ElementObjID { get; set; }
        public string ModuleName { get; set; }
        public string BinContent  { get; set; }
    }
}
