/// <summary>
/// Returns true when destPath has been set to where the output should go.
/// </summary>
public delegate bool OverwriteDelegate(ref string destPath);
