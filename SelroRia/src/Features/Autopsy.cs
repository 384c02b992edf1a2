/*
 * Holds one report's index plus indexes into the name and cause-of-death lists.
 */
namespace SelroRia.Features
{
    public class Autopsy
    {
        public int Id { get; set; }
        public int NameId { get; set; }
        public int CauseOfDeathId { get; set; }
    }
}
