namespace Sage.Integration.Client
{
  /// <summary>
  /// Called when a send started by SDataRequest.BeginSend has finished.
  /// </summary>
  public delegate void SendCompleted(System.IAsyncResult result);
}
