/*
 * Chooses between two reporting modes, Host or Local.
 */
namespace LastThreeHits
{
    public enum ReportMode { Host, Local }
}
