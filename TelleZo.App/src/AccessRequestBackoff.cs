namespace TelleZo.App;

public static class AccessRequestBackoff
{
    /// <summary>
    /// Waits before asking the account service again: none before the first attempt, then half a
    /// second doubling per failure, at most 30 seconds (1 gives 0.5 s, 3 gives 2 s).
    /// </summary>
    public static TimeSpan ForFailures(int failures)
        => failures <= 0 ? TimeSpan.Zero : TimeSpan.FromMilliseconds(Math.Min(30000, 500 * Math.Pow(2, failures - 1)));
}
