namespace Helpers.Extensions
{
    public static class RandomExtensions
    {
        // True with the given chance, in percent.
        public static bool Chances(this System.Random random, float percent)
        {
            return Random.Chances(random, percent);
        }
    }
}
