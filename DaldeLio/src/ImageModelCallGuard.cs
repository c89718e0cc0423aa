namespace DaldeLio;

/// <summary>Fail-closed gate for optional model calls in image processing.</summary>
public static class ImageModelCallGuard
{
    /// <summary>
    /// A null delegate, a false result or any exception all deny the call.
    /// </summary>
    public static bool Allowed(Func<bool> enabled)
    {
        try
        {
            return enabled?.Invoke() == true;
        }
        catch
        {
            return false;
        }
    }
}
