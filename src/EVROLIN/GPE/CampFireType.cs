/*
 * Lists the camp fire variants, with Default as value 0.
 */
namespace EVROLIN.GPE
{
    public enum CampFireType
    {
        Default,
        CampingHeroes,
    }
}
