namespace MeltaTra.Client
{
  /// <summary>
  /// Global Enumeration
  /// </summary>
  public enum TWSTxnResult
  {
    Success,
    /// <summary>
    /// Also returned by SDKToTxnResult for any return code it does not map.
    /// </summary>
    Failure,
    AlreadyCheckedOut,
    CheckedOutExclusive,
    NotControlled,
    UnderReview
  }

  /// <summary>
  /// Global Enumeration
  /// </summary>
  public enum TEncoding
  {
    encUTF8,
    encUTF16,
    encUTF32,
    encSystem,
    encBinary,
    encISO8859_1,
    encUnknown
  }
}
