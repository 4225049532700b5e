/*
 * Stored passwords are kept scrambled (base64 of their UTF-8 bytes), never in plain text.
 */
namespace Sage.Integration.Client
{
  using System;
  using System.Text;

  public static class Scrambler
  {
    public static string Unscramble(string text)
    {
      return String.IsNullOrEmpty(text) ? text : Encoding.UTF8.GetString(Convert.FromBase64String(text));
    }
  }
}
