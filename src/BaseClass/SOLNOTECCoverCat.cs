/*
 * Kinds of cover a cover device can declare in its Category.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECCoverCat
    {
        shade,
        curtain,
        garagedoor
    }
}
