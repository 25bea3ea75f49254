/*
 * Holds one static, settable DLL path, null until something assigns it.
 */
namespace solbetix.Cardreader.CtApi
{
  public static class CtApiLegacyDrivers
  {

    public static string DllPath { get; set; }

  }
}
