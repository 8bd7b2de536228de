using RemediationServiceContractLib;

namespace RemediationManagerUI
{
  /// <summary>
  /// A request made by this window: the file it concerns, its type, and the last notification the
  /// service sent about it.
  /// </summary>
  public class InternalRequest
  {
    public InternalRequest(string path, RequestType type)
    {
      Path = path;
      Type = type;
    }

    public string Path { get; private set; }
    public RequestType Type { get; private set; }
    public RequestInfo CurrentServiceSideInfo { get; set; }
  }
}
