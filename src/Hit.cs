/*
 * Plain record of one hit's source, effect, damage and diagnostics text.
 */
namespace LastThreeHits {
    internal struct Hit {public string Source,Effect,Damage,Diagnostics;}
}
