namespace MoonRotation
{
    /// <summary>How often the rotation re-rolls.</summary>
    public enum RotateMode
    {
        Day = 0,
        Quota = 1,
        /// <summary>
        /// Its unit stays 0, so the pick changes only with the seed.
        /// </summary>
        Game = 2,
    }
}
