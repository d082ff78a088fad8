/*
 * Maps one stored name/value setting record, keyed by an integer Id.
 */
namespace MIROVIA.BrareNor.SystemInformation.DbAccess.DbEntity
{
    public class SystemSetting
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }
    }
}
